// Stand-in for SMO's ServerConnection (SQL Server can't run here): the connection to the MariaDB
// server that the Smo stand-in hands its work on to, through MySqlConnector. Values go in as the
// parameters @p0, @p1, ...
using System.Collections.Generic;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        public ServerConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        public void ExecuteNonQuery(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                CreateCommand(connection, sql, values).ExecuteNonQuery();
            }
        }

        public List<object[]> ExecuteRows(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                using (MySqlDataReader reader = CreateCommand(connection, sql, values).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static MySqlCommand CreateCommand(MySqlConnection connection, string sql, object[] values)
        {
            MySqlCommand command = new MySqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }
    }
}
