using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Collections.Generic;

namespace Cydemex.TalroZa.Server.Acl.Acl
{
    /// <summary>
    /// Contains a set of methods that can be used to create
    /// ACL in a system
    /// </summary>
    public class ACLHandler
    {
        /// <summary>
        /// Both constructors only capture the connection and transaction. A null transaction makes
        /// the view-creating methods start and commit a local one.
        /// </summary>
        private IDbConnection _con;
        private IDbTransaction _transaction;

        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Event raised when progress has changed.
        /// </summary>
        protected void OnProgressChanged(int progressPercentage)
        {
            // The user state carries no information. Subscribers should read only the percentage.
            object state = new object();
            // Null when nothing is subscribed, in which case progress is not reported.
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new ProgressChangedEventArgs(progressPercentage, state));
            }
        }

        /// <summary>
        /// Creates an instance of an AclHandler
        /// </summary>
        /// <param name="connection">The connection to use</param>
        /// <param name="transaction">The transaction to use</param>
        public ACLHandler(IDbConnection connection, IDbTransaction transaction)
        {
            _con = connection;
            _transaction = transaction;
        }

        /// <summary>
        /// Creates an instance of an ACLHandler
        ///  </summary>
        /// <param name="provider">The provider to use</param>
        public ACLHandler(IDbConnectionStateProvider provider)
        {
            _con = provider.ConnectionStateholder.Connection;
            _transaction = provider.ConnectionStateholder.Transaction;
        }

        /// <summary>
        /// Gets the current connection-state-holder, containing the current connection and transaction
        /// </summary>
        /// <returns>A connection-state-holder</returns>
        protected DbConnectionStateholder GetConnectionStateHolder()
        {
            // A new holder is built on every call, but it always wraps the same connection and the
            // constructor's transaction.
            return new DbConnectionStateholder(_con, _transaction);
        }

        /// <summary>
        /// Gets the current connection-state-holder, containing a connection and a user-supplied transaction
        /// </summary>
        /// <param name="transaction">A transaction to use in the connection-state-holder</param>
        /// <returns>A connection-state-holder</returns>
        protected DbConnectionStateholder GetConnectionStateHolder(IDbTransaction transaction)
        {
            return new DbConnectionStateholder(_con, transaction);
        }

        /// <summary>
        /// Gets a connection state provider, a class (containing a connection-state-holder) used in the
        /// common generator-library
        /// </summary>
        /// <returns>A connection-state-provider</returns>
        protected IDbConnectionStateProvider GetConnectionStateProvider()
        {
            return new DbConnectionStateProvider(GetConnectionStateHolder());
        }

        /// <summary>
        /// Copies data from a non-acl-view to an acl-table
        /// </summary>
        /// <param name="view">The view information containing the non-acl (original/legacy) data</param>
        protected void CopyDataToAclTable(ViewInformation view)
        {
            try
            {
                // Runs in the handler's transaction, not in a local one started later for the
                // view.
                AclViewUpdater.UpdateView(view, _con, _transaction);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Is to be called after scripting is complete and all ACL-views and tables have been successfully created
        /// </summary>
        public void AfterDatabaseScriptingCompleted()
        {
            // When done, move data to detalj
            MoveAclDataToDetails(-1, -1);

            // Then remove all data from the acl history details table
            string sql = string.Format("DELETE FROM {0}", "ACL_HISTORIK_DETALJER");
            // Runs after the move, so the stored procedure sees the rows before the table is
            // emptied.
            AclDbHelper.ExecuteSql(sql, GetConnectionStateHolder());
        }

        private void MoveAclDataToDetails(int year, int months)
        {
            // A year of -1 means no limit, so the month count is widened to int.MaxValue.
            if (year == -1)
            {
                months = int.MaxValue;
            }

            List<SqlParameter> sqlParameters = new List<SqlParameter>();

            // The date is sent as NULL.
            sqlParameters.Add(AclDbHelper.CreateParameter("@DATUM", SqlDbType.DateTime, DBNull.Value));
            sqlParameters.Add(AclDbHelper.CreateParameter("@ANTAL", SqlDbType.Int, months));
            sqlParameters.Add(AclDbHelper.CreateParameter("@TEST", SqlDbType.Int, 1));

            // The three parameters are positional and must stay in the order the procedure
            // declares them.
            AclDbHelper.ExecuteSql("exec spiACLflyttaTillDetaljer @DATUM,@ANTAL,@TEST", GetConnectionStateHolder(), sqlParameters.ToArray());
        }

        /// <summary>
        /// The wide variant has no group parameter and returns one row per person with the highest
        /// X across all non-single-user rows. The normal variant filters on user, group and
        /// company.
        /// </summary>
        private void CreateAclFunctionSql(string funcname, bool wide, out string dropsql, out string createscript)
        {
            // The display fields are requested for the "pers" alias, which must match the
            // BA_FTG_PERS alias in the join below.
            string displayfields = Utils.GetDisplayfields(GetConnectionStateProvider(), "pers");

            // The function name is used both in the existence check and in DROP, so a rerun
            // replaces the existing function.
            dropsql = string.Format("IF OBJECT_ID('[ALWAR].[{0}]') IS NOT NULL DROP FUNCTION [ALWAR].[{0}]", funcname);

            //Create "Function"
            
            StringBuilder crAclFunction = new StringBuilder();
            crAclFunction.AppendFormat(" CREATE FUNCTION [ALWAR].[{0}]\n", funcname);
            crAclFunction.AppendLine("(\t");
            crAclFunction.AppendLine("@LOP_NR_ANV int,");
            if (!wide)
            {
                crAclFunction.AppendLine("@LOP_NR_ANVGRP int,");
            }
            crAclFunction.AppendLine("@FTG_NR int");
            crAclFunction.AppendLine(")");
            crAclFunction.AppendLine("RETURNS TABLE ");
            crAclFunction.AppendLine("AS");
            crAclFunction.AppendLine("RETURN ");
            crAclFunction.AppendLine("(");
            crAclFunction.AppendLine("\tSELECT " + displayfields + ", vy.X AS X");
            crAclFunction.AppendLine("\t");
            if (!wide)
            {
                crAclFunction.AppendLine("\tFROM [ACL] vy");
            }
            else
            {
                crAclFunction.AppendLine("\tFROM (");
                // For example, a person with rows X = 1 and X = 3 for the same user and company
                // yields a single row with X = 3.
                crAclFunction.AppendLine("\t\t\t\tSELECT LOP_NR_ANV, FTG_NR, P_ID, MAX(X) AS X");
                crAclFunction.AppendLine("\t\t\t\tFROM [ACL] vy2");
                crAclFunction.AppendLine("\t\t\t\tWHERE\tvy2.LOP_NR_ANV = @LOP_NR_ANV");
                crAclFunction.AppendLine("\t\t\t\t\t\t\t\tAND vy2.FTG_NR = @FTG_NR");
                // Rows flagged as single-user are excluded from the wide result.
                crAclFunction.AppendLine("\t\t\t\t\t\t\t\tAND vy2.ENSKILD_ANVANDARE = 0");
                crAclFunction.AppendLine("\t\t\t\tGROUP BY LOP_NR_ANV, FTG_NR, P_ID");
                crAclFunction.AppendLine("\t\t   ) AS vy\t\t");
            }
            crAclFunction.AppendLine("\t\tINNER JOIN BA_FTG_PERS pers");
            crAclFunction.AppendLine("\t\t\ton vy.FTG_NR = pers.FTG_NR AND vy.P_ID = pers.P_ID");
            if (!wide)
            {
                crAclFunction.AppendLine("\tWHERE vy.LOP_NR_ANV = @LOP_NR_ANV");
                crAclFunction.AppendLine("\t\t\t\tAND vy.LOP_NR_ANVGRP = @LOP_NR_ANVGRP");
                crAclFunction.AppendLine("\t\t\t\tAND vy.FTG_NR = @FTG_NR");
            }
            crAclFunction.AppendLine(")");

            createscript = crAclFunction.ToString();
        }

        /// <summary>
        /// Failures while dropping or creating either function propagate to the caller.
        /// </summary>
        private void CreateAclFunctions()
        {
            string dropsql;
            string createsql;
            DbConnectionStateholder dbStateHolder = GetConnectionStateHolder();

            CreateAclFunctionSql("fniGetAcl", false, out dropsql, out createsql);
            AclDbHelper.ExecuteSql(dropsql, dbStateHolder);
            AclDbHelper.ExecuteSql(createsql, dbStateHolder);
            // Then create the "wide" version which checks for best permissions
            // This funcktion is "wider".
            CreateAclFunctionSql("fniGetAclWide", true, out dropsql, out createsql);
            // Drop must run before create because CREATE FUNCTION fails when the name already
            // exists.
            AclDbHelper.ExecuteSql(dropsql, dbStateHolder);
            AclDbHelper.ExecuteSql(createsql, dbStateHolder);
        }

        /// <summary>
        /// Performs any pre-actions concerning ACL-views, eg creating the needed functions in the database
        /// </summary>
        public void PerformAclViewPreActions()
        {
            // The functions must exist before any view is created, because the views select from
            // them.
            CreateAclFunctions();
        }
    
        /// <summary>
        /// Performs any post-actions concerning ACL-views
        /// </summary>
        public void PerformAclViewPostActions()
        {
            // Create personregister trigger post processing is to be done
            AclDbHelper.ExecuteSql("exec spiACLskapaPersonregisterTriggers", GetConnectionStateHolder());
        }

        /// <summary>
        /// Creates acl-views from info list
        /// </summary>
        /// <param name="views">The views to handle</param>
        /// <param name="createAcl">True to create acl-views, false to drop them</param>
        /// <param name="copyData">True to copy data to the acl-table</param>
        public void PerformAclViewAction(ViewInformationList views, bool createAcl, bool copyData)
        {
            string viewName = string.Empty;
            // Local variables used when informing subscribers of data handled
            double viewCount = 0;
            // A double keeps the fraction from being truncated. For example, 3 of 8 views gives
            // 0.375, reported as 38, because 37.5 rounds to even.
            double percentageCompleted = 0;

            // Zero is reported even for an empty list, in which case it is the only report.
            OnProgressChanged(0);

            try
            {
                foreach (ViewInformation view in views)
                {
                    viewName = view.Name;

                    viewCount++;

                    if (createAcl)
                    {
                        // The create path always uses the wide variant. It does not rename the
                        // legacy view first.
                        CreateAclWideView(view, copyData);
                    }
                    else
                    {
                        DropAclView(view);
                    }

                    // views.Count is never zero here, because the loop body runs only when the
                    // list has items.
                    percentageCompleted = viewCount / views.Count;

                    OnProgressChanged(Convert.ToInt32(percentageCompleted * 100));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void CreateAclView(ViewInformation view, bool copyData)
        {
            // Data is copied before the early return, so the ACL table is refreshed even when the
            // view already exists.
            if (copyData)
            {
                CopyDataToAclTable(view);
            }

            // If the legacy view already is an Acl-view, there is no need for this handling
            if (view.IsAclView(_con, _transaction))
            {
                return;
            }

            // When no transaction is supplied, use a local transaction
            if (_transaction == null)
            {
                // Commit is reached only if creation succeeds. Disposing an uncommitted
                // transaction rolls it back.
                using (IDbTransaction newTransaction = _con.BeginTransaction())
                {
                    CreateAclView(view, newTransaction);
                    newTransaction.Commit();
                }
            }
            else
            {
                CreateAclView(view, _transaction);
            }
        }

        private void CreateAclWideView(ViewInformation view, bool copyData)
        {
            if (copyData)
            {
                CopyDataToAclTable(view);
            }

            // When views are being phased out, data is still copied, but no view is created.
            if (Utils.AvvecklaVyer(GetConnectionStateProvider()))
            {
                return;
            }

            // When no transaction is supplied, use a local transaction
            if (_transaction == null)
            {
                using (IDbTransaction newTransaction = _con.BeginTransaction())
                {
                    CreateAclWideView(view, newTransaction);
                    newTransaction.Commit();
                }
            }
            else
            {
                CreateAclWideView(view, _transaction);
            }
        }

        /// <summary>
        /// The rename frees the view name before CREATE VIEW reuses it. Both steps run in the same
        /// transaction so they succeed or fail together.
        /// </summary>
        private void CreateAclView(ViewInformation view, IDbTransaction transaction)
        {
            try
            {
                string renamecommand = "exec sp_rename @OLDNAME,@NEWNAME";
                SqlParameter[] renameParameters = new SqlParameter[]{
                    AclDbHelper.CreateParameter("@OLDNAME", SqlDbType.NVarChar, view.Name),
                    AclDbHelper.CreateParameter("@NEWNAME", SqlDbType.NVarChar, view.LegacyName) };
                AclDbHelper.ExecuteSql(renamecommand, GetConnectionStateHolder(transaction), renameParameters);

                CreateAclWideView(view, transaction);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void CreateAclWideView(ViewInformation view, IDbTransaction transaction)
        {
            // Check for deletion - in such case, no view should be created...
            // (However, we still have data to move to a separate table, therefore CopyDataToAclTable()
            // should still be executed before calling this metod)
            if (view.IsDeleted)
            {
                return;
            }

            try
            {
                int lop_nr_anv;
                int lop_nr_anvgrp;
                int FTG_NR;

                // Get Lop_Nr_Anv, LopNrAnvgrp from name of view
                ParseKeyData(view.Name, out lop_nr_anv, out lop_nr_anvgrp, out FTG_NR);

                // The display fields here are requested without an alias, unlike the function
                // body.
                string displayfields = Utils.GetDisplayfields(GetConnectionStateProvider());

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("CREATE VIEW {0} {1}", view.Name, "\n");
                // Fields to return
                sb.AppendFormat("({0},X)\n", displayfields);
                sb.AppendLine("AS");
                sb.AppendFormat("SELECT {0},X\n", displayfields);

                // Group 0 marks a wide view. It calls the two-argument wide function, while other
                // groups call the three-argument function.
                if (lop_nr_anvgrp == 0)
                {
                    // Wide view
                    sb.AppendFormat("\tFROM         ALWAR.{0}({1}, {2})", ViewInformation.AclWideFunctionName, lop_nr_anv, FTG_NR);
                }
                else
                {
                    // Normal, 'best match', view
                    sb.AppendFormat("\tFROM         ALWAR.{0}({1}, {2}, {3})", ViewInformation.AclFunctionName, lop_nr_anv, lop_nr_anvgrp, FTG_NR);
                }

                AclDbHelper.ExecuteSql(sb.ToString(), GetConnectionStateHolder(transaction));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void DropAclView(ViewInformation view)
        {
            // If the legacy view is not an acl-view, nothing needs be done
            if (!view.IsAclView(_con, _transaction))
            {
                return;
            }

            // The drop and the rename back run together, so the original name is either restored
            // or the view is left unchanged. When no transaction is supplied, use a local transaction.
            using (IDbTransaction newTransaction = _transaction == null ? _con.BeginTransaction() : null)
            {
                IDbTransaction transaction = newTransaction ?? _transaction;

                // The ACL view must be dropped first, because the legacy view cannot take back a
                // name that is still in use.
                string dropcommand = string.Format("DROP VIEW {0}", view.Name);

                AclDbHelper.ExecuteSql(dropcommand, GetConnectionStateHolder(transaction));

                dropcommand = "exec sp_rename @OLDNAME,@NEWNAME";
                SqlParameter[] renameParameters = new SqlParameter[]{
                    AclDbHelper.CreateParameter("@OLDNAME", SqlDbType.NVarChar, view.LegacyName),
                    AclDbHelper.CreateParameter("@NEWNAME", SqlDbType.NVarChar, view.Name) };

                AclDbHelper.ExecuteSql(dropcommand, GetConnectionStateHolder(transaction), renameParameters);

                if (newTransaction != null)
                {
                    newTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Overload for callers that do not need the company number, which is discarded.
        /// </summary>
        protected void ParseKeyData(string vyNamn, out int LOP_NR_ANV, out int LOP_NR_ANVPROFIL)
        {
            int temp = 0;
            ParseKeyData(vyNamn, out LOP_NR_ANV, out LOP_NR_ANVPROFIL, out temp);
        }

        /// <summary>
        /// Expects a name of the form F_&lt;company&gt;A_&lt;user&gt;, optionally followed by AP
        /// and one more character and then the profile. For example, "F_12A_34AP_5" gives company
        /// 12, user 34 and profile 5, while "F_12A_34" gives profile 0. Non-numeric parts throw
        /// FormatException.
        /// </summary>
        protected void ParseKeyData(string vyNamn, out int LOP_NR_ANV, out int LOP_NR_ANVPROFIL, out int FTG_NR)
        {
            //A_, AP
            int position = vyNamn.IndexOf("A_");
            int positionAP = vyNamn.IndexOf("AP", position);

            bool anvAnvProfFiltrer = positionAP != -1;

            if (!anvAnvProfFiltrer)
            {
                positionAP = vyNamn.Length;
            }

            LOP_NR_ANV = Convert.ToInt32(vyNamn.Substring(position + 2, positionAP - position - 2));
            LOP_NR_ANVPROFIL = 0;
            if (anvAnvProfFiltrer)
            {
                // Skips "AP" plus the one separator character that follows it.
                positionAP += 3;
                LOP_NR_ANVPROFIL = Convert.ToInt32(vyNamn.Substring(positionAP, vyNamn.Length - positionAP));
            }

            int positionFtg = vyNamn.IndexOf("F_");
            // The company number lies between "F_" and "A_", so "F_" must come before "A_".
            FTG_NR = Convert.ToInt32(vyNamn.Substring(positionFtg + 2, position - (positionFtg + 2)));
        }


    }
}
