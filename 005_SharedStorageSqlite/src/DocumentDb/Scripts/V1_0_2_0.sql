create index if not exists IX_Document_DocumentType_Key on Document (DocumentType, [Key]);
