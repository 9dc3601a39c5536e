create table {tablePrefix}Environment (
    EnvironmentId text not null primary key,
    DeviceDisplayName text,
    DeviceName text,
    DeviceSystemName text,
    DeviceAddress text,
    OperatingSystem text,
    DotNet text,
    Application text,
    UpdatedUtcTime datetime,
    Timestamp text,
    Other text
);
