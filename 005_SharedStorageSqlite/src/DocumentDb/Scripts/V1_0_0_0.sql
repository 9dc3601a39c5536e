create table Document (
    Id text not null,
    DocumentType text not null,
    [Key] text,
    IndexValue text,
    Owner text,
    UpdatedUtcTime datetime,
    Timestamp text,
    Content text,
    primary key (DocumentType, Id)
);
