// Stand-in for Microsoft SQL Server (see TdsServer.cs): one SQLite connection per TDS connection.
// It runs T-SQL batches by splitting them into statements and rewriting only the T-SQL forms that
// the library and sql/schema.sql send (see the README's section "SQL Server stand-in"); everything
// else goes to SQLite as it is. Views, inline table-valued functions and procedures are kept in
// the table __OBJEKT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public enum ColumnType
    {
        SmallInt,
        Int,
        BigInt,
        Bit,
        Float,
        DateTime,
        NVarChar,
        NVarCharMax
    }

    /// <summary>
    /// What one statement gave: a result set (Columns, Types, Rows) or a row count.
    /// </summary>
    public class TSqlResult
    {
        public List<string> Columns;
        public List<ColumnType> Types;
        public List<object[]> Rows;
        public long Count;
    }

    public class TSqlSession : IDisposable
    {
        private static readonly HashSet<string> StatementWords = new HashSet<string>
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "IF", "BEGIN", "END", "ELSE",
            "EXEC", "EXECUTE", "CREATE", "DROP", "PRINT"
        };
        private static readonly HashSet<string> Schemas = new HashSet<string> { "ALWAR" };

        private readonly SqliteConnection connection;

        public TSqlSession(string databasePath, bool create)
        {
            connection = new SqliteConnection("Data Source=" + databasePath + ";Pooling=False;Default Timeout=30");
            connection.Open();
            Output = new List<TSqlResult>();
            if (create)
            {
                Sqlite("PRAGMA journal_mode=WAL");
                Sqlite("CREATE TABLE __OBJEKT (NAME TEXT COLLATE NOCASE PRIMARY KEY, ID TEXT, XTYPE TEXT, TEXT TEXT, PARAMS TEXT, BODY TEXT)");
                // Object IDs are text here, such as 'U:' followed by the lowercased name, unlike
                // SQL Server's integer IDs; OBJECT_ID returns this text and OBJECTPROPERTY reads
                // its prefix.
                Sqlite("CREATE VIEW SYSOBJECTS AS SELECT name AS NAME, 'U:' || lower(name) AS ID, 'U' AS XTYPE FROM sqlite_master " +
                    "WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name <> '__OBJEKT' UNION ALL SELECT NAME, ID, XTYPE FROM __OBJEKT");
            }
        }

        /// <summary>
        /// The result sets and counts of the current request, in order.
        /// </summary>
        public List<TSqlResult> Output { get; private set; }

        public static string VariableName(string name)
        {
            return "@" + name.TrimStart('@').ToUpperInvariant();
        }

        public void RunScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    RunBatch(batch, new Dictionary<string, object>());
                }
            }
            Output.Clear();
        }

        public void RunBatch(string sql, Dictionary<string, object> variables)
        {
            Batch b = new Batch { Source = sql, Tokens = Tokenize(sql), Variables = variables };
            int i = 0;
            while (i < b.Tokens.Count)
            {
                i = Statement(b, i, i == 0, true);
            }
        }

        public void Begin()
        {
            Sqlite("BEGIN");
        }

        public void Commit()
        {
            Sqlite("COMMIT");
        }

        public void Rollback()
        {
            try
            {
                Sqlite("ROLLBACK");
            }
            catch (SqliteException)
            {
            }
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        #region Statements

        private class Batch
        {
            public string Source;
            public List<Token> Tokens;
            public Dictionary<string, object> Variables;
        }

        /// <summary>
        /// Runs (or, with run false, only passes over) the statement at i and gives the index after it.
        /// </summary>
        private int Statement(Batch b, int i, bool first, bool run)
        {
            List<Token> t = b.Tokens;
            Token k = t[i];
            if (k.Is(";"))
            {
                return i + 1;
            }
            string word = k.Kind == TokenKind.Word ? k.Upper : string.Empty;
            string next = i + 1 < t.Count ? t[i + 1].Upper : string.Empty;
            int end;
            switch (word)
            {
                case "BEGIN":
                    i++;
                    while (i < t.Count && !t[i].IsWord("END"))
                    {
                        i = Statement(b, i, false, run);
                    }
                    return i + 1;
                case "IF":
                    {
                        end = StatementEnd(t, i);
                        bool condition = run && Convert.ToInt64(Scalar(b, "SELECT CASE WHEN " + Rewrite(t, i + 1, end) + " THEN 1 ELSE 0 END")) == 1;
                        i = Statement(b, end, false, run && condition);
                        if (i < t.Count && t[i].IsWord("ELSE"))
                        {
                            i = Statement(b, i + 1, false, run && !condition);
                        }
                        return i;
                    }
                case "CREATE":
                    // The rest of the batch becomes the object's text, even when CREATE is not the
                    // batch's first statement; SQL Server rejects a CREATE VIEW, FUNCTION or
                    // PROCEDURE that does not start its batch.
                    if (next == "VIEW" || next == "FUNCTION" || next == "PROCEDURE" || next == "PROC")
                    {
                        if (run)
                        {
                            Create(b, i);
                        }
                        return t.Count;
                    }
                    break;
                case "DROP":
                    if (next == "VIEW" || next == "FUNCTION" || next == "PROCEDURE" || next == "PROC")
                    {
                        end = StatementEnd(t, i);
                        int j = i + 2;
                        string name = ReadName(t, ref j);
                        if (run)
                        {
                            // DROP FUNCTION finds only inline table-valued functions (xtype IF),
                            // since no other kind of function is stored; SQL Server drops any kind
                            // of function.
                            Drop(next == "VIEW" ? "V" : next == "FUNCTION" ? "IF" : "P", name);
                        }
                        return end;
                    }
                    break;
                case "DECLARE":
                    end = StatementEnd(t, i);
                    // Each declared variable starts as NULL, and an initializer such as DECLARE @a
                    // INT = 5 is passed over, unlike SQL Server, which assigns 5.
                    for (int j = i + 1; run && j < end; j++)
                    {
                        if (t[j].Kind == TokenKind.Variable && (j == i + 1 || t[j - 1].Is(",")))
                        {
                            b.Variables[VariableName(t[j].Text)] = DBNull.Value;
                        }
                    }
                    return end;
                case "SET":
                    end = StatementEnd(t, i);
                    // A SET whose next token is not a variable, such as SET NOCOUNT ON, is passed
                    // over without effect, so row counts are still reported; SQL Server applies
                    // the option.
                    if (run && t[i + 1].Kind == TokenKind.Variable)
                    {
                        b.Variables[VariableName(t[i + 1].Text)] = Scalar(b, "SELECT " + Rewrite(t, i + 3, end));
                    }
                    return end;
                case "EXEC":
                case "EXECUTE":
                    if (t[i + 1].Is("("))
                    {
                        int close = Match(t, i + 1);
                        if (run)
                        {
                            RunBatch(Convert.ToString(Scalar(b, "SELECT " + Rewrite(t, i + 2, close)), CultureInfo.InvariantCulture), new Dictionary<string, object>());
                        }
                        return close + 1;
                    }
                    end = StatementEnd(t, i);
                    if (run)
                    {
                        Call(b, i + 1, end);
                    }
                    return end;
                case "SELECT":
                    if (t[i + 1].Kind == TokenKind.Variable && i + 2 < t.Count && t[i + 2].Is("="))
                    {
                        end = StatementEnd(t, i);
                        if (run)
                        {
                            b.Variables[VariableName(t[i + 1].Text)] = Scalar(b, "SELECT " + Rewrite(t, i + 3, end));
                        }
                        return end;
                    }
                    break;
            }
            end = StatementEnd(t, i);
            if (run)
            {
                if (first && k.Kind == TokenKind.Word && !StatementWords.Contains(word))
                {
                    Call(b, i, end);
                }
                else
                {
                    Execute(b, word, Rewrite(t, i, end));
                }
            }
            return end;
        }

        /// <summary>
        /// A statement ends at the next statement word outside parentheses, but for the SELECT of
        /// INSERT … SELECT and of a UNION, the SET of UPDATE and the END of CASE.
        /// </summary>
        private static int StatementEnd(List<Token> t, int i)
        {
            string head = t[i].Upper;
            int depth = 0;
            int cases = 0;
            for (int j = i + 1; j < t.Count; j++)
            {
                Token x = t[j];
                if (x.Is("("))
                {
                    depth++;
                }
                else if (x.Is(")"))
                {
                    depth--;
                }
                else if (depth == 0 && x.Is(";"))
                {
                    return j;
                }
                else if (depth == 0 && x.Kind == TokenKind.Word)
                {
                    string u = x.Upper;
                    string previous = t[j - 1].Upper;
                    if (u == "CASE")
                    {
                        cases++;
                    }
                    else if (u == "END" && cases > 0)
                    {
                        cases--;
                    }
                    else if (StatementWords.Contains(u) &&
                        !(u == "SELECT" && (head == "INSERT" || previous == "UNION" || previous == "ALL" || previous == "EXCEPT" || previous == "INTERSECT")) &&
                        !(u == "SET" && head == "UPDATE"))
                    {
                        return j;
                    }
                }
            }
            return t.Count;
        }

        private void Execute(Batch b, string word, string sql)
        {
            using (SqliteCommand cmd = Command(b.Variables, sql))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                if (r.FieldCount > 0)
                {
                    Output.Add(Read(r));
                }
                else if (word == "INSERT" || word == "UPDATE" || word == "DELETE")
                {
                    Output.Add(new TSqlResult { Count = r.RecordsAffected });
                }
            }
        }

        private void Create(Batch b, int i)
        {
            List<Token> t = b.Tokens;
            string kind = t[i + 1].Upper;
            int j = i + 2;
            string name = ReadName(t, ref j);
            string text = b.Source.Substring(t[i].Start);
            if (Convert.ToInt64(SqliteScalar("SELECT COUNT(*) FROM SYSOBJECTS WHERE NAME = @p0 COLLATE NOCASE", name)) > 0)
            {
                throw new InvalidOperationException(string.Format("There is already an object named '{0}' in the database.", name));
            }
            string xtype;
            string parameters = null;
            string body;
            if (kind == "VIEW")
            {
                xtype = "V";
                body = Rewrite(t, j, t.Count);
                Sqlite("CREATE VIEW [" + name + "] " + body);
            }
            else if (kind == "FUNCTION")
            {
                xtype = "IF";
                int close = Match(t, j);
                parameters = string.Join(",", t.Skip(j).Take(close - j).Where(x => x.Kind == TokenKind.Variable).Select(x => VariableName(x.Text)));
                int open = t.FindIndex(close, x => x.IsWord("RETURN")) + 1;
                body = b.Source.Substring(t[open + 1].Start, t[Match(t, open)].Start - t[open + 1].Start);
            }
            else
            {
                xtype = "P";
                int asWord = t.FindIndex(j, x => x.IsWord("AS"));
                parameters = string.Join(",", t.Skip(j).Take(asWord - j).Where(x => x.Kind == TokenKind.Variable).Select(x => VariableName(x.Text)));
                body = asWord + 1 < t.Count ? b.Source.Substring(t[asWord + 1].Start) : string.Empty;
            }
            Sqlite("INSERT INTO __OBJEKT (NAME, ID, XTYPE, TEXT, PARAMS, BODY) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                name, xtype + ":" + name.ToLowerInvariant(), xtype, text, parameters, body);
        }

        private void Drop(string xtype, string name)
        {
            if (!xtype.Equals(SqliteScalar("SELECT XTYPE FROM __OBJEKT WHERE NAME = @p0", name)))
            {
                throw new InvalidOperationException(string.Format("Cannot drop '{0}', because it does not exist or you do not have permission.", name));
            }
            if (xtype == "V")
            {
                Sqlite("DROP VIEW [" + name + "]");
            }
            Sqlite("DELETE FROM __OBJEKT WHERE NAME = @p0", name);
        }

        private void Call(Batch b, int i, int end)
        {
            List<Token> t = b.Tokens;
            int j = i;
            string name = ReadName(t, ref j);
            List<object> values = new List<object>();
            foreach (int[] range in Arguments(t, j, end))
            {
                values.Add(Scalar(b, "SELECT " + Rewrite(t, range[0], range[1])));
            }
            CallProcedure(name, values, b.Variables);
        }

        /// <summary>
        /// sp_columns, sp_helptext and sp_rename, else a procedure made with CREATE PROCEDURE, its
        /// parameters bound by position.
        /// </summary>
        public void CallProcedure(string name, List<object> values, Dictionary<string, object> variables)
        {
            string first = values.Count > 0 ? Convert.ToString(values[0], CultureInfo.InvariantCulture) : string.Empty;
            switch (name.ToLowerInvariant())
            {
                case "sp_columns":
                    // Only the COLUMN_NAME column is given, in column order; SQL Server's
                    // sp_columns returns many more columns, such as TABLE_NAME and DATA_TYPE.
                    Execute(new Batch { Variables = new Dictionary<string, object> { { "@P0", first } } }, "SELECT",
                        "SELECT name AS COLUMN_NAME FROM pragma_table_info(@P0) ORDER BY cid");
                    return;
                case "sp_helptext":
                    {
                        object text = SqliteScalar("SELECT TEXT FROM __OBJEKT WHERE NAME = @p0", first);
                        if (text == null)
                        {
                            throw new InvalidOperationException(string.Format("The object '{0}' does not exist in database 'Security' or is invalid for this operation.", first));
                        }
                        TSqlResult result = new TSqlResult { Columns = new List<string> { "Text" }, Types = new List<ColumnType> { ColumnType.NVarChar }, Rows = new List<object[]>() };
                        foreach (string line in ((string)text).Split('\n'))
                        {
                            result.Rows.Add(new object[] { line.TrimEnd('\r') });
                        }
                        Output.Add(result);
                        return;
                    }
                case "sp_rename":
                    {
                        // Only views and tables are renamed and a third argument is ignored, so
                        // sp_rename 'T.col', 'x', 'COLUMN' fails with "No item by the name", where
                        // SQL Server renames the column.
                        string newName = Convert.ToString(values[1], CultureInfo.InvariantCulture);
                        object body = SqliteScalar("SELECT BODY FROM __OBJEKT WHERE NAME = @p0 AND XTYPE = 'V'", first);
                        if (body != null)
                        {
                            Sqlite("DROP VIEW [" + first + "]");
                            Sqlite("CREATE VIEW [" + newName + "] " + body);
                            Sqlite("UPDATE __OBJEKT SET NAME = @p0, ID = 'V:' || lower(@p0) WHERE NAME = @p1", newName, first);
                        }
                        else if (Convert.ToInt64(SqliteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", first)) > 0)
                        {
                            Sqlite("ALTER TABLE [" + first + "] RENAME TO [" + newName + "]");
                        }
                        else
                        {
                            throw new InvalidOperationException(string.Format("No item by the name of '{0}' could be found in the current database.", first));
                        }
                        return;
                    }
            }
            using (SqliteCommand cmd = Command(new Dictionary<string, object> { { "@P0", name } }, "SELECT PARAMS, BODY FROM __OBJEKT WHERE NAME = @P0 AND XTYPE = 'P'"))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                if (!r.Read())
                {
                    throw new InvalidOperationException(string.Format("Could not find stored procedure '{0}'.", name));
                }
                string[] parameters = r.IsDBNull(0) ? new string[0] : r.GetString(0).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string body = r.GetString(1);
                Dictionary<string, object> scope = new Dictionary<string, object>();
                for (int p = 0; p < parameters.Length; p++)
                {
                    // A parameter with no matching argument gets NULL and extra arguments are
                    // dropped; SQL Server instead reports a missing parameter or too many
                    // arguments.
                    scope[parameters[p]] = p < values.Count ? values[p] : DBNull.Value;
                }
                r.Close();
                RunBatch(body, scope);
            }
        }

        #endregion

        #region Rewriting

        /// <summary>
        /// Gives SQLite's text for tokens from..to: schema prefixes dropped, N'' as plain literals,
        /// DELETE without FROM, LIKE '[_]' classes, string +, QUOTENAME, OBJECT_ID, OBJECTPROPERTY
        /// and inline table-valued functions in FROM as derived tables.
        /// </summary>
        private string Rewrite(List<Token> t, int from, int to)
        {
            StringBuilder sb = new StringBuilder();
            string pending = null;
            TokenKind lastKind = TokenKind.Symbol;
            string lastText = string.Empty;
            for (int j = from; j < to; j++)
            {
                Token x = t[j];
                string space = pending ?? x.Space;
                pending = null;
                string text = x.Text;
                bool call = j + 1 < to && t[j + 1].Is("(");
                if (x.Kind == TokenKind.Word && Schemas.Contains(x.Upper) && j + 1 < to && t[j + 1].Is("."))
                {
                    pending = space;
                    j++;
                    continue;
                }
                if (x.Kind == TokenKind.String)
                {
                    text = Quote(x.Value);
                }
                else if (x.Kind == TokenKind.Variable)
                {
                    text = VariableName(x.Text);
                }
                else if (x.IsWord("DELETE") && j + 1 < to && !t[j + 1].IsWord("FROM"))
                {
                    text = "DELETE FROM";
                }
                else if (x.IsWord("LIKE") && j + 1 < to && t[j + 1].Kind == TokenKind.String && t[j + 1].Value.Contains("["))
                {
                    // Only one-character classes are turned into SQLite's form: '[_]' becomes an
                    // escaped underscore and '[a]' becomes 'a'. A class such as '[a-c]' stays as
                    // literal text, unlike SQL Server, which matches any of a, b or c.
                    string pattern = Regex.Replace(t[j + 1].Value, @"\[(.)\]", m => m.Groups[1].Value == "_" || m.Groups[1].Value == "%" ? "\\" + m.Groups[1].Value : m.Groups[1].Value);
                    text = "LIKE " + Quote(pattern) + " ESCAPE '\\'";
                    j++;
                }
                else if (x.Is("+") && (lastKind == TokenKind.String || (j + 1 < to && t[j + 1].Kind == TokenKind.String)))
                {
                    text = "||";
                }
                else if (call && (x.IsWord("QUOTENAME") || x.IsWord("OBJECT_ID") || x.IsWord("OBJECTPROPERTY")))
                {
                    int close = Match(t, j + 1);
                    List<int[]> args = Arguments(t, j + 2, close);
                    string first = Rewrite(t, args[0][0], args[0][1]);
                    if (x.IsWord("QUOTENAME"))
                    {
                        // A ] in the name is not doubled, unlike SQL Server's QUOTENAME, which
                        // turns a]b into [a]]b].
                        text = "('[' || " + first + " || ']')";
                    }
                    else if (x.IsWord("OBJECT_ID"))
                    {
                        // A literal name may carry the schema and brackets: '[ALWAR].[fniGetAcl]'.
                        if (args[0][1] - args[0][0] == 1 && t[args[0][0]].Kind == TokenKind.String)
                        {
                            int n = 0;
                            first = Quote(ReadName(Tokenize(t[args[0][0]].Value), ref n));
                        }
                        text = "(SELECT ID FROM SYSOBJECTS WHERE NAME = " + first + " COLLATE NOCASE)";
                    }
                    else
                    {
                        // The property name in the second argument is ignored: the result is 1 for
                        // any view and 0 otherwise, whereas SQL Server evaluates the property that
                        // is named.
                        text = "(CASE WHEN substr(" + first + ", 1, 2) = 'V:' THEN 1 ELSE 0 END)";
                    }
                    j = close;
                }
                else if (call && x.Kind == TokenKind.Word && (lastText == "FROM" || lastText == "JOIN" || lastText == ","))
                {
                    using (SqliteCommand cmd = Command(new Dictionary<string, object> { { "@P0", x.Value } }, "SELECT PARAMS, BODY FROM __OBJEKT WHERE NAME = @P0 AND XTYPE = 'IF'"))
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            List<string> parameters = r.GetString(0).Split(',').ToList();
                            List<Token> body = Tokenize(r.GetString(1));
                            int close = Match(t, j + 1);
                            List<int[]> args = Arguments(t, j + 2, close);
                            List<Token> expanded = new List<Token>();
                            foreach (Token y in body)
                            {
                                int p = y.Kind == TokenKind.Variable ? parameters.IndexOf(VariableName(y.Text)) : -1;
                                if (p < 0)
                                {
                                    expanded.Add(y);
                                    continue;
                                }
                                expanded.Add(new Token { Kind = TokenKind.Symbol, Text = "(", Value = "(", Space = y.Space });
                                expanded.AddRange(t.Skip(args[p][0]).Take(args[p][1] - args[p][0]));
                                expanded.Add(new Token { Kind = TokenKind.Symbol, Text = ")", Value = ")", Space = string.Empty });
                            }
                            text = "(" + Rewrite(expanded, 0, expanded.Count) + ")";
                            j = close;
                        }
                    }
                }
                sb.Append(space).Append(text);
                lastKind = x.Kind;
                lastText = x.Kind == TokenKind.Word ? x.Upper : x.Text;
            }
            return sb.ToString();
        }

        private static string Quote(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        private static int Match(List<Token> t, int open)
        {
            int depth = 0;
            for (int j = open; j < t.Count; j++)
            {
                if (t[j].Is("("))
                {
                    depth++;
                }
                else if (t[j].Is(")") && --depth == 0)
                {
                    return j;
                }
            }
            throw new InvalidOperationException("Incorrect syntax: missing ')'.");
        }

        /// <summary>
        /// The comma-separated parts of tokens from..to, outside parentheses.
        /// </summary>
        private static List<int[]> Arguments(List<Token> t, int from, int to)
        {
            List<int[]> parts = new List<int[]>();
            int start = from;
            int depth = 0;
            for (int j = from; j < to; j++)
            {
                if (t[j].Is("("))
                {
                    depth++;
                }
                else if (t[j].Is(")"))
                {
                    depth--;
                }
                else if (depth == 0 && t[j].Is(","))
                {
                    parts.Add(new[] { start, j });
                    start = j + 1;
                }
            }
            if (to > start)
            {
                parts.Add(new[] { start, to });
            }
            return parts;
        }

        /// <summary>
        /// Reads a name at j, such as [ALWAR].[fniGetAcl] or alwar.BA_FTG, without schema or brackets.
        /// </summary>
        private static string ReadName(List<Token> t, ref int j)
        {
            string name = t[j].Value;
            while (j + 2 < t.Count && t[j + 1].Is("."))
            {
                j += 2;
                name = t[j].Value;
            }
            j++;
            return name;
        }

        #endregion

        #region SQLite

        private SqliteCommand Command(Dictionary<string, object> variables, string sql)
        {
            SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            foreach (KeyValuePair<string, object> v in variables)
            {
                object value = v.Value;
                if (value == null)
                {
                    value = DBNull.Value;
                }
                else if (value is bool)
                {
                    value = (bool)value ? 1L : 0L;
                }
                else if (value is char)
                {
                    value = value.ToString();
                }
                cmd.Parameters.AddWithValue(v.Key, value);
            }
            return cmd;
        }

        private object Scalar(Batch b, string sql)
        {
            using (SqliteCommand cmd = Command(b.Variables, sql))
            {
                return cmd.ExecuteScalar() ?? DBNull.Value;
            }
        }

        private void Sqlite(string sql, params object[] values)
        {
            using (SqliteCommand cmd = Command(Numbered(values), sql))
            {
                cmd.ExecuteNonQuery();
            }
        }

        private object SqliteScalar(string sql, params object[] values)
        {
            using (SqliteCommand cmd = Command(Numbered(values), sql))
            {
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private static Dictionary<string, object> Numbered(object[] values)
        {
            Dictionary<string, object> named = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                named["@p" + i] = values[i] ?? DBNull.Value;
            }
            return named;
        }

        /// <summary>
        /// Reads a result set; a column's type comes from its declared type, else from its values.
        /// </summary>
        private static TSqlResult Read(SqliteDataReader r)
        {
            TSqlResult result = new TSqlResult { Columns = new List<string>(), Types = new List<ColumnType>(), Rows = new List<object[]>() };
            string[] declared = new string[r.FieldCount];
            for (int i = 0; i < r.FieldCount; i++)
            {
                result.Columns.Add(r.GetName(i));
                try
                {
                    declared[i] = r.GetDataTypeName(i).ToUpperInvariant();
                }
                catch (InvalidOperationException)
                {
                    declared[i] = string.Empty;
                }
            }
            while (r.Read())
            {
                object[] row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = r.IsDBNull(i) ? DBNull.Value : r.GetValue(i);
                }
                result.Rows.Add(row);
            }
            for (int i = 0; i < declared.Length; i++)
            {
                List<object> values = result.Rows.Select(row => row[i]).Where(v => !(v is DBNull)).ToList();
                ColumnType type;
                switch (declared[i])
                {
                    case "SMALLINT":
                    case "TINYINT":
                        type = ColumnType.SmallInt;
                        break;
                    case "INT":
                        type = ColumnType.Int;
                        break;
                    case "BIGINT":
                        type = ColumnType.BigInt;
                        break;
                    case "BIT":
                        type = ColumnType.Bit;
                        break;
                    case "FLOAT":
                    case "DECIMAL":
                    case "NUMERIC":
                        // DECIMAL and NUMERIC columns are reported as float, so SQL Server's exact
                        // decimal type is not kept.
                        type = ColumnType.Float;
                        break;
                    case "DATETIME":
                    case "DATE":
                    case "SMALLDATETIME":
                        type = ColumnType.DateTime;
                        break;
                    case "CHAR":
                    case "NCHAR":
                    case "VARCHAR":
                    case "NVARCHAR":
                    case "NTEXT":
                        type = ColumnType.NVarChar;
                        break;
                    default:
                        if (values.Any(v => v is string) || values.Count == 0)
                        {
                            type = ColumnType.NVarChar;
                        }
                        else if (values.Any(v => v is double))
                        {
                            type = ColumnType.Float;
                        }
                        else
                        {
                            type = values.Any(v => Convert.ToInt64(v) > int.MaxValue || Convert.ToInt64(v) < int.MinValue) ? ColumnType.BigInt : ColumnType.Int;
                        }
                        break;
                }
                if (type == ColumnType.NVarChar && values.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000))
                {
                    type = ColumnType.NVarCharMax;
                }
                result.Types.Add(type);
            }
            return result;
        }

        #endregion

        #region Tokens

        private enum TokenKind
        {
            Word,
            Variable,
            String,
            Number,
            Symbol
        }

        /// <summary>
        /// A token with the white space (and comments) before it, its text as written, and its value:
        /// a name without brackets or a string literal's content.
        /// </summary>
        private class Token
        {
            public TokenKind Kind;
            public string Space;
            public string Text;
            public string Value;
            public int Start;

            public string Upper { get { return Kind == TokenKind.Word ? Value.ToUpperInvariant() : Text; } }
            public bool Is(string symbol) { return Kind == TokenKind.Symbol && Text == symbol; }
            public bool IsWord(string word) { return Kind == TokenKind.Word && Upper == word; }
        }

        private static List<Token> Tokenize(string s)
        {
            List<Token> list = new List<Token>();
            int i = 0;
            while (true)
            {
                int spaceStart = i;
                while (i < s.Length)
                {
                    if (char.IsWhiteSpace(s[i]))
                    {
                        i++;
                    }
                    else if (s[i] == '-' && i + 1 < s.Length && s[i + 1] == '-')
                    {
                        while (i < s.Length && s[i] != '\n')
                        {
                            i++;
                        }
                    }
                    else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*')
                    {
                        int close = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                        i = close < 0 ? s.Length : close + 2;
                    }
                    else
                    {
                        break;
                    }
                }
                if (i >= s.Length)
                {
                    return list;
                }
                Token token = new Token { Space = s.Substring(spaceStart, i - spaceStart), Start = i };
                char c = s[i];
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
                {
                    i = c == '\'' ? i + 1 : i + 2;
                    StringBuilder value = new StringBuilder();
                    while (i < s.Length)
                    {
                        if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'')
                        {
                            value.Append('\'');
                            i += 2;
                        }
                        else if (s[i] == '\'')
                        {
                            i++;
                            break;
                        }
                        else
                        {
                            value.Append(s[i++]);
                        }
                    }
                    token.Kind = TokenKind.String;
                    token.Value = value.ToString();
                }
                else if (c == '[' || c == '"')
                {
                    // A doubled ]] inside brackets is not read as one ], so [a]]b] ends after a,
                    // unlike SQL Server, which reads the name a]b.
                    int close = s.IndexOf(c == '[' ? ']' : '"', i + 1);
                    close = close < 0 ? s.Length - 1 : close;
                    token.Kind = TokenKind.Word;
                    token.Value = s.Substring(i + 1, close - i - 1);
                    i = close + 1;
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@'))
                    {
                        i++;
                    }
                    token.Kind = c == '@' ? TokenKind.Variable : TokenKind.Word;
                    token.Value = s.Substring(token.Start, i - token.Start);
                }
                else if (char.IsDigit(c))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                    {
                        i++;
                    }
                    token.Kind = TokenKind.Number;
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : string.Empty;
                    i += two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" ? 2 : 1;
                    token.Kind = TokenKind.Symbol;
                }
                token.Text = s.Substring(token.Start, i - token.Start);
                if (token.Value == null)
                {
                    token.Value = token.Text;
                }
                list.Add(token);
            }
        }

        #endregion
    }
}
