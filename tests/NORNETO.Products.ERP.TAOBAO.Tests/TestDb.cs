/*
 * Fresh deletes the database file named by the EC-ERP connection string and rebuilds it from
 * erp.sql in the output folder. Exec and Query then run SQL against that file. Every test shares
 * the one file, so parallel test runs are turned off for the assembly.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using NORNETO.Framework.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORNETO.Products.ERP.TAOBAO.Tests
{
    /// <summary>A fresh ERP database made from db/erp.sql, at the file the EC-ERP setting names.</summary>
    internal static class TestDb
    {
        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["EC-ERP"].ConnectionString; }
        }

        public static void Fresh()
        {
            // Everything after the first '=' is taken as the file path, so "Data Source=erp.db"
            // deletes "erp.db".
            File.Delete(ConnectionString.Substring(ConnectionString.IndexOf('=') + 1).Trim());
            SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "erp.sql")));
        }

        public static int Exec(string sql, params System.Data.SqlClient.SqlParameter[] parms)
        {
            return SqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, sql, parms);
        }

        public static DataTable Query(string sql, params System.Data.SqlClient.SqlParameter[] parms)
        {
            // Only the first result table is returned.
            return SqlHelper.ExecuteDataset(ConnectionString, CommandType.Text, sql, parms).Tables[0];
        }
    }
}
