// Stands in for SQL Server's NHibernate driver: NHibernate reaches the same database through
// Mono.Data.Sqlite, with NHibernate.Dialect.SQLiteDialect.
using Mono.Data.Sqlite;
using NHibernate.Driver;

namespace SqlServerStandIn
{
    public class MonoSqliteDriver : ReflectionBasedDriver
    {
        public MonoSqliteDriver()
            : base(typeof(SqliteConnection).Assembly.FullName, typeof(SqliteConnection).FullName, typeof(SqliteCommand).FullName)
        {
        }

        public override bool UseNamedPrefixInSql
        {
            get { return true; }
        }

        public override bool UseNamedPrefixInParameter
        {
            get { return true; }
        }

        public override string NamedPrefix
        {
            get { return "@"; }
        }

        public override bool SupportsMultipleOpenReaders
        {
            get { return false; }
        }
    }
}
