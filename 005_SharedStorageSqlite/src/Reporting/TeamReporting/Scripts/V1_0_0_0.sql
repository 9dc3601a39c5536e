create table {tablePrefix}Team (
    TeamId integer not null primary key,
    Name text,
    Members text
);
