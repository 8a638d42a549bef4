// Stand-in for the SQL Server database of the platform: one SQLite file (appSettings
// DatabaseFile), created from the platform's and the product's T-SQL schema scripts when it does
// not exist, with the value conversions between .NET, SQL Server's types and SQLite.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ValteMex.Orion.Common
{
    /// <summary>
    /// Opens connections to the stand-in's SQLite database, creating it first when needed.
    /// </summary>
    internal static class SqlStandInDatabase
    {
        /// <summary>
        /// The one text form of stored date-times: sorts and compares like the values.
        /// </summary>
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly Regex DateText = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d{1,7})?$");
        private static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+\[?(\w+)\]?\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly object CreateLock = new object();
        private static readonly Lazy<Schema> Scripts = new Lazy<Schema>(LoadSchema);

        static SqlStandInDatabase()
        {
            SqliteFunction.RegisterFunction(typeof(DateAddFunction));
            SqliteFunction.RegisterFunction(typeof(DateDiffFunction));
            SqliteFunction.RegisterFunction(typeof(PatIndexFunction));
            SqliteFunction.RegisterFunction(typeof(TextFunction));
        }

        /// <summary>
        /// Full path of the database file: appSettings DatabaseFile, relative to the program's
        /// folder.
        /// </summary>
        internal static string DatabaseFile
        {
            get
            {
                string file = ConfigurationManager.AppSettings["DatabaseFile"];
                if (string.IsNullOrEmpty(file))
                {
                    throw new ConfigurationErrorsException("appSettings DatabaseFile (the SQL Server stand-in's database file) is missing.");
                }
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            }
        }

        /// <summary>
        /// Opens a connection, creating the database file from the schema scripts when it does not
        /// exist.
        /// </summary>
        internal static SqliteConnection Open()
        {
            string file = DatabaseFile;
            lock (CreateLock)
            {
                if (!File.Exists(file))
                {
                    Create(file);
                }
            }
            return Connect(file);
        }

        private static SqliteConnection Connect(string file)
        {
            var connection = new SqliteConnection("Data Source=" + file + ";Version=3;BinaryGUID=False;Pooling=False");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout = 30000";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Runs the platform script, then every Schema/*.sql of the program's folder in name order,
        /// then adds this machine's engine; into a new file that takes the database's name when done.
        /// </summary>
        private static void Create(string file)
        {
            string temporary = file + ".new";
            File.Delete(temporary);
            using (SqliteConnection connection = Connect(temporary))
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                Execute(connection, transaction, "CREATE TABLE __procedures (Name text PRIMARY KEY COLLATE NOCASE, Body text)");
                Execute(connection, transaction, "CREATE TABLE __identity (TableName text PRIMARY KEY COLLATE NOCASE, Last integer)");
                foreach (string script in Scripts.Value.Texts)
                {
                    foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    {
                        RunSchemaBatch(connection, transaction, batch);
                    }
                }
                int affected;
                TSqlBatch.Run(connection, transaction, "INSERT INTO Engines (EngineID, ServerName, IP, ServerType) VALUES (1, @ServerName, @IP, 'Primary')", false,
                    new Dictionary<string, object> { { "@ServerName", Environment.MachineName }, { "@IP", "127.0.0.1" } }, out affected);
                transaction.Commit();
            }
            File.Move(temporary, file);
        }

        private static void RunSchemaBatch(SqliteConnection connection, SqliteTransaction transaction, string batch)
        {
            string sql = Regex.Replace(batch, @"^\s*--[^\r\n]*", string.Empty, RegexOptions.Multiline).Trim();
            Match m;
            // The parameter list before AS is discarded, so parameter defaults are never applied
            // and OUTPUT parameters give nothing back; SQL Server uses a parameter's default when
            // the caller leaves it out and returns OUTPUT values to the caller.
            if ((m = Regex.Match(sql, @"^CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?\[?(\w+)\]?.*?\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                int affected;
                TSqlBatch.Run(connection, transaction, "INSERT INTO __procedures (Name, Body) VALUES (@Name, @Body)", false,
                    new Dictionary<string, object> { { "@Name", m.Groups[1].Value }, { "@Body", m.Groups[2].Value } }, out affected);
            }
            else if ((m = CreateTable.Match(sql)).Success)
            {
                string table = m.Groups[1].Value;
                // SQLite's NOCASE folds only the ASCII letters A to Z, so other letters compare
                // case-sensitively here, where SQL Server's case-insensitive collations fold them
                // as well.
                string columns = Regex.Replace(m.Groups[2].Value, @"\b(n?varchar|n?char|n?text|uniqueidentifier)\b(\s*\(\s*\d+\s*\))?", "$0 COLLATE NOCASE", RegexOptions.IgnoreCase);
                // The seed and increment of IDENTITY(seed, increment) are dropped: the trigger
                // below numbers from 1 in steps of 1 and stores an explicit value without SET
                // IDENTITY_INSERT, where SQL Server honors both numbers and rejects explicit
                // values unless IDENTITY_INSERT is on.
                Execute(connection, transaction, "CREATE TABLE [" + table + "] (" + Regex.Replace(columns, @"\bIDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", string.Empty, RegexOptions.IgnoreCase) + ")");
                string identity = IdentityColumn(table);
                if (identity != null)
                {
                    // IDENTITY: a counter per table that never hands out a number twice.
                    Execute(connection, transaction, string.Format(@"INSERT INTO __identity VALUES ('{0}', 0);
CREATE TRIGGER [__identity_{0}] AFTER INSERT ON [{0}] BEGIN
  UPDATE __identity SET Last = CASE WHEN NEW.[{1}] IS NULL THEN Last + 1 WHEN NEW.[{1}] > Last THEN NEW.[{1}] ELSE Last END WHERE TableName = '{0}';
  UPDATE [{0}] SET [{1}] = (SELECT Last FROM __identity WHERE TableName = '{0}') WHERE _rowid_ = NEW._rowid_ AND NEW.[{1}] IS NULL;
END", table, identity));
                }
            }
            else if (Regex.IsMatch(sql, @"^CREATE\s+VIEW\b", RegexOptions.IgnoreCase))
            {
                Execute(connection, transaction, TSqlBatch.TranslateStatement(sql));
            }
            else if (sql.Length > 0)
            {
                int affected;
                TSqlBatch.Run(connection, transaction, sql, false, new Dictionary<string, object>(), out affected);
            }
        }

        private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The schema scripts: the embedded platform script, then Schema/*.sql in name order; with
        /// the bit and identity columns they declare.
        /// </summary>
        private sealed class Schema
        {
            internal readonly List<string> Texts = new List<string>();
            internal readonly HashSet<string> BitColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, string> IdentityColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static Schema LoadSchema()
        {
            var schema = new Schema();
            var assembly = typeof(SqlStandInDatabase).Assembly;
            string resource = assembly.GetManifestResourceNames().First(n => n.EndsWith("PlatformSchema.sql", StringComparison.OrdinalIgnoreCase));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
            {
                schema.Texts.Add(reader.ReadToEnd());
            }
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema");
            if (Directory.Exists(folder))
            {
                schema.Texts.AddRange(Directory.GetFiles(folder, "*.sql").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).Select(File.ReadAllText));
            }
            foreach (string batch in schema.Texts.SelectMany(t => Regex.Split(t, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)))
            {
                Match table = CreateTable.Match(Regex.Replace(batch, @"^\s*--[^\r\n]*", string.Empty, RegexOptions.Multiline));
                if (!table.Success)
                {
                    continue;
                }
                foreach (Match column in Regex.Matches(table.Groups[2].Value, @"\[?(\w+)\]?\s+(bit\b|\w+\s+IDENTITY\b)", RegexOptions.IgnoreCase))
                {
                    if (column.Groups[2].Value.Equals("bit", StringComparison.OrdinalIgnoreCase))
                    {
                        schema.BitColumns.Add(column.Groups[1].Value);
                    }
                    else
                    {
                        schema.IdentityColumns[table.Groups[1].Value] = column.Groups[1].Value;
                    }
                }
            }
            return schema;
        }

        internal static bool IsBitColumn(string column)
        {
            return Scripts.Value.BitColumns.Contains(column);
        }

        internal static string IdentityColumn(string table)
        {
            string column;
            return table != null && Scripts.Value.IdentityColumns.TryGetValue(table, out column) ? column : null;
        }

        /// <summary>
        /// A .NET value as the stand-in stores it: Guid as text, DateTime as DateFormat text, bool
        /// as 1 or 0, enum as its number, null as DBNull.
        /// </summary>
        internal static object ToSqlite(object value)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            if (value is Guid)
            {
                return value.ToString();
            }
            if (value is DateTime)
            {
                // Fractions below a millisecond are dropped, where SQL Server's datetime2 keeps
                // steps of 100 nanoseconds.
                return ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (value is float || value is decimal)
            {
                // A decimal becomes a binary double, so a value such as 0.1 is no longer exact,
                // unlike SQL Server's decimal and money types.
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            return value is char ? value.ToString() : value;
        }

        /// <summary>
        /// Reads a result set into a DataTable (at most limit rows when limit is above 0). Columns
        /// with a declared type keep the type SQLite's reader gives them; computed columns get
        /// one from their values: DateFormat text is a DateTime, whole numbers that fit are Int32.
        /// </summary>
        internal static DataTable ReadTable(SqliteDataReader reader, int limit)
        {
            var rows = new List<object[]>();
            while ((limit <= 0 || rows.Count < limit) && reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                }
                rows.Add(row);
            }
            var table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                Type type = string.IsNullOrEmpty(reader.GetDataTypeName(i)) ? InferType(rows, i) : reader.GetFieldType(i);
                string name = reader.GetName(i);
                for (int n = 1; table.Columns.Contains(name); n++)
                {
                    name = reader.GetName(i) + n;
                }
                table.Columns.Add(name, type);
            }
            table.BeginLoadData();
            foreach (object[] row in rows)
            {
                table.Rows.Add(row);
            }
            table.EndLoadData();
            return table;
        }

        private static Type InferType(List<object[]> rows, int column)
        {
            Type type = null;
            foreach (object[] row in rows)
            {
                if (row[column] is string && DateText.IsMatch((string)row[column]))
                {
                    row[column] = DateTime.Parse((string)row[column], CultureInfo.InvariantCulture);
                }
                Type current = row[column] is DBNull ? type : row[column].GetType();
                type = type == null || type == current ? current : (type == typeof(long) || type == typeof(double)) && (current == typeof(long) || current == typeof(double)) ? typeof(double) : typeof(object);
            }
            if (type == typeof(long) && rows.All(r => r[column] is DBNull || ((long)r[column] >= int.MinValue && (long)r[column] <= int.MaxValue)))
            {
                type = typeof(int);
            }
            foreach (object[] row in rows.Where(r => !(r[column] is DBNull) && (type == typeof(int) || type == typeof(double))))
            {
                row[column] = Convert.ChangeType(row[column], type, CultureInfo.InvariantCulture);
            }
            return type ?? typeof(string);
        }

        private static DateTime ToDate(object value)
        {
            return value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        private static long Ticks(string part)
        {
            switch (part.ToLowerInvariant())
            {
                case "day": case "dd": case "d": return TimeSpan.TicksPerDay;
                case "hour": case "hh": return TimeSpan.TicksPerHour;
                case "minute": case "mi": case "n": return TimeSpan.TicksPerMinute;
                case "second": case "ss": case "s": return TimeSpan.TicksPerSecond;
                case "millisecond": case "ms": return TimeSpan.TicksPerMillisecond;
                // Parts such as week, quarter, dayofyear and weekday throw here, while SQL
                // Server's DATEADD and DATEDIFF accept them.
                default: throw new NotSupportedException("Date part " + part + " is not supported by the SQL Server stand-in.");
            }
        }

        /// <summary>
        /// T-SQL DATEADD(part, number, date), the part given as text.
        /// </summary>
        [SqliteFunction(Name = "DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
        private sealed class DateAddFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args.Any(a => a is DBNull))
                {
                    return DBNull.Value;
                }
                string part = (string)args[0];
                long number = Convert.ToInt64(args[1], CultureInfo.InvariantCulture);
                DateTime date = ToDate(args[2]);
                date = Regex.IsMatch(part, "^(year|yy|yyyy)$", RegexOptions.IgnoreCase) ? date.AddYears((int)number)
                    : Regex.IsMatch(part, "^(month|mm|m)$", RegexOptions.IgnoreCase) ? date.AddMonths((int)number) : date.AddTicks(number * Ticks(part));
                return date.ToString(DateFormat, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// T-SQL DATEDIFF(part, start, end): the number of part boundaries crossed.
        /// </summary>
        [SqliteFunction(Name = "DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
        private sealed class DateDiffFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args.Any(a => a is DBNull))
                {
                    return DBNull.Value;
                }
                string part = (string)args[0];
                DateTime start = ToDate(args[1]), end = ToDate(args[2]);
                if (Regex.IsMatch(part, "^(year|yy|yyyy)$", RegexOptions.IgnoreCase))
                {
                    return (long)(end.Year - start.Year);
                }
                if (Regex.IsMatch(part, "^(month|mm|m)$", RegexOptions.IgnoreCase))
                {
                    return (long)((end.Year - start.Year) * 12 + end.Month - start.Month);
                }
                long unit = Ticks(part);
                return end.Ticks / unit - start.Ticks / unit;
            }
        }

        /// <summary>
        /// CAST(x AS varchar): numbers written as SQL Server writes them (floats with at most six
        /// significant digits, 1740 rather than 1740.0).
        /// </summary>
        [SqliteFunction(Name = "TSQL_TEXT", Arguments = 1, FuncType = FunctionType.Scalar)]
        private sealed class TextFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (!(args[0] is double))
                {
                    return args[0] is DBNull ? args[0] : Convert.ToString(args[0], CultureInfo.InvariantCulture);
                }
                string text = ((double)args[0]).ToString("G6", CultureInfo.InvariantCulture);
                return Regex.Replace(text, @"E([+-])(\d+)", m => "e" + m.Groups[1].Value + m.Groups[2].Value.PadLeft(3, '0'));
            }
        }

        /// <summary>
        /// T-SQL PATINDEX(pattern, text): 1-based position of the first match of a LIKE pattern,
        /// 0 when there is none; case-insensitive like the default collation.
        /// </summary>
        [SqliteFunction(Name = "PATINDEX", Arguments = 2, FuncType = FunctionType.Scalar)]
        private sealed class PatIndexFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args.Any(a => a is DBNull))
                {
                    return DBNull.Value;
                }
                string pattern = Convert.ToString(args[0], CultureInfo.InvariantCulture);
                string regex = Regex.Replace(pattern.Trim('%'), @"\[[^\]]*\]|%|_|[^\[%_]+", t => t.Value == "%" ? ".*" : t.Value == "_" ? "." : t.Value.StartsWith("[") ? t.Value : Regex.Escape(t.Value));
                regex = (pattern.StartsWith("%") ? string.Empty : "^") + regex + (pattern.EndsWith("%") ? string.Empty : "$");
                Match m = Regex.Match(Convert.ToString(args[1], CultureInfo.InvariantCulture), regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return m.Success ? (long)m.Index + 1 : 0L;
            }
        }
    }
}
