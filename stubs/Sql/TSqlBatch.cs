// Stand-in for SQL Server's T-SQL engine: runs one T-SQL batch on a SQLite connection. A small
// interpreter handles IF/ELSE, BEGIN...END, DECLARE, SET, SELECT @v = ..., @@rowcount and table
// variables; every other statement is rewritten into SQLite's dialect and run as it stands.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ValteMex.Orion.Common
{
    /// <summary>
    /// One T-SQL batch being run: its tokens, variables, result sets and affected-row count.
    /// </summary>
    internal sealed class TSqlBatch
    {
        private const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex LiteralOrComment = new Regex(@"(?:(?<!\w)N)?'(?:[^']|'')*'|--[^\r\n]*|/\*.*?\*/", RegexOptions.Singleline);
        private static readonly Regex Token = new Regex(@"\s+|\[[^\]]*\]|\u00A7\d+\u00A7|@@?\w+|\w+|.", RegexOptions.Singleline);
        private static readonly Regex Placeholder = new Regex(@"\u00A7(\d+)\u00A7");
        /// <summary>
        /// Only these words begin a new statement; WHILE, RETURN, EXEC, PRINT, TRY...CATCH and
        /// BEGIN TRANSACTION are not run the way SQL Server runs them.
        /// </summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END"
        };

        private readonly SqliteConnection connection;
        private readonly SqliteTransaction transaction;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> tableVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> literals = new List<string>();
        private readonly List<DataTable> results = new List<DataTable>();
        private List<string> tokens;
        private int pos;
        private int affected = -1;
        private int rowLimit;
        private string lastInsertTable;

        private TSqlBatch(SqliteConnection connection, SqliteTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        /// <summary>
        /// Runs the batch (or the body of the stored procedure named by sql) and returns its
        /// result sets; affected is the sum of the rows changed by its statements, -1 for none.
        /// </summary>
        internal static List<DataTable> Run(SqliteConnection connection, SqliteTransaction transaction, string sql, bool storedProcedure, IEnumerable<KeyValuePair<string, object>> parameters, out int affected)
        {
            var batch = new TSqlBatch(connection, transaction);
            foreach (var p in parameters)
            {
                batch.values[p.Key.StartsWith("@") ? p.Key : "@" + p.Key] = SqlStandInDatabase.ToSqlite(p.Value);
            }
            batch.values["@__rowcount"] = 0L;
            if (storedProcedure)
            {
                batch.values["@__procedure"] = Regex.Replace(sql, @"^\s*(dbo\.)?\[?|\]?\s*$", string.Empty, RegexOptions.IgnoreCase);
                object body = batch.Scalar("SELECT Body FROM __procedures WHERE Name = @__procedure");
                if (body == null || body is DBNull)
                {
                    throw new InvalidOperationException("Could not find stored procedure '" + sql + "'.");
                }
                sql = (string)body;
            }
            try
            {
                batch.tokens = Token.Matches(batch.Protect(sql)).Cast<Match>().Select(m => m.Value).ToList();
                batch.RunBlock(true, false);
            }
            finally
            {
                foreach (string table in batch.tableVariables.Values)
                {
                    batch.NonQuery("DROP TABLE IF EXISTS temp." + table);
                }
            }
            affected = batch.affected;
            return batch.results;
        }

        /// <summary>
        /// Rewrites a statement (or a CREATE VIEW) without variables into SQLite's dialect.
        /// </summary>
        internal static string TranslateStatement(string sql)
        {
            var batch = new TSqlBatch(null, null);
            return batch.Restore(batch.Translate(batch.Protect(sql)));
        }

        /// <summary>
        /// Removes comments and replaces each string literal by a numbered placeholder (its N prefix
        /// dropped), so that the rewrites below never look inside literals.
        /// </summary>
        private string Protect(string sql)
        {
            return LiteralOrComment.Replace(sql, m =>
            {
                if (m.Value.StartsWith("--") || m.Value.StartsWith("/*"))
                {
                    return " ";
                }
                literals.Add(m.Value.StartsWith("N") ? m.Value.Substring(1) : m.Value);
                return "\u00A7" + (literals.Count - 1) + "\u00A7";
            });
        }

        private string Restore(string sql)
        {
            return Placeholder.Replace(sql, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        private string Peek()
        {
            while (pos < tokens.Count && (tokens[pos].Trim().Length == 0 || tokens[pos] == ";"))
            {
                pos++;
            }
            return pos < tokens.Count ? tokens[pos].ToUpperInvariant() : null;
        }

        private void RunBlock(bool run, bool untilEnd)
        {
            while (true)
            {
                string word = Peek();
                if (word == null)
                {
                    if (untilEnd)
                    {
                        throw new InvalidOperationException("BEGIN without END.");
                    }
                    return;
                }
                if (untilEnd && word == "END")
                {
                    pos++;
                    return;
                }
                RunStatement(run);
            }
        }

        private void RunStatement(bool run)
        {
            string word = Peek();
            if (word == "IF")
            {
                pos++;
                string condition = ReadStatement(null);
                bool holds = run && Convert.ToInt64(Scalar("SELECT CASE WHEN " + condition + " THEN 1 ELSE 0 END")) == 1;
                RunStatement(run && holds);
                if (Peek() == "ELSE")
                {
                    pos++;
                    RunStatement(run && !holds);
                }
            }
            else if (word == "BEGIN")
            {
                pos++;
                RunBlock(run, true);
            }
            else if (word == "ELSE" || word == "END")
            {
                throw new InvalidOperationException("Incorrect syntax near '" + word + "'.");
            }
            else
            {
                string text = ReadStatement(word);
                if (run)
                {
                    RunSimple(text.Trim());
                }
            }
        }

        /// <summary>
        /// Reads tokens up to the start of the next statement: a statement keyword outside
        /// parentheses and CASE...END that does not continue this one (SELECT after UNION or as the
        /// source of an INSERT, SET of an UPDATE), or a semicolon. kind is null for an IF condition.
        /// </summary>
        private string ReadStatement(string kind)
        {
            var text = new StringBuilder();
            var nesting = new Stack<string>();
            string previous = null;
            bool setSeen = false, sourceSeen = false;
            int groups = 0;
            for (; pos < tokens.Count; pos++)
            {
                string token = tokens[pos], upper = token.ToUpperInvariant();
                if (nesting.Count == 0 && previous != null)
                {
                    if (token == ";")
                    {
                        pos++;
                        break;
                    }
                    if (Keywords.Contains(upper))
                    {
                        bool continues = false;
                        if (upper == "SELECT" && (previous == "UNION" || previous == "ALL" || previous == "EXCEPT" || previous == "INTERSECT"))
                        {
                            continues = true;
                        }
                        else if (upper == "SELECT" && kind == "INSERT" && !sourceSeen && groups <= 1)
                        {
                            continues = sourceSeen = true;
                        }
                        else if (upper == "SET" && kind == "UPDATE" && !setSeen)
                        {
                            continues = setSeen = true;
                        }
                        if (!continues)
                        {
                            break;
                        }
                    }
                    if (upper == "VALUES")
                    {
                        sourceSeen = true;
                    }
                }
                if (token == "(" || upper == "CASE")
                {
                    groups += nesting.Count == 0 ? 1 : 0;
                    nesting.Push(upper);
                }
                else if ((token == ")" || upper == "END") && nesting.Count > 0)
                {
                    nesting.Pop();
                }
                if (token.Trim().Length > 0)
                {
                    previous = upper;
                }
                text.Append(token);
            }
            return text.ToString();
        }

        private void RunSimple(string text)
        {
            string word = Regex.Match(text, @"^\w+").Value.ToUpperInvariant();
            Match m;
            if (word == "DECLARE")
            {
                foreach (string item in SplitTopLevel(text.Substring(7), ','))
                {
                    m = Regex.Match(item, @"^\s*(@\w+)\s+(?:AS\s+)?([^=]*?)\s*(?:=(.*))?$", Ci);
                    Match table = Regex.Match(m.Groups[2].Value, @"^TABLE\s*(\(.*\))$", Ci);
                    if (table.Success)
                    {
                        string name = "__tv_" + m.Groups[1].Value.Substring(1) + "_" + Guid.NewGuid().ToString("N");
                        NonQuery("CREATE TEMP TABLE " + name + " " + Restore(Translate(table.Groups[1].Value)));
                        tableVariables[m.Groups[1].Value] = name;
                    }
                    else
                    {
                        // The declared type is kept only to turn text into a DateTime for date
                        // types; other values are not converted to it, so a varchar(n) variable is
                        // not cut to n characters and an int variable keeps a fraction, where SQL
                        // Server's assignment converts to the declared type.
                        types[m.Groups[1].Value] = m.Groups[2].Value;
                        Assign(m.Groups[1].Value, m.Groups[3].Success ? Scalar("SELECT " + m.Groups[3].Value) : DBNull.Value);
                    }
                }
            }
            else if (word == "SET")
            {
                // Other SET options, such as SET NOCOUNT ON, are ignored: changed rows still count
                // into affected, where under NOCOUNT SQL Server sends no counts and
                // ExecuteNonQuery gives -1.
                if ((m = Regex.Match(text, @"^SET\s+ROWCOUNT\s+(.*)$", Ci)).Success)
                {
                    // The limit applies only to the rows read by queries and scalars; INSERT,
                    // UPDATE and DELETE ignore it, where SQL Server's SET ROWCOUNT limits them
                    // too.
                    rowLimit = Convert.ToInt32(Scalar("SELECT " + m.Groups[1].Value));
                }
                else if ((m = Regex.Match(text, @"^SET\s+(@\w+)\s*=(.*)$", Ci)).Success)
                {
                    // SET @v leaves @@ROWCOUNT unchanged, where SQL Server sets it to 1 after a
                    // simple assignment.
                    Assign(m.Groups[1].Value, Scalar("SELECT " + m.Groups[2].Value));
                }
            }
            else if (word == "SELECT" && Regex.IsMatch(text, @"^SELECT\s+@\w+\s*=(?!=)", Ci))
            {
                int from = TopLevelIndex(text, "FROM");
                string list = from < 0 ? text.Substring(6) : text.Substring(6, from - 6);
                var names = new List<string>();
                var expressions = new List<string>();
                foreach (string item in SplitTopLevel(list, ','))
                {
                    m = Regex.Match(item, @"^\s*(@\w+)\s*=(.*)$", Ci);
                    names.Add(m.Groups[1].Value);
                    expressions.Add(m.Groups[2].Value);
                }
                DataTable result = Query("SELECT " + string.Join(",", expressions) + " " + (from < 0 ? string.Empty : text.Substring(from)));
                values["@__rowcount"] = (long)result.Rows.Count;
                if (result.Rows.Count > 0)
                {
                    for (int i = 0; i < names.Count; i++)
                    {
                        Assign(names[i], result.Rows[result.Rows.Count - 1][i]);
                    }
                }
            }
            else if (word == "SELECT")
            {
                DataTable result = Query(text);
                results.Add(result);
                values["@__rowcount"] = (long)result.Rows.Count;
            }
            else
            {
                int count = NonQuery(text);
                values["@__rowcount"] = (long)count;
                affected = Math.Max(affected, 0) + count;
                if (word == "INSERT")
                {
                    lastInsertTable = Regex.Match(text, @"^INSERT\s+(?:INTO\s+)?(?:dbo\.)?\[?(\w+)", Ci).Groups[1].Value;
                }
            }
        }

        private void Assign(string name, object value)
        {
            string type;
            if (value is string && types.TryGetValue(name, out type) && Regex.IsMatch(type, @"^(small)?date", RegexOptions.IgnoreCase))
            {
                value = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            }
            values[name] = SqlStandInDatabase.ToSqlite(value);
        }

        private object Scalar(string text)
        {
            DataTable table = Query(text);
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        private DataTable Query(string text)
        {
            using (SqliteCommand command = Command(text))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                return SqlStandInDatabase.ReadTable(reader, rowLimit);
            }
        }

        private int NonQuery(string text)
        {
            using (SqliteCommand command = Command(text))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Translates a protected statement and binds every @name it uses from the batch's
        /// variables and the command's parameters.
        /// </summary>
        private SqliteCommand Command(string text)
        {
            string sql = Translate(text);
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = Restore(sql);
            foreach (string name in Regex.Matches(sql, @"@\w+").Cast<Match>().Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                object value;
                if (!values.TryGetValue(name, out value))
                {
                    command.Dispose();
                    throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
                }
                command.Parameters.Add(new SqliteParameter(name, value));
            }
            return command;
        }

        /// <summary>
        /// The rewrites from T-SQL to SQLite, on text whose literals are placeholders.
        /// </summary>
        private string Translate(string s)
        {
            foreach (var table in tableVariables)
            {
                s = Regex.Replace(s, Regex.Escape(table.Key) + @"\b", table.Value, RegexOptions.IgnoreCase);
            }
            string identity = SqlStandInDatabase.IdentityColumn(lastInsertTable);
            s = Regex.Replace(s, @"@@ROWCOUNT\b", "@__rowcount", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"@@IDENTITY\b|\bSCOPE_IDENTITY\s*\(\s*\)", identity == null ? "last_insert_rowid()"
                : "(SELECT [" + identity + "] FROM [" + lastInsertTable + "] WHERE _rowid_ = last_insert_rowid())", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bWITH\s*\(\s*NOLOCK\s*\)", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bdbo\s*\.\s*", string.Empty, RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\b(DATEADD|DATEDIFF)\s*\(\s*(\w+)\s*,", "$1('$2',", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bGETUTCDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now')", RegexOptions.IgnoreCase);
            s = CastsToText(s);
            Match m = Regex.Match(s, @"^\s*SELECT\s+(DISTINCT\s+)?TOP\s*(?:\(([^()]*)\)|(\d+))", Ci);
            if (m.Success)
            {
                s = "SELECT " + m.Groups[1].Value + s.Substring(m.Length) + " LIMIT " + (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            }
            s = Regex.Replace(s, @"^\s*INSERT\s+(?!INTO\b)", "INSERT INTO ", Ci);
            s = UnwrapSelects(s);
            if ((m = Regex.Match(s, @"^\s*DELETE\s+(?!FROM\b)([\w\[\]]+)\s+FROM\s+(.*)$", Ci)).Success)
            {
                string alias = m.Groups[1].Value;
                s = "DELETE FROM " + TableOfAlias(m.Groups[2].Value, alias) + " WHERE _rowid_ IN (SELECT " + alias + "._rowid_ FROM " + m.Groups[2].Value + ")";
            }
            else if ((m = Regex.Match(s, @"^\s*UPDATE\s+([\w\[\]]+)\s+SET\s+(.*)$", Ci)).Success && TopLevelIndex(m.Groups[2].Value, "FROM") >= 0)
            {
                string alias = m.Groups[1].Value, body = m.Groups[2].Value;
                int from = TopLevelIndex(body, "FROM");
                string rest = body.Substring(from + 4);
                string assignments = Regex.Replace(body.Substring(0, from), @"(?<![\w\]])" + Regex.Escape(alias) + @"\s*\.", string.Empty);
                s = "UPDATE " + TableOfAlias(rest, alias) + " SET " + assignments + " WHERE _rowid_ IN (SELECT " + alias + "._rowid_ FROM " + rest + ")";
            }
            // Only a bit column compared with =, <> or != to 'true' or 'false' gets 1 or 0;
            // elsewhere, as in VALUES or an UPDATE's SET, the string stays as it is, where SQL
            // Server converts it to a bit.
            s = Regex.Replace(s, @"([\w\[\]]+)(\s*(?:=|<>|!=)\s*)\u00A7(\d+)\u00A7", x =>
            {
                string literal = literals[int.Parse(x.Groups[3].Value)].ToLowerInvariant();
                bool bit = SqlStandInDatabase.IsBitColumn(x.Groups[1].Value.Trim('[', ']')) && (literal == "'true'" || literal == "'false'");
                return bit ? x.Groups[1].Value + x.Groups[2].Value + (literal == "'true'" ? "1" : "0") : x.Value;
            });
            // Only a + beside a string literal becomes ||; column + column or variable + variable
            // stays arithmetic in SQLite, where SQL Server concatenates two strings.
            s = Regex.Replace(s, @"(\u00A7\d+\u00A7)\s*\+", "$1 ||");
            return Regex.Replace(s, @"\+(\s*\u00A7\d+\u00A7)", "||$1");
        }

        /// <summary>
        /// CAST(x AS [n]varchar/[n]char(n)) becomes TSQL_TEXT(x), which writes numbers as SQL
        /// Server does (a real 1740.0 as "1740"). Innermost casts first.
        /// </summary>
        private static string CastsToText(string s)
        {
            foreach (Match m in Regex.Matches(s, @"\bCAST\s*\(", RegexOptions.IgnoreCase).Cast<Match>().Reverse())
            {
                int open = m.Index + m.Length - 1, close = MatchingParenthesis(s, open);
                string inner = s.Substring(open + 1, close - open - 1);
                int at = TopLevelIndex(inner, "AS", true);
                if (at >= 0 && Regex.IsMatch(inner.Substring(at + 2), @"^\s*n?(var)?char\b", RegexOptions.IgnoreCase))
                {
                    // The target length is dropped, so CAST(x AS varchar(3)) is not cut to three
                    // characters as SQL Server cuts it.
                    s = s.Substring(0, m.Index) + "TSQL_TEXT(" + inner.Substring(0, at) + ")" + s.Substring(close + 1);
                }
            }
            return s;
        }

        private static int MatchingParenthesis(string s, int open)
        {
            int level = 0, close = open;
            for (; close < s.Length; close++)
            {
                level += s[close] == '(' ? 1 : s[close] == ')' ? -1 : 0;
                if (level == 0)
                {
                    break;
                }
            }
            return close;
        }

        /// <summary>
        /// SQLite takes no parentheses around a SELECT that is a UNION member or an INSERT's
        /// source: removes them.
        /// </summary>
        private static string UnwrapSelects(string s)
        {
            char[] chars = s.ToCharArray();
            bool insert = Regex.IsMatch(s, @"^\s*INSERT\b", RegexOptions.IgnoreCase);
            foreach (Match m in Regex.Matches(s, @"\(\s*SELECT\b", RegexOptions.IgnoreCase))
            {
                string before = s.Substring(0, m.Index).TrimEnd();
                int depth = before.Count(c => c == '(') - before.Count(c => c == ')');
                if (Regex.IsMatch(before, @"\b(UNION|ALL|EXCEPT|INTERSECT)$", RegexOptions.IgnoreCase) || (insert && depth == 0 && before.EndsWith(")")))
                {
                    chars[m.Index] = ' ';
                    chars[MatchingParenthesis(s, m.Index)] = ' ';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// The table that alias names in a FROM clause ("T alias", "T AS alias"); the alias itself
        /// when it is the table's own name.
        /// </summary>
        private static string TableOfAlias(string from, string alias)
        {
            Match m = Regex.Match(from, @"(?:^\s*|\bJOIN\s+)([\w\[\]]+)\s+(?:AS\s+)?" + Regex.Escape(alias) + @"(?![\w\]])", Ci);
            return m.Success ? m.Groups[1].Value : alias;
        }

        /// <summary>
        /// Position of the first (or last) word outside parentheses; -1 when there is none.
        /// </summary>
        private static int TopLevelIndex(string text, string word, bool last = false)
        {
            int depth = 0, found = -1;
            foreach (Match m in Token.Matches(text))
            {
                depth += m.Value == "(" ? 1 : m.Value == ")" ? -1 : 0;
                if (depth == 0 && string.Equals(m.Value, word, StringComparison.OrdinalIgnoreCase))
                {
                    found = m.Index;
                    if (!last)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        private static List<string> SplitTopLevel(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                depth += text[i] == '(' ? 1 : text[i] == ')' ? -1 : 0;
                if (depth == 0 && text[i] == separator)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }
    }
}
