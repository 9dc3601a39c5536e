create table if not exists Registry (
    RegistryKey text not null primary key,
    Value text,
    Timestamp text not null,
    UpdatedUtcTime datetime not null
);
