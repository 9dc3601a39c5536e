create index IX_{tablePrefix}Activity_GroupListId on {tablePrefix}Activity (ReportId, GroupListId);
