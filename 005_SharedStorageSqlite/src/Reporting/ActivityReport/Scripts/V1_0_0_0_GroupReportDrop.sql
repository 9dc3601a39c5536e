drop table if exists {tablePrefix}GroupByDay;
