drop table if exists {tablePrefix}Activity;
drop table if exists {tablePrefix}GroupByDay;
