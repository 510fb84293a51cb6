// Stand-in for SQL Server, not a database engine: hands each T-SQL statement to SQLite
// (Microsoft.Data.Sqlite), after rewriting only the T-SQL that the migration program and its
// schema use.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One result set: column names, declared column types and the rows.</summary>
    public sealed class ResultSet
    {
        public List<string> Names { get; } = new List<string>();
        public List<string> Types { get; } = new List<string>();
        public List<object[]> Rows { get; } = new List<object[]>();
    }

    /// <summary>What a statement gave: its result sets and the rows it changed (-1 for none).</summary>
    public sealed class Outcome
    {
        public List<ResultSet> Results { get; } = new List<ResultSet>();
        public int RecordsAffected { get; set; }
    }

    public sealed class SqlEngine
    {
        private readonly SqliteConnection db;

        public SqlEngine(string databaseFile)
        {
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString());
            db.Open();
            db.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
            using var view = db.CreateCommand();
            view.CommandText = "CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT t.name AS TABLE_NAME, c.name AS COLUMN_NAME"
                + " FROM sqlite_master t JOIN pragma_table_info(t.name) c WHERE t.type = 'table'";
            view.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs T-SQL with named values. Every client connection shares the one SQLite connection,
        /// one statement at a time, and results are read whole before they are sent.
        /// </summary>
        public Outcome Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            lock (db)
            {
                using var command = db.CreateCommand();
                command.CommandText = Rewrite(sql);
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value switch
                    {
                        null => DBNull.Value,
                        Guid guid => guid.ToString().ToUpperInvariant(),
                        _ => parameter.Value,
                    });
                }
                var outcome = new Outcome();
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        var result = new ResultSet();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            result.Names.Add(reader.GetName(i));
                            result.Types.Add(reader.GetDataTypeName(i).ToLowerInvariant());
                        }
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }
                            result.Rows.Add(row);
                        }
                        outcome.Results.Add(result);
                    }
                    while (reader.NextResult());
                    outcome.RecordsAffected = reader.RecordsAffected;
                }
                return outcome;
            }
        }

        /// <summary>
        /// T-SQL to SQLite: drops the dbo schema prefix and "(max)" sizes, reads
        /// INFORMATION_SCHEMA.COLUMNS from a view over SQLite's tables, compares uniqueidentifier
        /// columns regardless of case as SQL Server does, and splits a DROP COLUMN of several columns
        /// into one statement a column. SQLite reads [bracketed] names as they are.
        /// </summary>
        public static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.COLUMNS\b", "INFORMATION_SCHEMA_COLUMNS", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\buniqueidentifier\b", "uniqueidentifier COLLATE NOCASE", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"ALTER\s+TABLE\s+(\S+)\s+DROP\s+COLUMN\s+([^;\r\n]+)", match => string.Join("; ",
                match.Groups[2].Value.Split(',').Select(column => $"ALTER TABLE {match.Groups[1].Value} DROP COLUMN {column.Trim()}")),
                RegexOptions.IgnoreCase);
        }

        /// <summary>Turns a SQLite value into the .NET value that SqlClient reads for the declared type.</summary>
        public static object ToClrValue(string declaredType, object value)
        {
            if (value == null)
            {
                return null;
            }
            return declaredType switch
            {
                "uniqueidentifier" => Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)),
                "bit" => Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0,
                "int" or "integer" => Convert.ToInt32(value, CultureInfo.InvariantCulture),
                "bigint" => Convert.ToInt64(value, CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture),
            };
        }
    }
}
