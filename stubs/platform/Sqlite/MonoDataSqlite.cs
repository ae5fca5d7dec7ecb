// Stand-in for Mono.Data.Sqlite (the ADO.NET SQLite provider of Mono/Xamarin.Android), written
// from the app's calls, not from the library, over Microsoft.Data.Sqlite:
// - SqliteConnection accepts Mono's "Data Source=<path>;Version=3;" (the Version key is dropped)
//   and opens its own SQLite handle that Close really closes (no pooling, as with Mono; the app
//   deletes and replaces the database file after closing).
// - A command runs in whatever transaction its connection has open, whether or not its
//   Transaction property was set (Microsoft.Data.Sqlite would throw otherwise).
// - A parameter with a null value is sent as NULL (Microsoft.Data.Sqlite rejects null), also for
//   parameters made with CreateParameter.
// Readers are Microsoft.Data.Sqlite's: columns declared timestamp/date come back as the stored
// text (Mono would give DateTime), and GetDataTypeName returns the declared type as written.
using System;
using System.Data;
using System.Data.Common;

namespace Mono.Data.Sqlite
{
    public class SqliteConnection : Microsoft.Data.Sqlite.SqliteConnection
    {
        public SqliteConnection(string connectionString) : base(ToMicrosoft(connectionString))
        {
        }

        static string ToMicrosoft(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            builder.Remove("Version");
            builder["Pooling"] = "False";
            return builder.ConnectionString;
        }

        internal Microsoft.Data.Sqlite.SqliteTransaction CurrentTransaction => Transaction;

        public override SqliteCommand CreateCommand()
        {
            return new SqliteCommand { Connection = this, CommandTimeout = DefaultTimeout };
        }

        public new SqliteTransaction BeginTransaction()
        {
            return new SqliteTransaction(base.BeginTransaction());
        }
    }

    public class SqliteTransaction : DbTransaction
    {
        readonly Microsoft.Data.Sqlite.SqliteTransaction inner;

        internal SqliteTransaction(Microsoft.Data.Sqlite.SqliteTransaction inner)
        {
            this.inner = inner;
        }

        public override IsolationLevel IsolationLevel => inner.IsolationLevel;
        protected override DbConnection DbConnection => inner.Connection;
        public override void Commit() => inner.Commit();
        public override void Rollback() => inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class SqliteCommand : Microsoft.Data.Sqlite.SqliteCommand
    {
        internal SqliteCommand()
        {
        }

        public new SqliteTransaction Transaction { get; set; }

        protected override DbTransaction DbTransaction
        {
            get => Transaction;
            set => Transaction = (SqliteTransaction)value;
        }

        public override SqliteParameter CreateParameter() => new SqliteParameter();

        // ExecuteReader(), ExecuteNonQuery and the DbCommand paths all end up here.
        public override Microsoft.Data.Sqlite.SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            base.Transaction = (Connection as SqliteConnection)?.CurrentTransaction;
            return base.ExecuteReader(behavior);
        }
    }

    public class SqliteParameter : Microsoft.Data.Sqlite.SqliteParameter
    {
        internal SqliteParameter()
        {
        }

        public SqliteParameter(string parameterName, object value) : base(parameterName, value)
        {
        }

        public override object Value
        {
            get => base.Value;
            set => base.Value = value ?? DBNull.Value;
        }
    }
}
