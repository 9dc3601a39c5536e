/*
 * Builds SQL text for document operations: queries, metadata, timestamps and counts from a
 * DocumentQuery, plus create, update, timestamp update and delete statements.
 */
namespace Shared.Storage.DocumentDb.Sql
{
    public interface ISqlDocumentDatabaseProvider
    {
        string QuerySql(DocumentQuery query);

        string QueryMetadataSql(DocumentQuery query);

        string QueryTimestampsSql(DocumentQuery query);

        string CountSql(DocumentQuery query);

        string CreateDocumentSql();

        string UpdateDocumentSql(bool key, bool timestamp);

        string UpdateTimestampSql(bool timestamp);

        string DeleteDocumentSql(DocumentQuery query);
    }
}
