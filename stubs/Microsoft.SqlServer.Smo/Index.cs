// Stand-in for SMO's Index, IndexedColumn and their collections (SQL Server can't run here): the
// members that Synchroniser calls. Every index of the stand-in is its table's primary key, which
// Table.Create and Table.Alter write.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum IndexKeyType
    {
        DriPrimaryKey
    }

    public class Index
    {
        public Index(Table parent, string name)
        {
            Parent = parent;
            Name = name;
            IndexedColumns = new IndexedColumnCollection();
        }

        public Table Parent { get; private set; }

        public string Name { get; private set; }

        public IndexKeyType IndexKeyType { get; set; }

        public IndexedColumnCollection IndexedColumns { get; private set; }

        /// <summary>The key columns that the server has, null before the key is written.</summary>
        internal string SavedKeys { get; set; }

        internal string KeyList()
        {
            return string.Join(", ", IndexedColumns.Select(c => Database.Quote(c.Name)));
        }
    }

    public class IndexCollection : List<Index>
    {
    }

    public class IndexedColumn
    {
        public IndexedColumn(Index parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public Index Parent { get; private set; }

        public string Name { get; private set; }
    }

    public class IndexedColumnCollection : List<IndexedColumn>
    {
    }
}
