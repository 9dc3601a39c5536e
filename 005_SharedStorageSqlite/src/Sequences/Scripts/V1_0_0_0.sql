create table if not exists Sequence (
    Name text not null primary key,
    Value integer not null
);
