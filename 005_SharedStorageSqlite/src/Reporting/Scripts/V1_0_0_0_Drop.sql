drop table if exists {tablePrefix}Timeline;
drop table if exists {tablePrefix}Group;
