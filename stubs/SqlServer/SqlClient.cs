// Stands in for SQL Server: the SqlClient names that the modules call, each call handed on to
// Mono.Data.Sqlite. Only the members that the modules use are here.
extern alias fxdata;

using System;
using Mono.Data.Sqlite;
using DbParameter = fxdata::System.Data.Common.DbParameter;
using DbType = fxdata::System.Data.DbType;

namespace System.Data
{
    /// <summary>
    /// The column types that the modules name, each standing for the matching DbType.
    /// </summary>
    public enum SqlDbType
    {
        /// <summary>
        /// Unlike System.Data's SqlDbType, whose members have their own numbering, each member here
        /// takes the value of its DbType, so the collection's Add can pass it on by a plain cast.
        /// </summary>
        Int = DbType.Int32,
        NVarChar = DbType.String,
        DateTime = DbType.DateTime
    }
}

namespace System.Data.SqlTypes
{
    /// <summary>
    /// The range of SQL Server's datetime type.
    /// </summary>
    public struct SqlDateTime
    {
        public static readonly SqlDateTime MinValue = new SqlDateTime(new DateTime(1753, 1, 1));
        public static readonly SqlDateTime MaxValue = new SqlDateTime(new DateTime(9999, 12, 31, 23, 59, 59, 997));

        /// <summary>
        /// SqlClient's SqlDateTime throws a SqlTypeException for a value outside MinValue to
        /// MaxValue; this one keeps any DateTime.
        /// </summary>
        public SqlDateTime(DateTime value)
        {
            Value = value;
        }

        public DateTime Value { get; }
    }
}

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        private readonly SqliteConnection connection;

        public SqlConnection(string connectionString)
        {
            connection = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            connection.Open();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(connection.CreateCommand());
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public sealed class SqlCommand : IDisposable
    {
        private readonly SqliteCommand command;

        internal SqlCommand(SqliteCommand command)
        {
            this.command = command;
            Parameters = new SqlParameterCollection(command.Parameters);
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public SqlParameterCollection Parameters { get; }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public SqlDataReader ExecuteReader()
        {
            return new SqlDataReader(command.ExecuteReader());
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public sealed class SqlParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SqlParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Gives a DbParameter where SqlClient's collection gives a SqlParameter.
        /// </summary>
        public DbParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return parameters.Add(parameterName, (DbType)sqlDbType);
        }

        public DbParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return parameters.Add(parameterName, (DbType)sqlDbType, size);
        }
    }

    public sealed class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public object this[string name]
        {
            get { return reader[name]; }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public int GetInt32(int i)
        {
            return reader.GetInt32(i);
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
