create table {tablePrefix}ActivityByHour (
    ReportId integer not null,
    Hour datetime not null,
    ActivityId integer not null,
    primary key (ReportId, Hour, ActivityId)
);
