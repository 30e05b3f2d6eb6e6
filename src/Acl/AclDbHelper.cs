using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace Cydemex.TalroZa.Server.Acl.Acl
{
    /// <summary>
    /// This class contains some metods that may be may to use when accesing a SQL-database
    /// </summary>
    public class AclDbHelper
    {
        /// <summary>
        /// Creates a command using given connection and transaction
        /// </summary>
        /// <param name="sql">The sql-statement</param>
        /// <param name="connection">The connection to use</param>
        /// <param name="transaction">The transaction to use</param>
        /// <param name="parameters">An array of parameters to use, should contain parameter declarations</param>
        /// <returns>A created <see cref="IDbCommand" /></returns>
        public static IDbCommand CreateCommand(string sql, IDbConnection connection, IDbTransaction transaction, IDbDataParameter[] parameters)
        {
            // Runs the pre-execution hook on every command created here. The hook is empty, so it
            // never rejects a statement.
            AddSqlCommandCorrectness(sql);
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Connection = connection;
            command.Transaction = transaction;
            // Zero means the command waits indefinitely, so long copies and DDL runs are never cut
            // off by the client.
            command.CommandTimeout = 0; // No timeout

            // A null array is allowed and gives a command with no parameters.
            if (parameters != null)
            {
                // Add value parameters
                foreach (var sp in parameters)
                {
                    // Each parameter object is added as given. A SqlParameter can belong to only
                    // one command's collection at a time, so every command needs its own freshly
                    // built array.
                    command.Parameters.Add(sp);
                }
            }

            return command;

        }

        /// <summary>
        /// Creates a command using given connection and transaction
        /// </summary>
        /// <param name="sql">The sql-statement</param>
        /// <param name="connection">The connection to use</param>
        /// <param name="transaction">The transaction to use</param>
        /// <returns>A created <see cref="IDbCommand" /></returns>
        public static IDbCommand CreateCommand(string sql, IDbConnection connection, IDbTransaction transaction)
        {
            // Forwards with no parameters.
            return CreateCommand(sql, connection, transaction, null);
        }

        /// <summary>
        /// Creates an SqlCommand
        /// </summary>
        /// <param name="sql">The sql-statement</param>
        /// <param name="connection">The connection to use</param>
        /// <returns>A created <see cref="IDbCommand" /></returns>
        public static IDbCommand CreateCommand(StringBuilder sql, IDbConnection connection)
        {
            // The builder's current text is taken once, so later appends do not affect the
            // command.
            return CreateCommand(sql.ToString(), connection);
        }

        /// <summary>
        /// Creates an SqlCommand
        /// </summary>
        /// <param name="sql">The sql-statement</param>
        /// <param name="connection">The connection to use</param>
        /// <returns>A created <see cref="IDbCommand" /></returns>
        public static IDbCommand CreateCommand(string sql, IDbConnection connection)
        {
            // No transaction is attached, so the command runs outside any transaction open on the
            // connection.
            return CreateCommand(sql, connection, null);
        }

        /// <summary>
        /// Creates a value-parameter that can be sent to an sqlcommand object
        /// </summary>
        /// <param name="parameterName">The name of the sql parameter</param>
        /// <param name="parameterType">The sql-type of the parameter</param>
        /// <param name="parameterValue">The value of the parameter</param>
        /// <returns>An instance of an SqlClient.SqlParameter</returns>
        public static SqlParameter CreateParameter(string parameterName, SqlDbType parameterType, object parameterValue)
        {
            // The value is stored as is. DBNull.Value sends SQL NULL with the declared type.
            SqlParameter parm = new SqlParameter(parameterName, parameterType);
            parm.Value = parameterValue;
            return parm;
        }

        /// <summary>
        /// Creates a integer value-parameter that can be sent to an sqlcommand object
        /// </summary>
        /// <param name="parameterName">The name of the sql parameter</param>
        /// <param name="parameterValue">The integer value of the parameter</param>
        /// <returns>An instance of an SqlClient.SqlParameter</returns>
        public static SqlParameter CreateParameter(string parameterName, int parameterValue)
        {
            // Maps to SqlDbType.Int.
            return CreateParameter(parameterName, SqlDbType.Int, parameterValue);
        }

        /// <summary>
        /// Creates a boolean value-parameter that can be sent to an sqlcommand object
        /// </summary>
        /// <param name="parameterName">The name of the sql parameter</param>
        /// <param name="parameterValue">The boolean value of the parameter</param>
        /// <returns>An instance of an SqlClient.SqlParameter</returns>
        public static SqlParameter CreateParameter(string parameterName, bool parameterValue)
        {
            // Maps to SqlDbType.Bit, so true is sent as 1 and false as 0.
            return CreateParameter(parameterName, SqlDbType.Bit, parameterValue);
        }


        /// <summary>
        /// Creates a DateTime value-parameter that can be sent to an sqlcommand object
        /// </summary>
        /// <param name="parameterName">The name of the sql parameter</param>
        /// <param name="parameterValue">The date time value of the parameter</param>
        /// <returns>An instance of an SqlClient.SqlParameter</returns>
        public static SqlParameter CreateParameter(string parameterName, DateTime parameterValue)
        {
            // Maps to SqlDbType.DateTime.
            return CreateParameter(parameterName, SqlDbType.DateTime, parameterValue);
        }

        /// <summary>
        /// Hook for checking an sql-command before it is executed. Currently performs no check.
        /// </summary>
        /// <param name="sql">The sql to check validity of</param>
        private static void AddSqlCommandCorrectness(string sql)
        {
        }

        /// <summary>
        /// Executes an sql-statement using the connection and transaction of the state holder
        /// </summary>
        /// <param name="sql">The sql-statement to execute</param>
        /// <param name="dbStateHolder">The database connection state holder</param>
        public static void ExecuteSql(string sql, DbConnectionStateholder dbStateHolder)
        {
            ExecuteSql(sql, dbStateHolder, null);    
        }

        /// <summary>
        /// Executes an sql-statement using the connection and transaction of the state holder
        /// </summary>
        /// <param name="sql">The sql-statement to execute</param>
        /// <param name="dbStateHolder">The database connection state holder</param>
        /// <param name="parameters">Any parameters to send with the query (can be null)</param>
        public static void ExecuteSql(string sql, DbConnectionStateholder dbStateHolder, SqlParameter[] parameters)
        {
            // CreateCommand calls the same hook again. Since the hook is empty, the repeat has no
            // effect.
            AddSqlCommandCorrectness(sql);

            // Only the command is disposed. The connection and transaction belong to the state
            // holder and stay open.
            using (IDbCommand command = CreateCommand(sql, dbStateHolder.Connection, dbStateHolder.Transaction, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

    }
}
