/*
 * Pairs a database connection with the transaction it belongs to and hands that pair out through
 * IDbConnectionStateProvider. Utils and ValidationChecker take the provider, and every command
 * they build gets both its connection and its transaction from the holder, so all their SQL runs
 * inside that same transaction.
 */
using System.Data;


namespace Cydemex.TalroZa.Server.Acl
{
    /// <summary>
    /// Fungerar som en holder som håller reda på alla kopplingar som vi 
    /// använder.
    /// </summary>
    public class DbConnectionStateholder
    {
        private IDbConnection connection;
        private IDbTransaction transaction;

        /// <summary>
        /// Both values are stored as given with no checks, and there are no setters, so the pair
        /// stays fixed for the holder's lifetime.
        /// </summary>
        public DbConnectionStateholder(IDbConnection connection, IDbTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        public IDbConnection Connection
        {
            get { return this.connection; }
        }
        public IDbTransaction Transaction
        {
            get { return this.transaction; }
        }


    }

    public class DbConnectionStateProvider : IDbConnectionStateProvider
    {

        private DbConnectionStateholder dbConnectionState;

        public DbConnectionStateProvider(DbConnectionStateholder dbConnectionStateHolder)
        {
            this.dbConnectionState = dbConnectionStateHolder;
        }

        #region IDbConnectionStateProvider Members

        public DbConnectionStateholder ConnectionStateholder
        {
            get { return this.dbConnectionState; }
        }

        #endregion
    }


	public interface IDbConnectionStateProvider
	{
        DbConnectionStateholder ConnectionStateholder { get; }
	}

}
