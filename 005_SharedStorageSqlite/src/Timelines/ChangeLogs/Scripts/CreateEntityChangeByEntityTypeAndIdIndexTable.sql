create table if not exists {TableName} (
    EntityId integer not null primary key,
    EntityType text not null,
    CurrentChangeSequence integer not null,
    CurrentChangeType integer not null,
    BaseState blob
);
create index if not exists IX_{TableName}_EntityType on {TableName} (EntityType, EntityId);
