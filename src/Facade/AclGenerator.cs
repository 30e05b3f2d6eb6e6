using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using Cydemex.TalroZa.Server.Acl.BaseClasses;
using Cydemex.TalroZa.Common;


namespace Cydemex.TalroZa.Server.Acl.Facade
{
    /// <summary>
    /// Loads companies, their users and reference values over one shared connection and
    /// transaction, then collects view definitions from them. Reference tables are loaded once per
    /// instance; company and user data is reloaded on every load call.
    /// </summary>
    public class AclGenerator : AclGeneratorBase, IDbConnectionStateProviderWithMessageRelay, IDisposable
    {

        private IDbConnection _connection = null;
        private List<Foretag> _foretaglist = null;
        private IDbTransaction _transaction = null;
        private bool _baseInformationLaddad = false;

        #region Constructors

        public AclGenerator()
            : base()
        {
            _connection = null;
            _transaction = null;
        }

        public AclGenerator(IDbConnection connection, IDbTransaction transaction)
            : this()
        {
            _connection = connection;
            _transaction = transaction;
        }
        #endregion

        #region IDbConnectionStateProvider members
        /// <summary>
        /// Each get builds a new holder around the current connection and transaction, so changing
        /// a returned holder does not change this generator; only the setter does.
        /// </summary>
        public DbConnectionStateholder ConnectionStateholder
        {
            get { return new DbConnectionStateholder(_connection, _transaction); }
            set
            {
                _connection = value.Connection;
                _transaction = value.Transaction;
            }
        }
        #endregion

        /// <summary>
        /// Laddar all information som behövs för att kunna generera aclvyer.
        /// </summary>
        /// <param name="filterFtg">Lista med FTG_NR att filtrera på eller null</param>
        /// <param name="filterAnv">Lista med LOP_NR_ANV att filtrera på eller null. Om denna parameter sätts måste även parametern för företag anges.</param>
        public void LoadAllBaseInformation(List<int> filterFtg, List<int> filterAnv)
        {

            // Base tables, display fields and special tables are loaded only on the first call.
            // Later calls reuse them even when the connection changes.
            if (!_baseInformationLaddad)
            {
                OnInfo("Hämtar referensinformation.");
                Utils.LoadBaseTableFields();
                Utils.LoadDisplayFields(this);
                Utils.LoadSpecialTabeller(this);
                _baseInformationLaddad = true;
            }
            OnInfo("Hämtar behörighetsinformation.");
            // Called on every load, so the company list is rebuilt each time and results from an
            // earlier filter are thrown away.
            this.LoadFtgAnv(filterFtg, filterAnv);
        }


        /// <summary>
        /// Genererar aclvyer. Denna funktion är till för att kunna generera enstaka viewer via test menyn.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="ftgNr"></param>
        /// <param name="lopnrAnv"></param>
        /// <param name="lopnrAnvGrp">0 ger alla vyer. >0 ger vy för grupperingen.</param>
        /// <returns></returns>
        public ViewInformationList GetDatabaseView(IDbConnectionStateProvider provider, int ftgNr, int lopnrAnv, int lopnrAnvGrp)
        {
            // Uses the provider's connection and transaction only for this call. They are stored
            // on this instance and replace any held before.
            return GetDatabaseView(provider.ConnectionStateholder.Connection, provider.ConnectionStateholder.Transaction, ftgNr, lopnrAnv, lopnrAnvGrp);
        }

        /// <summary>
        /// Genererar aclvyer. Denna funktion är till för att kunna generera enstaka viewer via test menyn.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="ftgNr"></param>
        /// <param name="lopnrAnv"></param>
        /// <param name="lopnrAnvGrp">0 ger alla vyer. >0 ger vy för grupperingen.</param>
        /// <returns></returns>
        public ViewInformationList GetDatabaseView(IDbConnection connection, IDbTransaction transaction, int ftgNr, int lopnrAnv, int lopnrAnvGrp)
        {
            ViewInformationList result = new ViewInformationList();
            try
            {
                // The "as" casts give null for a connection or transaction that is not a SqlClient
                // type, and that null is stored and later passed to command creation.
                this._connection = connection as SqlConnection;
                this._transaction = transaction as SqlTransaction;
                List<int> filterFtg = new List<int>();
                List<int> filterAnv = new List<int>();
                // The single company and user are wrapped in one-item lists, so only that company
                // and that user are loaded before the view is picked out.
                filterFtg.Add(ftgNr);
                filterAnv.Add(lopnrAnv);
                LoadAllBaseInformation(filterFtg, filterAnv);
                OnInfo("Läser nya vyer.");
                OnInfo(this.GetViewinformation(result, ftgNr, lopnrAnv, lopnrAnvGrp) + " vyer lästa.");
            }
            catch (Exception exp)
            {
                OnError("Fel vid generering av vyer. ", exp);
                // "throw exp" resets the stack trace to this line. The error has already been
                // reported through OnError before the rethrow.
                throw exp;
            }
            return result;
        }

        /// <summary>
        /// Genererar aclvyer. Denna funktion är till för att kunna generera ett antal vyer via administrationsyan.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="filterFtg">Lista med FTG_NR att filtrera på eller null</param>
        /// <param name="filterAnv">Lista med LOP_NR_ANV att filtrera på eller null</param>
        /// <returns></returns>
        public ViewInformationList GetDatabaseView(IDbConnection connection, IDbTransaction transaction, List<int> filterFtg, List<int> filterAnv)
        {
            ViewInformationList result = new ViewInformationList();
            try
            {
                this._connection = connection as SqlConnection;
                this._transaction = transaction as SqlTransaction;
                LoadAllBaseInformation(filterFtg, filterAnv);
                OnInfo("Läser nya vyer.");
                // The list filters pass through to loading unchanged. An empty list (as opposed to
                // null) loads nothing, so the count is 0.
                OnInfo(this.GetViewinformation(result) + " vyer lästa.");
            }
            catch (Exception exp)
            {
                OnError("Fel vid generering av vyer. ", exp);
                throw exp;
            }
            return result;
        }

        /// <summary>
        /// Intern metod för att generera en aclvy i taget
        /// </summary>
        /// <param name="viewInformationList"></param>
        /// <param name="ftgNr"></param>
        /// <param name="lopnrAnv"></param>
        /// <param name="lopnrAnvGrp"></param>
        /// <returns></returns>
        private int GetViewinformation(ViewInformationList viewInformationList, int ftgNr, int lopnrAnv, int lopnrAnvGrp)
        {
            int cnt = 0;
            // A company number that was not loaded, for example one outside the filter, gives 0
            // views and no error.
            Foretag ftg = this.Foretag.Find(delegate(Foretag suspect) { return suspect.FtgNr == ftgNr; });
            if (ftg != null)
            {
                cnt += ftg.GetViewinformation(viewInformationList, lopnrAnv, lopnrAnvGrp);
            }
            return cnt;
        }

        /// <summary>
        /// Interna metod för att generera ett gäng aclvyer på samma gång.
        /// </summary>
        /// <returns></returns>
        private int GetViewinformation(ViewInformationList viewInformationList)
        {
            int cnt = 0;
            foreach (Foretag ftg in this.Foretag)
            {
                cnt += ftg.GetViewinformation(viewInformationList);
            }
            return cnt;
        }


        private void LoadFtgAnv()
        {
            this.LoadFtgAnv(null, null);
        }

        /// <summary>
        /// Hämtar information om behörigheter och företag.
        /// </summary>
        /// <param name="filterFtg">Lista med FTG_NR att filtrera på eller null</param>
        /// <param name="filterAnv">Lista med LOP_NR_ANV att filtrera på eller null. Om denna parameter sätts måste även parametern för företag anges.</param>
        private void LoadFtgAnv(List<int> filterFtg, List<int> filterAnv)
        {
            // A fresh list is created before the query, so a failure part way through leaves a
            // partly filled list behind.
            _foretaglist = new List<Foretag>();
            //Tomma filterlistor ger ingen inläsning alls.
            if (filterAnv != null && filterAnv.Count == 0)
            {
                return;
            }

            if (filterFtg != null && filterFtg.Count == 0)
            {
                return;
            }

            OnInfo("Läser in företag.");
            //Första loopen gör enbart medlemmarna för Foretag klar.
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append("SELECT FTG_NR,FORETAGSNAMN FROM BA_FTG ");
                if (filterFtg != null && filterFtg.Count > 0)
                {
                    // The numbers are written into the SQL text instead of being passed as
                    // parameters. This is safe only because the list is typed as int.
                    sb.AppendFormat("WHERE FTG_NR IN ({0})", Utils.ListToCommaSeparated<int>(filterFtg));
                }

                using (IDbCommand cmd = Utils.GetNewCommand(this, sb.ToString()))
                {
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Stopping here keeps the companies read so far, and users are still
                            // loaded for those companies below.
                            if (DoHalt())
                            {
                                break;
                            }

                            Foretag ftg = new Foretag(this);
                            // FTG_NR is read as a 16-bit value, so the column must be smallint or
                            // GetInt16 throws.
                            ftg.FtgNr = rdr.GetInt16(0);
                            ftg.Namn = rdr.IsDBNull(1) ? "<namnlöst företag>" : rdr.GetString(1);
                            this.Foretag.Add(ftg);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                OnError("Fel vid inläsning av företag.", exp);
                throw exp;
            }

            // Users are loaded only after the company reader is closed, because each company runs
            // its own queries on the same connection.
            if (filterAnv != null)
            {
                foreach (Foretag ftg in this.Foretag)
                {
                    ftg.LoadAnvandare(filterAnv);
                }
            }
            else
            {
                foreach (Foretag ftg in this.Foretag)
                {
                    ftg.LoadAnvandare();
                }
            }
        }

        public List<Foretag> Foretag
        {
            get { return _foretaglist; }
        }


        public void Dispose()
        {
            this._connection = null;
            this._transaction = null;
            this._foretaglist = null;
        }
    }
}
