create table if not exists {TableName} (
    EntityType text not null,
    EntityKeyHash text not null,
    CurrentChangeSequence integer not null,
    EntityId integer not null,
    primary key (EntityType, EntityKeyHash)
);
create index if not exists IX_{TableName}_CurrentChangeSequence on {TableName} (CurrentChangeSequence);
