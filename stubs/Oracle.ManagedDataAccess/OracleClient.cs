// Stand-in for the Oracle client (Oracle.ManagedDataAccess.Client) and an Oracle database server,
// neither of which can be had here: the members the program calls, answered by a SQLite database
// file through Mono.Data.Sqlite. The connection string's Data Source names that file.
namespace Oracle.ManagedDataAccess.Client
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;

    using Mono.Data.Sqlite;

    public class OracleConnection
    {
        private readonly SqliteConnection connection;

        public OracleConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            this.connection = new SqliteConnection("Data Source=" + builder["Data Source"]);
        }

        public void Open()
        {
            this.connection.Open();
            // Oracle's USER_TABLES, with table names in upper case, as Oracle keeps them.
            new SqliteCommand(
                "CREATE TEMP VIEW USER_TABLES AS SELECT UPPER(name) AS TABLE_NAME FROM main.sqlite_master WHERE type = 'table'",
                this.connection).ExecuteNonQuery();
        }

        public void Close()
        {
            this.connection.Close();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(this.connection);
        }
    }

    public class OracleCommand
    {
        private readonly SqliteConnection connection;

        internal OracleCommand(SqliteConnection connection)
        {
            this.connection = connection;
        }

        public string CommandText { get; set; }

        public List<OracleParameter> Parameters { get; } = new List<OracleParameter>();

        public object ExecuteScalar()
        {
            return this.Run(command => command.ExecuteScalar());
        }

        public int ExecuteNonQuery()
        {
            return this.Run(command => command.ExecuteNonQuery());
        }

        public OracleDataReader ExecuteReader()
        {
            return new OracleDataReader(this.Run(command => command.ExecuteReader()));
        }

        private T Run<T>(Func<SqliteCommand, T> execute)
        {
            // A new SQLite command for each run, so that a reader still open from an earlier
            // run does not stop the next one.
            SqliteCommand command = new SqliteCommand(this.CommandText, this.connection);
            foreach (OracleParameter parameter in this.Parameters)
            {
                command.Parameters.AddWithValue(":" + parameter.Name, parameter.Value);
            }

            return execute(command);
        }
    }

    public class OracleParameter
    {
        public OracleParameter(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        internal string Name { get; }

        internal object Value { get; }
    }

    public class OracleDataReader
    {
        private readonly SqliteDataReader reader;

        internal OracleDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public object this[string name]
        {
            get
            {
                return this.reader[name];
            }
        }

        public bool Read()
        {
            return this.reader.Read();
        }
    }
}
