using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Cydemex.TalroZa.Server.Acl;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cydemex.TalroZa.Server.Acl.Tests
{
    /// <summary>
    /// A new database on the SQL Server stand-in for each test: sql/schema.sql, the stand-in's
    /// procedures and tests/data.sql.
    /// </summary>
    public abstract class TestDatabas : IDisposable
    {
        private readonly TdsServer server;

        protected TestDatabas()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "sql", "schema.sql")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            server = new TdsServer(0, Path.Combine(root, "sql", "schema.sql"), Path.Combine(root, "stubs", "SqlServer", "procedures.sql"), Path.Combine(root, "tests", "data.sql"));
            Connection = new SqlConnection(server.ConnectionString + ";Pooling=false");
            Connection.Open();
        }

        protected SqlConnection Connection { get; private set; }

        protected IDbConnectionStateProvider Provider
        {
            get { return new DbConnectionStateProvider(new DbConnectionStateholder(Connection, null)); }
        }

        /// <summary>
        /// The rows of a query, each as its values joined with ':', joined with ','.
        /// </summary>
        protected string Rader(string sql)
        {
            List<string> rader = new List<string>();
            using (SqlCommand cmd = new SqlCommand(sql, Connection))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    rader.Add(string.Join(":", Enumerable.Range(0, dr.FieldCount).Select(i => Convert.ToString(dr.GetValue(i)))));
                }
            }
            return string.Join(",", rader);
        }

        protected void Kor(string sql)
        {
            using (SqlCommand cmd = new SqlCommand(sql, Connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The persons and their X that a view definition's SELECT gives, as "P_ID:X,…".
        /// </summary>
        protected string Personer(ViewInformation vy)
        {
            return Rader("SELECT P_ID, X FROM (" + vy.Sql + ") VY ORDER BY P_ID");
        }

        public void Dispose()
        {
            Utils.DeRegisterValidation();
            Connection.Dispose();
            server.Dispose();
        }
    }
}
