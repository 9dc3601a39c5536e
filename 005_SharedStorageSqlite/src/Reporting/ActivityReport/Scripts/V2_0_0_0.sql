create table {tablePrefix}CommonGroup (
    CommonId integer not null primary key,
    ReportGroupType integer not null,
    KeyHash text not null,
    GroupType text,
    [Key] text,
    Name text,
    Color text,
    Icon16 blob,
    Icon32 blob,
    IsBillable integer
);
create unique index IX_{tablePrefix}CommonGroup_KeyHash on {tablePrefix}CommonGroup (ReportGroupType, KeyHash);
create table {tablePrefix}CommonGroupList (
    CommonId integer not null primary key,
    ReportGroupType integer not null,
    KeyHash text not null,
    [Key] text,
    Name text,
    Color text,
    IsBillable integer
);
create unique index IX_{tablePrefix}CommonGroupList_KeyHash on {tablePrefix}CommonGroupList (ReportGroupType, KeyHash);
create table {tablePrefix}Activity (
    ReportId integer not null,
    ActivityId integer not null,
    Name text,
    GroupId integer,
    CommonGroupId integer,
    GroupListId integer,
    CommonGroupListId integer,
    IsActive integer,
    IsBillable integer,
    StartLocalTime datetime not null,
    StartUtcTime datetime not null,
    EndLocalTime datetime not null,
    EndUtcTime datetime not null,
    Notes text,
    RelatedActivityId integer,
    SourceId text,
    CurrentChangeSequence integer not null,
    CurrentChangeRandomValue integer not null,
    Other text,
    primary key (ReportId, ActivityId)
);
create index IX_{tablePrefix}Activity_StartLocalTime on {tablePrefix}Activity (ReportId, StartLocalTime);
create table {tablePrefix}ApplicationByDay (
    ReportId integer not null,
    Hour datetime not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ApplicationByYear (
    ReportId integer not null,
    Hour datetime not null,
    DayOfWeek integer not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
create table {tablePrefix}DocumentByDay (
    ReportId integer not null,
    Hour datetime not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}DocumentByYear (
    ReportId integer not null,
    Hour datetime not null,
    DayOfWeek integer not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
create table {tablePrefix}WebSiteByDay (
    ReportId integer not null,
    Hour datetime not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}WebSiteByYear (
    ReportId integer not null,
    Hour datetime not null,
    DayOfWeek integer not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
create table {tablePrefix}ComputerUsageByDay (
    ReportId integer not null,
    Hour datetime not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}ComputerUsageByYear (
    ReportId integer not null,
    Hour datetime not null,
    DayOfWeek integer not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
create table {tablePrefix}TagListByDay (
    ReportId integer not null,
    Hour datetime not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, CommonId)
);
create table {tablePrefix}TagListByYear (
    ReportId integer not null,
    Hour datetime not null,
    DayOfWeek integer not null,
    CommonId integer not null,
    TotalSeconds integer not null,
    primary key (ReportId, Hour, DayOfWeek, CommonId)
);
