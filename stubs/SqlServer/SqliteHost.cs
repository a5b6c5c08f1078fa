/*
 * Executes each batch on a per-database SQLite connection and buffers every result set as rows of
 * strings, via Text, before the session sends anything. Unlike SQL Server, which streams typed
 * columns, column types are lost here, and a value the reader cannot convert comes back as an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace A3ERPSqlServer
{
    public class ResultSet
    {
        public string[] Columns;
        public List<string[]> Rows = new List<string[]>();
    }

    public class ExecResult
    {
        public List<ResultSet> Sets = new List<ResultSet>();
        public int RecordsAffected = -1;
    }

    /// <summary>
    /// The SQLite side: one file per database (&lt;NAME&gt;.db in the data folder), made on first
    /// use from sistema.sql (the system database A3ERP$SISTEMA) or empresa.sql (any other name).
    /// A company database has the system file attached as the schema "A3ERP$SISTEMA". One
    /// connection per database is kept open and all work is serialized by one lock.
    /// </summary>
    public class SqliteHost
    {
        public const string SystemName = "A3ERP$SISTEMA";

        private readonly object sync = new object();
        private readonly string dataFolder;
        private readonly string schemaFolder;
        private readonly Dictionary<string, SqliteConnection> connections = new Dictionary<string, SqliteConnection>();

        public SqliteHost(string dataFolder, string schemaFolder)
        {
            this.dataFolder = dataFolder;
            this.schemaFolder = schemaFolder;
        }

        public static bool IsSystem(string database)
        {
            return string.Equals(database, SystemName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Opens (and makes, if new) the database, so login can report a failure.</summary>
        public void Prepare(string database)
        {
            lock (sync)
            {
                Connection(database);
            }
        }

        public ExecResult Execute(string database, string sql, List<KeyValuePair<string, object>> parameters)
        {
            lock (sync)
            {
                SqliteConnection connection = Connection(database);
                var result = new ExecResult();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = SqlTranslator.Translate(sql, IsSystem(database));
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value));
                    }
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            // A statement without columns adds no set, so only one affected count,
                            // read after the whole batch, is reported, where SQL Server sends a
                            // count for each statement.
                            if (reader.FieldCount == 0)
                            {
                                continue;
                            }
                            var set = new ResultSet();
                            set.Columns = new string[reader.FieldCount];
                            for (int i = 0; i < set.Columns.Length; i++)
                            {
                                set.Columns[i] = reader.GetName(i) ?? "";
                            }
                            while (reader.Read())
                            {
                                var row = new string[set.Columns.Length];
                                for (int i = 0; i < row.Length; i++)
                                {
                                    row[i] = Text(reader, i);
                                }
                                set.Rows.Add(row);
                            }
                            result.Sets.Add(set);
                        }
                        while (reader.NextResult());
                        result.RecordsAffected = reader.RecordsAffected;
                    }
                }
                return result;
            }
        }

        /// <summary>A column value as text: numbers in invariant culture, dates as yyyy-MM-dd HH:mm:ss.fff.</summary>
        private static string Text(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return null;
            }
            object value;
            try
            {
                // GetValue converts by the declared column type (DATETIME, DECIMAL, BIT...).
                value = reader.GetValue(i);
            }
            catch (Exception)
            {
                try
                {
                    value = reader.GetString(i);
                }
                catch (Exception)
                {
                    return "";
                }
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            if (value is byte[])
            {
                return BitConverter.ToString((byte[])value).Replace("-", "");
            }
            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is float)
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private SqliteConnection Connection(string database)
        {
            bool system = IsSystem(database);
            string key = system ? SystemName : database.ToUpperInvariant();
            SqliteConnection connection;
            if (connections.TryGetValue(key, out connection))
            {
                return connection;
            }
            if (key.Length == 0 || key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || key.Contains(".."))
            {
                throw new ArgumentException("invalid database name '" + database + "'");
            }

            string systemPath = Path.Combine(dataFolder, SystemName + ".db");
            if (!system)
            {
                Connection(SystemName);
            }
            string path = system ? systemPath : Path.Combine(dataFolder, key + ".db");
            // An unknown name makes a fresh database from empresa.sql, where SQL Server would
            // refuse the login with error 4060.
            bool isNew = !File.Exists(path);
            connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            try
            {
                if (!system)
                {
                    Run(connection, "ATTACH DATABASE '" + systemPath.Replace("'", "''") + "' AS \"" + SystemName + "\"");
                }
                if (isNew)
                {
                    string script = Path.Combine(schemaFolder, system ? "sistema.sql" : "empresa.sql");
                    Run(connection, SqlTranslator.Translate(File.ReadAllText(script), system));
                }
            }
            catch (Exception)
            {
                connection.Close();
                if (isNew)
                {
                    File.Delete(path);
                }
                throw;
            }
            connections[key] = connection;
            return connection;
        }

        private static void Run(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
