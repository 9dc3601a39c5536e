create table {tablePrefix}Timeline (
    ReportId integer not null primary key,
    TimelineKey text not null,
    PublishKey text not null,
    Name text,
    SchemaName text not null,
    SchemaVersion text not null,
    BaseSchemaName text not null,
    BaseSchemaVersion text not null,
    OwnerId integer not null,
    EnvironmentId text,
    Other text
);
create table {tablePrefix}Folder (
    ReportId integer not null,
    FolderId integer not null,
    [Key] text,
    Name text,
    Color text,
    SourceId text,
    CurrentChangeSequence integer not null,
    CurrentChangeRandomValue integer not null,
    Other text,
    primary key (ReportId, FolderId)
);
create table {tablePrefix}Group (
    ReportId integer not null,
    GroupId integer not null,
    ReportGroupType integer not null,
    KeyHash text not null,
    [Key] text,
    Name text,
    Color text,
    SkipColor integer not null,
    Icon16 blob,
    Icon32 blob,
    FolderId integer,
    GroupType text,
    IsBillable integer,
    CommonId integer,
    SourceId text,
    CurrentChangeSequence integer not null,
    CurrentChangeRandomValue integer not null,
    Other text,
    primary key (ReportId, GroupId)
);
create index IX_{tablePrefix}Group_KeyHash on {tablePrefix}Group (ReportGroupType, KeyHash);
create table {tablePrefix}GroupList (
    ReportId integer not null,
    GroupListId integer not null,
    ReportGroupType integer not null,
    KeyHash text not null,
    [Key] text,
    Name text,
    Color text,
    IsBillable integer,
    CommonId integer,
    SourceId text,
    CurrentChangeSequence integer not null,
    CurrentChangeRandomValue integer not null,
    Other text,
    primary key (ReportId, GroupListId)
);
create index IX_{tablePrefix}GroupList_KeyHash on {tablePrefix}GroupList (ReportGroupType, KeyHash);
create table {tablePrefix}GroupListItem (
    ReportId integer not null,
    GroupListId integer not null,
    GroupId integer not null,
    DisplayOrder integer not null,
    primary key (ReportId, GroupListId, DisplayOrder)
);
create index IX_{tablePrefix}GroupListItem_GroupId on {tablePrefix}GroupListItem (ReportId, GroupId);
