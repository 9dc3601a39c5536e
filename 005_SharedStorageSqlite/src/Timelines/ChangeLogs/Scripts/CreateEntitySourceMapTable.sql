create table if not exists {TableName} (
    EntityTypeId integer not null,
    EntitySourceId text not null,
    EntityId integer not null,
    CurrentChangeSequence integer not null,
    primary key (EntityTypeId, EntitySourceId)
);
create index if not exists IX_{TableName}_EntityId on {TableName} (EntityTypeId, EntityId);
