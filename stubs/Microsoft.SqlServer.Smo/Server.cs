// Stand-in for SMO's Server, DatabaseCollection and Database (SQL Server can't run here): the
// members that Synchroniser calls, done for real on MariaDB. The server name is a MariaDB host or
// socket path; the OS user logs in, as SMO logs the Windows user in by default.
using System;
using Microsoft.SqlServer.Management.Common;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server(string name)
        {
            Name = name;
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = name;
            builder.UserID = Environment.UserName;
            ConnectionContext = new ServerConnection(builder.ConnectionString);
            Databases = new DatabaseCollection(this);
        }

        public string Name { get; private set; }

        public ServerConnection ConnectionContext { get; private set; }

        public DatabaseCollection Databases { get; private set; }
    }

    public class DatabaseCollection
    {
        private readonly Server server;

        internal DatabaseCollection(Server server)
        {
            this.server = server;
        }

        /// <summary>The database of that name, or null when the server has none.</summary>
        public Database this[string name]
        {
            get
            {
                bool exists = server.ConnectionContext.ExecuteRows(
                    "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @p0", name).Count > 0;
                return exists ? new Database(server, name) : null;
            }
        }
    }

    public class Database
    {
        private TableCollection tables;

        public Database(Server server, string name)
        {
            Parent = server;
            Name = name;
        }

        public Server Parent { get; private set; }

        public string Name { get; private set; }

        /// <summary>SQL Server's Latin1_General_BIN is MariaDB's latin1_bin.</summary>
        public string Collation { get; set; }

        /// <summary>The tables and their columns as the server holds them; none before Create.</summary>
        public TableCollection Tables
        {
            get
            {
                if (tables == null)
                {
                    tables = new TableCollection();
                    foreach (object[] row in Parent.ConnectionContext.ExecuteRows(
                        "SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, COLUMN_KEY FROM information_schema.COLUMNS " +
                        "WHERE TABLE_SCHEMA = @p0 ORDER BY TABLE_NAME, ORDINAL_POSITION", Name))
                    {
                        Table table = tables[(string)row[0]];
                        if (table == null)
                        {
                            table = new Table(this, (string)row[0]);
                            tables.Add(table);
                        }
                        int length = (string)row[2] == "varchar" ? Convert.ToInt32(row[3]) : 0;
                        table.Load((string)row[1], DataType.FromServer((string)row[2], length), (string)row[4] == "PRI");
                    }
                    tables.ForEach(t => t.MarkSaved());
                }
                return tables;
            }
        }

        public void Create()
        {
            string sql = "CREATE DATABASE " + Quote(Name);
            if (Collation != null)
            {
                sql += " COLLATE " + (Collation == "Latin1_General_BIN" ? "latin1_bin" : Collation);
            }
            Parent.ConnectionContext.ExecuteNonQuery(sql);
        }

        internal static string Quote(string identifier)
        {
            return "`" + identifier.Replace("`", "``") + "`";
        }
    }
}
