-- A small old client database (SQL Server Compact, ".sdf") for the tests and the README's run: the
-- tables the migrator reads, with plain data. Statements are separated by lines holding only GO.
-- Keys of the computer-usage groups and document folders are hashes (MD5, hex) of their names;
-- KeyHash is the hash of Key, by which folders and groups are looked up.

CREATE TABLE [Timeline] ([TimelineId] int NOT NULL PRIMARY KEY, [TypeName] nvarchar(256) NOT NULL, [DisplayName] nvarchar(256) NULL, [DisplayOrder] int NOT NULL, [GenericTypeName] nvarchar(256) NULL, [SourceTypeName] nvarchar(256) NULL, [SourceAddress] nvarchar(1024) NULL, [UpdateInterval] int NOT NULL, [TextData] ntext NULL)
GO
INSERT INTO [Timeline] VALUES (1, 'ManicTime/ComputerUsage', 'Computer usage', 1, 'ManicTime/Generic/Group', NULL, NULL, 0, NULL)
GO
INSERT INTO [Timeline] VALUES (2, 'ManicTime/Applications', 'Applications', 2, 'ManicTime/Generic/Group', NULL, NULL, 0, NULL)
GO
INSERT INTO [Timeline] VALUES (3, 'ManicTime/Documents', 'Documents', 3, 'ManicTime/Generic/Group', NULL, NULL, 0, NULL)
GO
INSERT INTO [Timeline] VALUES (4, 'ManicTime/Tags', 'Tags', 4, 'ManicTime/Generic/GroupList', NULL, NULL, 0, NULL)
GO
INSERT INTO [Timeline] VALUES (5, 'ManicTime/Generic/Group', 'Calendar', 5, 'ManicTime/Generic/Group', 'googlecalendar', NULL, 15, '<GoogleCalendarTextData><GroupColor>3381759</GroupColor><TimelineKey>ann@example.com</TimelineKey><CalendarsToShow><string>ann@example.com</string></CalendarsToShow></GoogleCalendarTextData>')
GO
INSERT INTO [Timeline] VALUES (6, 'ManicTime/Tags', 'Team tags', 6, 'ManicTime/Generic/GroupList', 'servertimeline', '1?2f1b6c0e', 5, NULL)
GO

CREATE TABLE [Folders] ([FolderId] int NOT NULL PRIMARY KEY, [TimelineId] int NOT NULL, [DisplayName] nvarchar(256) NULL, [Color] int NOT NULL, [Key] ntext NULL, [KeyHash] nvarchar(32) NULL)
GO
INSERT INTO [Folders] VALUES (1, 3, 'Web sites', 3381759, '4ea0ea9067b318f73f64fabbb06ccf1a', '138feda48be81bb8d85371b3d5aec30e')
GO
INSERT INTO [Folders] VALUES (2, 3, 'Files', 16744448, 'a56f5d8a07c6cab86555080da9d6742b', 'a1a1715948f399ea56d8f2e86ff22f3d')
GO
INSERT INTO [Folders] VALUES (3, 2, 'Office', 8421631, 'Office', 'df814135652a5a308fea15bff37ea284')
GO

CREATE TABLE [Groups] ([GroupId] int NOT NULL PRIMARY KEY, [DisplayName] nvarchar(256) NULL, [Color] int NOT NULL, [Icon16] image NULL, [Icon32] image NULL, [FolderId] int NULL, [TextData] ntext NULL, [Key] ntext NULL, [KeyHash] nvarchar(32) NULL, [DeleteWhenNotUsed] bit NOT NULL, [SkipColor] bit NOT NULL)
GO
INSERT INTO [Groups] VALUES (1, 'Active', 3394611, NULL, NULL, NULL, NULL, '3007ca130d814274fbbb05e38bceb52d', '71ee8782aa7b5f4967bd18f769ed8952', 0, 0)
GO
INSERT INTO [Groups] VALUES (2, 'Away', 16763904, NULL, NULL, NULL, NULL, 'fe3018ed18c697203caad563bcba2c38', '0c2059a194c1cf49ef78dc2666dae498', 0, 0)
GO
INSERT INTO [Groups] VALUES (3, 'Session locked', 10066329, NULL, NULL, NULL, NULL, '88dafae23a39fd0fc2f4543964747895', 'a9dd6318debf3ebc21e7a26ddc9df1ac', 0, 0)
GO
INSERT INTO [Groups] VALUES (4, 'Power off', 3355443, NULL, NULL, NULL, NULL, '0ff4bafa0edcc29954dbfff650a42128', '738e45e533ad4706813d92c1083bfa9a', 0, 0)
GO
INSERT INTO [Groups] VALUES (5, 'Notepad', 8421631, NULL, NULL, 3, '<Values><ProcessName>notepad.exe</ProcessName></Values>', 'notepad.exe', 'a37e9ce9e5a53c24d44a59084f0dde32', 0, 0)
GO
INSERT INTO [Groups] VALUES (6, 'Chrome', 16711680, NULL, NULL, NULL, '<Values><ProcessName>chrome.exe</ProcessName></Values>', 'chrome.exe', 'f8130c7aa6e824198c00e036314ba22d', 0, 0)
GO
INSERT INTO [Groups] VALUES (7, 'example.com', 3381759, NULL, NULL, 1, NULL, 'https://example.com/', '182ccedb33a9e03fbf1079b209da1a31', 1, 0)
GO
INSERT INTO [Groups] VALUES (8, 'report.txt', 16744448, NULL, NULL, 2, NULL, 'C:\Users\Ann\report.txt', '56c03ae888ffd7736459376dd5f7c39a', 1, 0)
GO
INSERT INTO [Groups] VALUES (9, 'Project A', 255, NULL, NULL, NULL, NULL, 'Project A', 'accc7f5da7ab0b3aaf5d08c9a1e177c2', 0, 0)
GO
INSERT INTO [Groups] VALUES (10, 'Billable', 65280, NULL, NULL, NULL, NULL, 'Billable', '1ce1bceb03a2832b1ff18728d76bb6e0', 0, 1)
GO
INSERT INTO [Groups] VALUES (11, 'Meeting', 16711935, NULL, NULL, NULL, NULL, 'Meeting', 'a6e3488cf178a7e7e41d05cccfdc5a80', 0, 0)
GO
INSERT INTO [Groups] VALUES (12, 'Planning', 3381759, NULL, NULL, NULL, NULL, 'Planning', '21d28aa03f67eb242b1c95a6a0594ff5', 1, 0)
GO
INSERT INTO [Groups] VALUES (13, 'Support', 16776960, NULL, NULL, NULL, NULL, 'Support', 'db5eb84117d06047c97c9a0191b5fffe', 0, 0)
GO

CREATE TABLE [GroupList] ([GroupListId] int NOT NULL PRIMARY KEY, [DeleteWhenNotUsed] bit NOT NULL, [Color] int NULL)
GO
INSERT INTO [GroupList] VALUES (1, 0, NULL)
GO
INSERT INTO [GroupList] VALUES (2, 0, 16711935)
GO
INSERT INTO [GroupList] VALUES (3, 1, NULL)
GO

CREATE TABLE [GroupListGroup] ([GroupListId] int NOT NULL, [GroupId] int NOT NULL, PRIMARY KEY ([GroupListId], [GroupId]))
GO
INSERT INTO [GroupListGroup] VALUES (1, 9)
GO
INSERT INTO [GroupListGroup] VALUES (1, 10)
GO
INSERT INTO [GroupListGroup] VALUES (2, 11)
GO
INSERT INTO [GroupListGroup] VALUES (3, 13)
GO

-- Start and end are local times with their offsets from UTC in minutes. Notes are in TextData.
CREATE TABLE [Activity] ([ActivityId] int NOT NULL PRIMARY KEY, [TimelineId] int NOT NULL, [DisplayName] nvarchar(1024) NULL, [GroupId] int NULL, [GroupListId] int NULL, [StartLocalTime] datetime NOT NULL, [StartUtcOffset] int NOT NULL, [EndLocalTime] datetime NOT NULL, [EndUtcOffset] int NOT NULL, [TextData] ntext NULL)
GO
INSERT INTO [Activity] VALUES (1, 1, 'Active', 1, NULL, '2024-03-05 09:00:00', 60, '2024-03-05 12:00:00', 60, NULL)
GO
INSERT INTO [Activity] VALUES (2, 1, 'Away', 2, NULL, '2024-03-05 12:00:00', 60, '2024-03-05 12:30:00', 60, NULL)
GO
INSERT INTO [Activity] VALUES (3, 1, 'Active', 1, NULL, '2024-03-05 12:30:00', 60, '2024-03-05 17:00:00', 60, NULL)
GO
INSERT INTO [Activity] VALUES (4, 2, 'report.txt - Notepad', 5, NULL, '2024-03-05 09:00:00', 60, '2024-03-05 10:00:00', 60, NULL)
GO
INSERT INTO [Activity] VALUES (5, 2, 'Example Domain - Chrome', 6, NULL, '2024-03-05 10:00:00', 60, '2024-03-05 11:00:00', 60, NULL)
GO
INSERT INTO [Activity] VALUES (6, 3, 'report.txt', 8, NULL, '2024-03-05 09:00:00', 60, '2024-03-05 10:00:00', 60, NULL)
GO
INSERT INTO [Activity] VALUES (7, 3, 'example.com', 7, NULL, '2024-03-05 10:00:00', 60, '2024-03-05 10:30:00', 60, NULL)
GO
INSERT INTO [Activity] VALUES (8, 4, 'Project A, Billable', NULL, 1, '2024-03-05 09:00:00', 60, '2024-03-05 12:00:00', 60, '<Values><Notes>Wrote the report</Notes></Values>')
GO
INSERT INTO [Activity] VALUES (9, 4, 'Meeting', NULL, 2, '2024-03-05 13:00:00', 60, '2024-03-05 14:00:00', 60, '<Values><Notes>Weekly planning</Notes></Values>')
GO
INSERT INTO [Activity] VALUES (10, 5, 'Planning', 12, NULL, '2024-03-05 14:00:00', 60, '2024-03-05 15:00:00', 60, NULL)
GO
INSERT INTO [Activity] VALUES (11, 6, 'Support', NULL, 3, '2024-03-05 15:00:00', 60, '2024-03-05 16:00:00', 60, '<Values><Notes>Ticket 12</Notes></Values>')
GO

-- Settings: one JSON document a row, chosen by Name.
CREATE TABLE [BackupSettings] ([Name] nvarchar(100) NOT NULL PRIMARY KEY, [Value] ntext NULL)
GO
INSERT INTO [BackupSettings] VALUES ('PinnedTags', '{"PinnedTags":[{"Tags":["Project A"],"IsBillable":true,"Notes":"Report","PinIndex":0},{"Tags":["Meeting"],"IsBillable":false,"Notes":null,"PinIndex":1}]}')
GO
INSERT INTO [BackupSettings] VALUES ('DatabaseSettings', '{"DatabaseId":"5b1f0d9e-3c44-4c55-9a61-0a4f1c2d7e88","InstanceName":"ANN-PC","IsDefaultInstanceName":true}')
GO
INSERT INTO [BackupSettings] VALUES ('LastActiveTagController', '{"Name":"Stopwatch"}')
GO
INSERT INTO [BackupSettings] VALUES ('StopwatchTag', '{"Tags":["Project A","Billable"],"Notes":"Wrote the report"}')
GO
INSERT INTO [BackupSettings] VALUES ('LastTimerDurations', '{"DurationList":[{"Key":"Short","Value":"00:25:00"},{"Key":"Long","Value":"01:00:00"}]}')
GO

-- Application settings saved as migrations; the newest row of a setting wins.
CREATE TABLE [SchemaMigration] ([Sequence] int NOT NULL PRIMARY KEY, [Description] nvarchar(4000) NULL)
GO
INSERT INTO [SchemaMigration] VALUES (1, 'Initial schema')
GO
INSERT INTO [SchemaMigration] VALUES (2, '{"Type":"ApplicationSetting","Name":"ManicTime/LastPomodoroTag","WorkTags":["Meeting"],"WorkNotes":null,"BreakTags":["Break"],"BreakNotes":null}')
GO
INSERT INTO [SchemaMigration] VALUES (3, '{"Type":"ApplicationSetting","Name":"ManicTime/LastPomodoroTag","WorkTags":["Project A"],"WorkNotes":"Focus","BreakTags":["Break"],"BreakNotes":"Walk"}')
GO
INSERT INTO [SchemaMigration] VALUES (4, '{"Type":"ApplicationSetting","Name":"ManicTime/RecentSearches","Searches":[{"SearchText":"report","TimelineId":2},{"SearchText":"Project A","TimelineId":4}]}')
GO
INSERT INTO [SchemaMigration] VALUES (5, '{"Type":"ApplicationSetting","Name":"ManicTime/Export/QuickBooks/Plugin/Settings","JobItem":"Job","JobText":"Customer:Job","EmployeeItem":"Employee","EmployeeText":"Ann","ServiceItemItem":"Service","ServiceItemText":"Consulting","IsItemUnderJob":true,"PayrollItemItem":"Payroll","PayrollItemText":"Hourly","NotesItem":"Notes","NotesText":"Notes","BillableItem":"Billable","Billable":1}')
GO

CREATE TABLE [SCHEMA_TRACKER] ([SequenceName] nvarchar(100) NOT NULL PRIMARY KEY, [SequenceValue] int NULL)
GO
INSERT INTO [SCHEMA_TRACKER] VALUES ('SourceAssignedTagsVersion', 3)
GO

-- Servers; the passwords are stored as typed.
CREATE TABLE [server] ([Id] int NOT NULL PRIMARY KEY, [Uri] nvarchar(1024) NULL, [Name] nvarchar(256) NULL, [Username] nvarchar(256) NULL, [Password] nvarchar(256) NULL, [lastServerSync] int NULL, [lastServerSyncVersion] int NULL, [localClientModifiedDate] datetime NULL, [syncEnabled] int NOT NULL, [uniqueId] nvarchar(64) NULL, [syncUserData] int NOT NULL, [sortOrder] int NOT NULL, [ManicTimeDataOwnerId] int NOT NULL, [sharingEnabled] int NULL)
GO
INSERT INTO [server] VALUES (1, 'https://sync.example.com', 'Team server', 'ann', 'secret', 0, 0, '2024-03-05 08:00:00', 1, 'c0a80001', 1, 0, 1, 1)
GO
INSERT INTO [server] VALUES (2, 'https://backup.example.com', 'Backup server', 'ann', 'backup-secret', 0, 0, NULL, 0, 'c0a80002', 0, 1, 1, NULL)
GO

CREATE TABLE [ServerDocument] ([ServerId] int NOT NULL, [FileName] nvarchar(256) NOT NULL, [RelativePath] nvarchar(1024) NULL, [ModifiedDate] datetime NULL, [ModifiedToken] nvarchar(64) NULL)
GO
INSERT INTO [ServerDocument] VALUES (1, 'server.json', 'Servers\1', '2024-03-05 08:00:00', '1')
GO

CREATE TABLE [timelineshare] ([MembershipUserId] int NULL, [TimelineId] int NULL, [Id] int NOT NULL PRIMARY KEY, [Accepted] int NULL, [CanModifyPrivateActivities] int NULL, [FromViewTime] int NULL, [ToViewTime] int NULL)
GO
INSERT INTO [timelineshare] VALUES (1, 4, 1, 1, 0, NULL, NULL)
GO

-- Statistics: groups of statistics; a statistic is a top statistic or a group statistic when a
-- row of that table has its id.
CREATE TABLE [StatisticsGroup] ([StatisticsGroupId] int NOT NULL PRIMARY KEY, [Name] nvarchar(256) NULL, [DisplayOrder] int NOT NULL, [StatisticsGroupType] int NOT NULL, [GraphType] int NULL, [GroupBy] int NOT NULL, [UpdatedTimestamp] int NOT NULL, [TimelineId] int NULL)
GO
INSERT INTO [StatisticsGroup] VALUES (1, 'Today', 0, 0, NULL, 0, 0, NULL)
GO
CREATE TABLE [Statistics] ([StatisticsId] int NOT NULL PRIMARY KEY, [Name] nvarchar(256) NULL, [Color] int NOT NULL, [IsVisible] bit NOT NULL, [StatisticsType] nvarchar(256) NULL, [StatisticsGroupId] int NOT NULL, [TimelineId] int NULL)
GO
INSERT INTO [Statistics] VALUES (1, 'Active time', 3394611, 1, 'ComputerUsage', 1, 1)
GO
INSERT INTO [Statistics] VALUES (2, 'Top applications', 8421631, 1, 'Top', 1, 2)
GO
INSERT INTO [Statistics] VALUES (3, 'Project A', 255, 1, 'Group', 1, 4)
GO
CREATE TABLE [TopStatistics] ([TopStatisticsId] int NOT NULL PRIMARY KEY, [TopCount] int NOT NULL, [TopType] nvarchar(256) NULL, [FolderId] int NULL)
GO
INSERT INTO [TopStatistics] VALUES (2, 5, 'StatisticsItemType.Application', NULL)
GO
CREATE TABLE [GroupStatistics] ([GroupStatisticsId] int NOT NULL PRIMARY KEY, [Operator] nvarchar(16) NULL)
GO
INSERT INTO [GroupStatistics] VALUES (3, 'Or')
GO
CREATE TABLE [GroupStatisticsGroup] ([GroupStatisticsGroupId] int NOT NULL PRIMARY KEY, [GroupStatisticsId] int NOT NULL, [GroupId] int NULL, [FolderId] int NULL)
GO
INSERT INTO [GroupStatisticsGroup] VALUES (1, 3, 9, NULL)
GO

-- Timesheets and tag shortcuts: one JSON document a row.
CREATE TABLE [TimeSheetsSnapshotState] ([Id] int NOT NULL PRIMARY KEY, [WellKnownId] nvarchar(64) NULL, [Data] ntext NULL)
GO
INSERT INTO [TimeSheetsSnapshotState] VALUES (1, 'Main', '{"DateRangeViewSave":{"DateRangeType":1,"From":0,"To":0},"TotalByViewSave":0,"ColumnsViewSave":{"IncludeComments":true,"HideZeroResultColumns":false,"ColumnTypes":[0,1]},"TimelineSelectViewSave":{"SelectedTimelines":["4"]},"RoundViewSave":{"EnableRounding":true,"RoundingPrecision":15,"RoundingOption":0,"NeverRoundToZero":true},"Filter":null,"UseTimeFormat":true,"Name":"Main","NameTranslationKey":"mainTimesheetName"}')
GO
INSERT INTO [TimeSheetsSnapshotState] VALUES (2, NULL, '{"DateRangeViewSave":{"DateRangeType":2,"From":0,"To":0},"TotalByViewSave":1,"ColumnsViewSave":{"IncludeComments":false,"HideZeroResultColumns":true,"ColumnTypes":[0]},"TimelineSelectViewSave":{"SelectedTimelines":["4","6"]},"RoundViewSave":{"EnableRounding":false,"RoundingPrecision":0,"RoundingOption":0,"NeverRoundToZero":false},"Filter":"Billable","UseTimeFormat":false,"Name":"Billable hours","NameTranslationKey":null}')
GO
CREATE TABLE [TagShortcutStates] ([Id] int NOT NULL PRIMARY KEY, [Data] ntext NULL)
GO
INSERT INTO [TagShortcutStates] VALUES (1, '{"TagGroups":["Project A","Billable"],"Notes":"Report","Key":"r"}')
GO

-- Tag sources: the instance's plug-in and settings (JSON), the caches of their tags, and the
-- FreshBooks daily time entries (one document a project and day).
CREATE TABLE [TagSourceInstanceDocument] ([TagSourceInstanceId] int NOT NULL PRIMARY KEY, [PluginId] nvarchar(256) NULL, [Settings] ntext NULL, [DocumentVersion] int NOT NULL, [ModifiedDate] datetime NOT NULL, [ModifiedToken] nvarchar(64) NULL)
GO
INSERT INTO [TagSourceInstanceDocument] VALUES (1, 'FreshBooks', '{"FreshBooksOAuthCredentials":{"Account":"ann","AuthenticationCode":"code","AuthenticationSecret":"secret","IsEncrypted":false},"ProjectModelItems":[{"Id":42,"ProjectName":"Website"}],"LastWorkUpdateFrom":"2024-03-01T00:00:00","LastWorkUpdateTo":null,"EnableRounding":false,"NeverRoundToZero":false,"RoundingPrecisionInMinutes":15,"RoundingOption":0,"GroupByOption":0}', 1, '2024-03-05 08:00:00', '1')
GO
INSERT INTO [TagSourceInstanceDocument] VALUES (2, 'ActiveTag', '{}', 1, '2024-03-05 08:00:00', '2')
GO
INSERT INTO [TagSourceInstanceDocument] VALUES (3, 'PinnedTag', '{}', 1, '2024-03-05 08:00:00', '3')
GO
INSERT INTO [TagSourceInstanceDocument] VALUES (4, 'ServerTags', '{"ServerId":1}', 1, '2024-03-05 08:00:00', '4')
GO
CREATE TABLE [TagSourceInstanceCacheDocument] ([TagSourceInstanceId] int NOT NULL, [Type] nvarchar(64) NOT NULL, [Value] ntext NULL, [DocumentVersion] int NOT NULL, [ModifiedDate] datetime NOT NULL, [ModifiedToken] nvarchar(64) NULL)
GO
INSERT INTO [TagSourceInstanceCacheDocument] VALUES (1, 'Tags', '{"Tags":[{"Tags":["Website"],"Notes":null},{"Tags":["Website","Billable"],"Notes":"Design"}],"Timestamp":"1"}', 1, '2024-03-05 08:00:00', '1')
GO
CREATE TABLE [FreshBooksDailyTimeEntryPerProjectDocument] ([Id] nvarchar(64) NOT NULL PRIMARY KEY, [StartDate] datetime NOT NULL, [EndDate] datetime NOT NULL, [ProjectId] nvarchar(64) NULL, [SentUserId] int NOT NULL, [SentDate] datetime NOT NULL, [ExportInfoId] nvarchar(64) NULL, [TimeEntriesDocument] ntext NOT NULL, [DocumentVersion] int NOT NULL, [ModifiedDate] datetime NOT NULL, [ModifiedToken] nvarchar(64) NULL, [LastExportDate] datetime NOT NULL)
GO
INSERT INTO [FreshBooksDailyTimeEntryPerProjectDocument] VALUES ('2024-03-05_42', '2024-03-05 00:00:00', '2024-03-06 00:00:00', '42', 7, '2024-03-05 18:00:00', NULL, '["1001","1002"]', 1, '2024-03-05 18:00:00', '1', '2024-03-05 18:00:00')
GO
