-- Turns a new activity report database back into one that version 2.0.0.0 left, with a few rows
-- the later versions patch.
drop table Ar_ActivityByHour;
drop index IX_Ar_Activity_GroupListId;
drop index IX_Ar_CommonGroup_UpperKey;
drop index IX_Ar_CommonGroupList_UpperKey;
alter table Ar_CommonGroup drop column UpperKey;
alter table Ar_CommonGroupList drop column UpperKey;
delete from Registry where RegistryKey like 'Database/ActivityReport/Version/2.%' and RegistryKey <> 'Database/ActivityReport/Version/2.0.0.0';
update Registry set Value = replace(Value, '2.4.0.0', '2.0.0.0') where RegistryKey = 'Database/ActivityReport/LastUse';
insert into Ar_Timeline (ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other)
    values (1, 'tags', 'tags-1', 'Tags', 'ManicTime/Tags', '1.0.0.0', 'ManicTime/Generic/GroupList', '1.0.0.0', 1, 'env-1', '{}');
insert into Ar_Group (ReportId, GroupId, ReportGroupType, KeyHash, [Key], Name, SkipColor, CurrentChangeSequence, CurrentChangeRandomValue, Other)
    values (1, 1, 5, 'H1', 'client a', 'Client A', 0, 1, 1, '{}');
insert into Ar_CommonGroupList (CommonId, ReportGroupType, KeyHash, [Key], Name)
    values (1, 5, 'H1', 'client a', 'Client A');
insert into Ar_Activity (ReportId, ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, CurrentChangeSequence, CurrentChangeRandomValue)
    values (1, 1, '2024-03-04 09:30:00', '2024-03-04 09:30:00', '2024-03-04 12:15:00', '2024-03-04 12:15:00', 1, 1);
