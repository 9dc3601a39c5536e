create table if not exists {TableName} (
    EntityId integer not null primary key,
    ReferenceCount integer not null
);
