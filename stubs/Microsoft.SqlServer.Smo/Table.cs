// Stand-in for SMO's Table, Column, DataType and their collections (SQL Server can't run here):
// the members that Synchroniser calls, done for real on MariaDB. nvarchar(n) is written VARCHAR(n),
// uniqueidentifier UUID, real FLOAT, float DOUBLE and varbinary(max) LONGBLOB, and each reads back
// under its SQL Server name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Table
    {
        public Table(Database parent, string name)
        {
            Parent = parent;
            Name = name;
            Columns = new ColumnCollection();
            Indexes = new IndexCollection();
        }

        public Database Parent { get; private set; }

        public string Name { get; private set; }

        public ColumnCollection Columns { get; private set; }

        /// <summary>The stand-in knows primary keys alone.</summary>
        public IndexCollection Indexes { get; private set; }

        internal string FullName
        {
            get { return Database.Quote(Parent.Name) + "." + Database.Quote(Name); }
        }

        internal void Load(string columnName, DataType dataType, bool primaryKey)
        {
            Columns.Add(new Column(this, columnName, dataType));
            if (primaryKey)
            {
                if (Indexes.Count == 0) Indexes.Add(new Index(this, "PK_" + Name));
                Indexes[0].IndexedColumns.Add(new IndexedColumn(Indexes[0], columnName));
            }
        }

        public void Create()
        {
            List<string> parts = Columns.Select(c => Database.Quote(c.Name) + " " + c.DataType.ServerType).ToList();
            parts.AddRange(Indexes.Select(i => "PRIMARY KEY (" + i.KeyList() + ")"));
            Execute("CREATE TABLE " + FullName + " (" + string.Join(", ", parts) + ")");
            MarkSaved();
        }

        /// <summary>Adds the columns added since the table was read, then sets the primary key if its columns changed.</summary>
        public void Alter()
        {
            foreach (Column column in Columns.Where(c => !c.Saved))
            {
                Execute("ALTER TABLE " + FullName + " ADD COLUMN " + Database.Quote(column.Name) + " " + column.DataType.ServerType);
            }
            foreach (Index index in Indexes.Where(i => i.SavedKeys != i.KeyList()))
            {
                Execute("ALTER TABLE " + FullName + (index.SavedKeys == null ? "" : " DROP PRIMARY KEY,") + " ADD PRIMARY KEY (" + index.KeyList() + ")");
            }
            MarkSaved();
        }

        public void Drop()
        {
            Execute("DROP TABLE " + FullName);
        }

        internal void Execute(string sql)
        {
            Parent.Parent.ConnectionContext.ExecuteNonQuery(sql);
        }

        /// <summary>Records the columns and key as the server now has them.</summary>
        internal void MarkSaved()
        {
            foreach (Column column in Columns) column.Saved = true;
            foreach (Index index in Indexes) index.SavedKeys = index.KeyList();
        }
    }

    public class TableCollection : List<Table>
    {
        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public Table this[string name]
        {
            get { return Find(t => t.Name == name); }
        }
    }

    public class Column
    {
        public Column(Table parent, string name, DataType dataType)
        {
            Parent = parent;
            Name = name;
            DataType = dataType;
        }

        public Table Parent { get; private set; }

        public string Name { get; private set; }

        public DataType DataType { get; set; }

        /// <summary>Whether the server has the column; Table.Alter adds those it has not.</summary>
        internal bool Saved { get; set; }

        /// <summary>Gives the column its DataType.</summary>
        public void Alter()
        {
            Parent.Execute("ALTER TABLE " + Parent.FullName + " MODIFY COLUMN " + Database.Quote(Name) + " " + DataType.ServerType);
        }

        public void Drop()
        {
            Parent.Execute("ALTER TABLE " + Parent.FullName + " DROP COLUMN " + Database.Quote(Name));
            Parent.Columns.Remove(this);
        }
    }

    public class ColumnCollection : List<Column>
    {
        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public Column this[string name]
        {
            get { return Find(c => c.Name == name); }
        }
    }

    public class DataType
    {
        private DataType(string name, int maximumLength)
        {
            Name = name;
            MaximumLength = maximumLength;
        }

        /// <summary>SQL Server's name of the type, such as nvarchar.</summary>
        public string Name { get; private set; }

        internal int MaximumLength { get; private set; }

        public static DataType NVarChar(int maximumLength) { return new DataType("nvarchar", maximumLength); }
        public static DataType Int { get { return new DataType("int", 0); } }
        public static DataType BigInt { get { return new DataType("bigint", 0); } }
        public static DataType Real { get { return new DataType("real", 0); } }
        public static DataType Float { get { return new DataType("float", 0); } }
        public static DataType DateTime { get { return new DataType("datetime", 0); } }
        public static DataType Bit { get { return new DataType("bit", 0); } }
        public static DataType UniqueIdentifier { get { return new DataType("uniqueidentifier", 0); } }
        public static DataType VarBinaryMax { get { return new DataType("varbinary", -1); } }

        /// <summary>The type as MariaDB writes it.</summary>
        internal string ServerType
        {
            get
            {
                switch (Name)
                {
                    case "nvarchar": return "VARCHAR(" + MaximumLength + ")";
                    case "uniqueidentifier": return "UUID";
                    case "real": return "FLOAT";
                    case "float": return "DOUBLE";
                    case "varbinary": return "LONGBLOB";
                    default: return Name.ToUpperInvariant();
                }
            }
        }

        /// <summary>The type that MariaDB reports under information_schema's DATA_TYPE, under its SQL Server name.</summary>
        internal static DataType FromServer(string dataType, int maximumLength)
        {
            switch (dataType)
            {
                case "varchar": return NVarChar(maximumLength);
                case "float": return Real;
                case "double": return Float;
                case "longblob": return VarBinaryMax;
                case "uuid": return UniqueIdentifier;
                default: return new DataType(dataType, 0);
            }
        }
    }
}
