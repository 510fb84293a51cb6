using System.Data.SqlClient;
using SqlServerStandIn;

namespace MigrationTests
{
    /// <summary>
    /// A fresh database made from src/schema.sql for each test, served by the SQL Server stand-in
    /// on a free 127.0.0.1 port; rows go in and come back through SqlClient with parameters.
    /// </summary>
    public abstract class StandInDatabase : IDisposable
    {
        private static readonly string Schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
        private readonly string file = Path.Combine(Path.GetTempPath(), $"migration-test-{Guid.NewGuid()}.db");
        private readonly TdsServer server;

        protected StandInDatabase()
        {
            server = new TdsServer(0, file, Schema);
            ConnectionString = $"Server=127.0.0.1,{server.Port};User Id=sa;Password=any";
        }

        protected string ConnectionString { get; }

        /// <summary>Runs the SQL with the values bound to @p0, @p1, ...</summary>
        protected void Exec(string sql, params object[] values) => Rows(sql, values);

        protected List<object[]> Rows(string sql, params object[] values)
        {
            using var connection = new SqlConnection(ConnectionString);
            using var command = new SqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue($"@p{i}", values[i] ?? DBNull.Value);
            }
            connection.Open();
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        protected object Scalar(string sql, params object[] values) => Rows(sql, values).Single()[0];

        public void Dispose()
        {
            server.Dispose();
            File.Delete(file);
        }
    }
}
