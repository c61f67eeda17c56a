// Part of the SQL Server stand-in (see SqlHelper.cs): the T-SQL functions that the ERP's SQL calls,
// registered with SQLite under their T-SQL names (ISNULL becomes SQLite's ifnull, see SqlHelper).
using System;
using System.Linq;
using Mono.Data.Sqlite;

namespace NORNETO.Framework.Data
{
    internal static class SqlFunctions
    {
        private static bool registered;

        public static void Register()
        {
            if (registered) return;
            foreach (Type t in new[] { typeof(NewId), typeof(GetDate), typeof(Len), typeof(CharIndex), typeof(Concat) })
                SqliteFunction.RegisterFunction(t);
            registered = true;
        }

        private static bool IsNullValue(object o)
        {
            return o == null || o is DBNull;
        }

        [SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class NewId : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return Guid.NewGuid().ToString().ToUpperInvariant();
            }
        }

        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDate : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
        }

        /// <summary>LEN: characters without the trailing blanks.</summary>
        [SqliteFunction(Name = "len", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class Len : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (IsNullValue(args[0])) return DBNull.Value;
                return (long)Convert.ToString(args[0]).TrimEnd(' ').Length;
            }
        }

        /// <summary>CHARINDEX(find, text [, start]): 1-based position ignoring case, 0 when absent.</summary>
        [SqliteFunction(Name = "charindex", Arguments = -1, FuncType = FunctionType.Scalar)]
        private class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (IsNullValue(args[0]) || IsNullValue(args[1])) return DBNull.Value;
                string find = Convert.ToString(args[0]);
                string text = Convert.ToString(args[1]);
                int start = args.Length > 2 && !IsNullValue(args[2]) ? Math.Max(Convert.ToInt32(args[2]), 1) : 1;
                if (start > text.Length + 1 || find.Length == 0) return 0L;
                return (long)(text.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1);
            }
        }

        /// <summary>CONCAT: the arguments as text, NULL as empty.</summary>
        [SqliteFunction(Name = "concat", Arguments = -1, FuncType = FunctionType.Scalar)]
        private class Concat : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return string.Concat(args.Select(a => IsNullValue(a) ? "" : Convert.ToString(a)));
            }
        }
    }
}
