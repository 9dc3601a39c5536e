/*
 * Names a table and its ordered columns. The comma-separated list of column names is built on the
 * first request and cached after that.
 */
namespace Shared.Storage.Databases
{
    using System.Linq;

    public class DbTable
    {
        private string _columnList;

        public string Name { get; private set; }
        public DbColumn[] Columns { get; private set; }

        public static DbTable Create(string name, params DbColumn[] columns)
        {
            return new DbTable { Name = name, Columns = columns };
        }

        public string GetColumnList()
        {
            return _columnList ?? (_columnList = string.Join(",", Columns.Select(c => c.Name)));
        }
    }
}
