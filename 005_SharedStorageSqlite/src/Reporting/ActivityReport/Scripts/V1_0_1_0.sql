create index if not exists IX_{tablePrefix}Activity_GroupId on {tablePrefix}Activity (ReportId, GroupId);
