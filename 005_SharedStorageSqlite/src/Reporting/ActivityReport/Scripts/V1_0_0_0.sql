create table {tablePrefix}Activity (
    ReportId integer not null,
    ActivityId integer not null,
    GroupId integer,
    StartLocalTime datetime not null,
    EndLocalTime datetime not null,
    primary key (ReportId, ActivityId)
);
create table {tablePrefix}GroupByDay (
    ReportId integer not null,
    Hour datetime not null,
    GroupId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, GroupId)
);
