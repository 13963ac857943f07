// Stand-in for SQL Server's in-process "context connection", used by FileBuildName: only the members
// that it calls. The current database is the SQLite file named by CONTEXT_DATABASE, attached as schema he.
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        private readonly string FileName = Environment.GetEnvironmentVariable("CONTEXT_DATABASE");
        internal SqliteConnection Connection;

        /// <summary>
        /// The connection string is ignored here, unlike the real SqlConnection, which parses it;
        /// Open uses CONTEXT_DATABASE instead.
        /// </summary>
        public SqlConnection(string ConnectionString)
        {
        }

        public string Database
        {
            get { return Path.GetFileNameWithoutExtension(FileName); }
        }

        public void Open()
        {
            if (string.IsNullOrEmpty(FileName))
            {
                throw new InvalidOperationException("CONTEXT_DATABASE is not set: it names the SQLite file that plays the current database.");
            }
            Connection = new SqliteConnection("Data Source=:memory:");
            Connection.Open();
            using (SqliteCommand Attach = new SqliteCommand("ATTACH DATABASE @FileName AS he", Connection))
            {
                Attach.Parameters.AddWithValue("@FileName", FileName);
                Attach.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            if (Connection != null)
            {
                Connection.Dispose();
            }
        }
    }

    public class SqlCommand
    {
        private readonly string CommandText;
        private readonly SqlConnection Connection;

        public SqlCommand(string CommandText, SqlConnection Connection)
        {
            this.CommandText = CommandText;
            this.Connection = Connection;
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand Command = new SqliteCommand(CommandText, Connection.Connection))
            {
                return Command.ExecuteScalar();
            }
        }
    }
}
