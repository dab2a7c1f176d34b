/*
 * Gives each test its own uniquely named MariaDB database over a local socket. Execute and Column
 * each open a short-lived connection; Column binds @db to the database name and returns the first
 * column of every row as strings. Dispose drops the database if it exists, which also covers tests
 * that never create it.
 */
using System;
using System.Collections.Generic;
using MySqlConnector;

namespace Tests
{
    /// <summary>A database name of its own for one test, dropped afterwards; SQL straight to MariaDB.</summary>
    public sealed class ScratchDatabase : IDisposable
    {
        public const string Server = "/run/mysqld/mysqld.sock";

        public readonly string Name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public List<string> Column(string sql)
        {
            List<string> values = new List<string>();
            using (MySqlConnection connection = Open())
            using (MySqlDataReader reader = new MySqlCommand(sql, connection) { Parameters = { new MySqlParameter("@db", Name) } }.ExecuteReader())
            {
                while (reader.Read()) values.Add(Convert.ToString(reader.GetValue(0)));
            }
            return values;
        }

        public void Execute(string sql)
        {
            using (MySqlConnection connection = Open())
            {
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Execute("DROP DATABASE IF EXISTS `" + Name + "`");
        }

        private static MySqlConnection Open()
        {
            // MySqlConnector treats a Server value starting with / as a Unix socket path; the
            // current OS user name is sent and no password.
            MySqlConnection connection = new MySqlConnection("Server=" + Server + ";User ID=" + Environment.UserName);
            connection.Open();
            return connection;
        }
    }
}
