/*
 * Pairs SQL text with its parameters. Null text becomes an empty string and a null parameter array
 * becomes an empty one, so code that joins queries or flattens their parameters needs no null
 * checks.
 */
namespace Shared.Storage.Databases
{
    using System.Collections.Generic;
    using System.Text;

    public class DbQuery
    {
        public string Sql { get; }
        public IReadOnlyCollection<DbQueryParameter> Parameters { get; }

        private DbQuery(string sql, params DbQueryParameter[] parameters)
        {
            Sql = sql ?? string.Empty;
            Parameters = parameters ?? new DbQueryParameter[0];
        }
        
        public static DbQuery Create(string sql, params DbQueryParameter[] parameters)
        {
            return new DbQuery(sql, parameters);
        }

        public static DbQuery Create(StringBuilder sql, params DbQueryParameter[] parameters)
        {
            return new DbQuery(sql.ToString(), parameters);
        }
    }
}
