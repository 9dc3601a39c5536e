create table {tablePrefix}Timeline (
    ReportId integer not null primary key,
    TimelineKey text not null,
    PublishKey text not null
);
create table {tablePrefix}Group (
    ReportId integer not null,
    GroupId integer not null,
    [Key] text,
    Name text,
    primary key (ReportId, GroupId)
);
