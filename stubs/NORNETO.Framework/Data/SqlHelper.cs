// Stand-in for the ERP maker's SqlHelper (NORNETO.Framework.Data) and for SQL Server behind it.
// Every command runs on the SQLite file that the connection string names ("Data Source=erp.db").
// ScriptDom parses the T-SQL batch; DECLARE, SET, SELECT @v=..., IF, ELSE, BEGIN..END, WHILE and
// RETURN run here, every other statement goes to SQLite with the variables bound as parameters.
// CREATE PROCEDURE stores the procedure in the table __proc, and CommandType.StoredProcedure runs it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace NORNETO.Framework.Data
{
    public static class SqlHelper
    {
        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            DataSet ds = Run(connectionString, commandType, commandText, commandParameters).Results;
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return null;
            return ds.Tables[0].Rows[0][0];
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Run(connectionString, commandType, commandText, commandParameters).Affected;
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Run(connectionString, commandType, commandText, commandParameters).Results;
        }

        private static TSqlRunner Run(string connectionString, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlFunctions.Register();
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                TSqlRunner runner = new TSqlRunner(conn);
                if (commandType == CommandType.StoredProcedure)
                    runner.CallProcedure(commandText, commandParameters ?? new SqlParameter[0]);
                else
                    runner.RunBatches(commandText, commandParameters ?? new SqlParameter[0]);
                return runner;
            }
        }
    }

    internal sealed class TSqlRunner
    {
        private sealed class Scope
        {
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
            public readonly Dictionary<string, string> Types = new Dictionary<string, string>();
        }

        private readonly SqliteConnection conn;
        public readonly DataSet Results = new DataSet();
        public int Affected;

        public TSqlRunner(SqliteConnection conn)
        {
            this.conn = conn;
        }

        private static TSqlScript Parse(string text)
        {
            IList<ParseError> errors;
            TSqlScript script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(text), out errors);
            if (errors.Count > 0)
                throw new InvalidOperationException("Incorrect syntax near line " + errors[0].Line + ": " + errors[0].Message);
            return script;
        }

        private static string Key(string name)
        {
            return (name.StartsWith("@") ? name : "@" + name).ToLowerInvariant();
        }

        public void RunBatches(string text, SqlParameter[] parameters)
        {
            foreach (TSqlBatch batch in Parse(text).Batches)
            {
                Scope scope = new Scope();
                foreach (SqlParameter p in parameters)
                    scope.Values[Key(p.ParameterName)] = p.Value ?? DBNull.Value;
                Exec(batch.Statements, scope);
            }
        }

        public void CallProcedure(string name, SqlParameter[] parameters)
        {
            object body;
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "select body from __proc where name=@name";
                cmd.Parameters.Add(new SqliteParameter("@name", name));
                try { body = cmd.ExecuteScalar(); }
                catch (SqliteException) { body = null; }
            }
            if (body == null)
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            CreateProcedureStatement proc = Parse(body.ToString()).Batches.SelectMany(b => b.Statements).OfType<CreateProcedureStatement>().First();

            Scope scope = new Scope();
            List<string> declared = proc.Parameters.Select(pp => Key(pp.VariableName.Value)).ToList();
            foreach (SqlParameter p in parameters)
                if (!declared.Contains(Key(p.ParameterName)))
                    throw new InvalidOperationException(p.ParameterName + " is not a parameter for procedure " + name + ".");
            foreach (ProcedureParameter pp in proc.Parameters)
            {
                string key = Key(pp.VariableName.Value);
                SqlParameter given = parameters.FirstOrDefault(p => Key(p.ParameterName) == key);
                object value;
                if (given != null && given.Value != null) value = given.Value;
                else if (pp.Value != null) value = Eval(pp.Value, scope);
                else throw new InvalidOperationException("Procedure or function '" + name + "' expects parameter '" + pp.VariableName.Value + "', which was not supplied.");
                Declare(scope, key, pp.DataType, value);
            }
            Exec(proc.StatementList.Statements, scope);
        }

        private void Declare(Scope scope, string key, DataTypeReference type, object value)
        {
            scope.Types[key] = type == null ? "" : type.ScriptTokenStream[type.FirstTokenIndex].Text.ToLowerInvariant();
            Assign(scope, key, value);
        }

        private static void Assign(Scope scope, string key, object value)
        {
            string type;
            if (!scope.Types.TryGetValue(key, out type) && !scope.Values.ContainsKey(key))
                throw new InvalidOperationException("Must declare the scalar variable \"" + key + "\".");
            if (value == null || value is DBNull || type == null)
            {
                scope.Values[key] = value ?? DBNull.Value;
                return;
            }
            switch (type)
            {
                case "int":
                case "bigint":
                case "smallint":
                case "tinyint":
                case "bit":
                    scope.Values[key] = value is bool ? ((bool)value ? 1L : 0L) : Convert.ToInt64(value);
                    break;
                case "decimal":
                case "numeric":
                case "money":
                case "float":
                    scope.Values[key] = Convert.ToDecimal(value);
                    break;
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                case "text":
                case "ntext":
                case "uniqueidentifier":
                    scope.Values[key] = value is byte[] ? value : Convert.ToString(value);
                    break;
                default:
                    scope.Values[key] = value;
                    break;
            }
        }

        /// <summary>Runs the statements; false when a RETURN ended them.</summary>
        private bool Exec(IList<TSqlStatement> statements, Scope scope)
        {
            foreach (TSqlStatement s in statements)
                if (!Exec(s, scope)) return false;
            return true;
        }

        private bool Exec(TSqlStatement s, Scope scope)
        {
            if (s is DeclareVariableStatement)
            {
                foreach (DeclareVariableElement e in ((DeclareVariableStatement)s).Declarations)
                    Declare(scope, Key(e.VariableName.Value), e.DataType, e.Value == null ? DBNull.Value : Eval(e.Value, scope));
            }
            else if (s is SetVariableStatement)
            {
                SetVariableStatement set = (SetVariableStatement)s;
                Assign(scope, Key(set.Variable.Name), Eval(set.Expression, scope));
            }
            else if (s is IfStatement)
            {
                IfStatement i = (IfStatement)s;
                if (Test(i.Predicate, scope)) return Exec(i.ThenStatement, scope);
                if (i.ElseStatement != null) return Exec(i.ElseStatement, scope);
            }
            else if (s is BeginEndBlockStatement)
            {
                return Exec(((BeginEndBlockStatement)s).StatementList.Statements, scope);
            }
            else if (s is WhileStatement)
            {
                WhileStatement w = (WhileStatement)s;
                while (Test(w.Predicate, scope))
                    if (!Exec(w.Statement, scope)) return false;
            }
            else if (s is ReturnStatement)
            {
                return false;
            }
            else if (s is CreateProcedureStatement)
            {
                CreateProcedureStatement p = (CreateProcedureStatement)s;
                Execute("create table if not exists __proc (name text primary key collate nocase, body text)", null, null);
                Execute("insert or replace into __proc (name, body) values (@name, @body)", null, new Dictionary<string, object> {
                    { "@name", p.ProcedureReference.Name.BaseIdentifier.Value },
                    { "@body", s.ScriptTokenStream.Skip(s.FirstTokenIndex).Take(s.LastTokenIndex - s.FirstTokenIndex + 1).Aggregate(new StringBuilder(), (b, t) => b.Append(t.Text)).ToString() } });
            }
            else if (s is PredicateSetStatement || s is SetOnOffStatement || s is PrintStatement)
            {
                // SET NOCOUNT ON and the like change nothing here.
            }
            else if (s is SelectStatement && ((SelectStatement)s).QueryExpression is QuerySpecification
                && ((QuerySpecification)((SelectStatement)s).QueryExpression).SelectElements.Any(e => e is SelectSetVariable))
            {
                SelectAssign((SelectStatement)s, scope);
            }
            else if (s is SelectStatement)
            {
                List<string> used = new List<string>();
                string sql = Render(s, used, null);
                Results.Tables.Add(Execute(sql, Bind(scope, used), null));
            }
            else
            {
                List<string> used = new List<string>();
                Dictionary<int, KeyValuePair<int, string>> repl = null;
                if (s is CreateTableStatement) repl = CaseInsensitiveColumns((CreateTableStatement)s);
                Execute(Render(s, used, repl), null, Bind(scope, used));
            }
            return true;
        }

        /// <summary>SELECT @a = x, @b = y FROM ...: each row assigns in turn, so the last row wins; no row leaves them.</summary>
        private void SelectAssign(SelectStatement s, Scope scope)
        {
            QuerySpecification q = (QuerySpecification)s.QueryExpression;
            List<string> used = new List<string>();
            Dictionary<int, KeyValuePair<int, string>> repl = new Dictionary<int, KeyValuePair<int, string>>();
            List<string> targets = new List<string>();
            foreach (SelectSetVariable v in q.SelectElements.OfType<SelectSetVariable>())
            {
                targets.Add(Key(v.Variable.Name));
                repl[v.FirstTokenIndex] = new KeyValuePair<int, string>(v.LastTokenIndex, Render(v.Expression, used, null));
            }
            DataTable t = Execute(Render(s, used, repl), Bind(scope, used), null);
            foreach (DataRow row in t.Rows)
                for (int i = 0; i < targets.Count; i++)
                    Assign(scope, targets[i], row[i]);
        }

        private static Dictionary<int, KeyValuePair<int, string>> CaseInsensitiveColumns(CreateTableStatement s)
        {
            Dictionary<int, KeyValuePair<int, string>> repl = new Dictionary<int, KeyValuePair<int, string>>();
            SqlDataTypeOption[] text = { SqlDataTypeOption.Char, SqlDataTypeOption.VarChar, SqlDataTypeOption.NChar, SqlDataTypeOption.NVarChar,
                SqlDataTypeOption.Text, SqlDataTypeOption.NText, SqlDataTypeOption.UniqueIdentifier };
            foreach (ColumnDefinition c in s.Definition.ColumnDefinitions)
            {
                SqlDataTypeReference type = c.DataType as SqlDataTypeReference;
                if (type != null && text.Contains(type.SqlDataTypeOption))
                    repl[type.LastTokenIndex] = new KeyValuePair<int, string>(type.LastTokenIndex, s.ScriptTokenStream[type.LastTokenIndex].Text + " collate nocase");
            }
            return repl;
        }

        /// <summary>The fragment's text as SQLite reads it: variables lower-cased (and noted), N'..' without its N, isnull as ifnull.</summary>
        private static string Render(TSqlFragment f, List<string> used, Dictionary<int, KeyValuePair<int, string>> repl)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++)
            {
                KeyValuePair<int, string> r;
                if (repl != null && repl.TryGetValue(i, out r))
                {
                    sb.Append(r.Value);
                    i = r.Key;
                    continue;
                }
                TSqlParserToken t = f.ScriptTokenStream[i];
                switch (t.TokenType)
                {
                    case TSqlTokenType.Variable:
                        used.Add(Key(t.Text));
                        sb.Append(Key(t.Text));
                        break;
                    case TSqlTokenType.UnicodeStringLiteral:
                        sb.Append(t.Text.Substring(1));
                        break;
                    case TSqlTokenType.Identifier:
                        // ISNULL is an operator word in SQLite; its ifnull() does the same.
                        sb.Append(string.Equals(t.Text, "isnull", StringComparison.OrdinalIgnoreCase) ? "ifnull" : t.Text);
                        break;
                    case TSqlTokenType.SingleLineComment:
                    case TSqlTokenType.MultilineComment:
                        sb.Append(' ');
                        break;
                    default:
                        sb.Append(t.Text);
                        break;
                }
            }
            return sb.ToString();
        }

        private static object Get(Scope scope, string key)
        {
            object value;
            if (!scope.Values.TryGetValue(key, out value))
                throw new InvalidOperationException("Must declare the scalar variable \"" + key + "\".");
            return value;
        }

        private static Dictionary<string, object> Bind(Scope scope, List<string> used)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (string key in used.Distinct())
                values[key] = Get(scope, key);
            return values;
        }

        private object Eval(ScalarExpression e, Scope scope)
        {
            List<string> used = new List<string>();
            string sql = "select " + Render(e, used, null);
            return Scalar(sql, Bind(scope, used));
        }

        private bool Test(BooleanExpression e, Scope scope)
        {
            List<string> used = new List<string>();
            string sql = "select case when " + Render(e, used, null) + " then 1 else 0 end";
            return Convert.ToInt64(Scalar(sql, Bind(scope, used))) == 1;
        }

        private object Scalar(string sql, Dictionary<string, object> values)
        {
            DataTable t = Execute(sql, values, null);
            return t.Rows.Count == 0 ? DBNull.Value : t.Rows[0][0];
        }

        /// <summary>Runs one statement; with query values the rows come back as a table, else it counts the rows changed.</summary>
        private DataTable Execute(string sql, Dictionary<string, object> queryValues, Dictionary<string, object> commandValues)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (KeyValuePair<string, object> v in (queryValues ?? commandValues ?? new Dictionary<string, object>()))
                    cmd.Parameters.Add(new SqliteParameter(v.Key, ToSqlite(v.Value)));
                if (queryValues == null)
                {
                    int n = cmd.ExecuteNonQuery();
                    if (n > 0) Affected += n;
                    return null;
                }
                DataTable table = new DataTable();
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        if (string.IsNullOrEmpty(name) || table.Columns.Contains(name)) name = "Column" + (i + 1);
                        table.Columns.Add(name, typeof(object));
                    }
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = FromSqlite(reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i));
                        table.Rows.Add(row);
                    }
                }
                return table;
            }
        }

        private static object ToSqlite(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is Guid) return value.ToString().ToUpperInvariant();
            if (value is bool) return (bool)value ? 1 : 0;
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
            return value;
        }

        /// <summary>An integer that fits comes back as Int32, as SQL Server's int does.</summary>
        private static object FromSqlite(object value)
        {
            if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue) return (int)(long)value;
            return value;
        }
    }
}
