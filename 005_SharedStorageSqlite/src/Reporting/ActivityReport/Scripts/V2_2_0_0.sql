create index IX_{tablePrefix}CommonGroup_UpperKey on {tablePrefix}CommonGroup (ReportGroupType, UpperKey);
create index IX_{tablePrefix}CommonGroupList_UpperKey on {tablePrefix}CommonGroupList (ReportGroupType, UpperKey);
