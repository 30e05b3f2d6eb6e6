using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace Cydemex.TalroZa.Server.Acl.Acl
{
    /// <summary>
    /// This class contains metods to update data in the ACL table
    /// </summary>
    public class AclViewUpdater
    {

        /// <summary>
        /// Updates an acl-view
        /// </summary>
        /// <param name="view">The view to update</param>
        /// <param name="connection">The database connection</param>
        /// <param name="transaction">The transaction</param>
        /// <returns>True if success, false if not</returns>
        public static bool UpdateView(ViewInformation view, IDbConnection connection, IDbTransaction transaction)
        {
            // Empty view not updated
            if (!view.IsEmpty)
            {
                // Do not handle 'wide' views - of type wide (lop_nr_anvgrp = 0)
                if (view.Lop_Nr_AnvGrp != 0)
                {
                    // Rows are deleted before insert, so a rerun replaces the view's rows instead
                    // of duplicating them.
                    DeleteData(view, connection, transaction);

                    // Deleted views are dleted in db, but not re-inserted
                    if (!view.IsDeleted)
                    {
                        InsertData(view, connection, transaction);
                    }
                }

                // Also returned for wide views, which are skipped without touching the table.
                return true;
            }

            // False only for an empty view.
            return false;
        }

        /// <summary>
        /// Deletes all data for a certain user and group view
        /// </summary>
        /// <param name="view">The view containing User-orgroup</param>
        /// <param name="con">The database connection</param>
        /// <param name="transaction">A transaction</param>
        private static void DeleteData(ViewInformation view, IDbConnection con, IDbTransaction transaction)
        {
            StringBuilder sqlcommand = new StringBuilder();
            // T-SQL accepts DELETE without FROM.
            sqlcommand.AppendFormat("DELETE {0}{1}", ViewInformation.AclTableName, Environment.NewLine);
            // Rows are keyed by user, group and company. Only rows for this exact combination are
            // removed.
            sqlcommand.AppendFormat("WHERE LOP_NR_ANV=@LOP_NR_ANV AND LOP_NR_ANVGRP=@LOP_NR_ANVGRP AND FTG_NR=@FTG_NR");

            SqlParameter[] parameters = new SqlParameter[]{
                AclDbHelper.CreateParameter("@LOP_NR_ANV", view.Lop_Nr_Anv),
                AclDbHelper.CreateParameter("@LOP_NR_ANVGRP", view.Lop_Nr_AnvGrp),
                AclDbHelper.CreateParameter("@FTG_NR", view.Ftg_Nr) };

            using (IDbCommand command = AclDbHelper.CreateCommand(sqlcommand.ToString(), con, transaction, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts all data from an ordinary view (using a stored view) using parameters
        /// for user, user group and single-user flag
        /// </summary>
        /// <param name="view">The view to insert data from</param>
        /// <param name="con">The database connection</param>
        /// <param name="transaction">The transaction</param>
        private static void InsertData(ViewInformation view, IDbConnection con, IDbTransaction transaction)
        {
            StringBuilder sqlcommand = new StringBuilder();
            sqlcommand.AppendFormat("INSERT INTO {0} (LOP_NR_ANV,LOP_NR_ANVGRP,LOP_NR_ANSTALLD,FTG_NR,P_ID,ANST_NR,VILANDE_AKTIV,X,ENSKILD_ANVANDARE)\n",ViewInformation.AclTableName);
            sqlcommand.AppendLine("SELECT @LOP_NR_ANV,@LOP_NR_ANVGRP,LOP_NR_ANSTALLD,FTG_NR,P_ID,ANST_NR,VILANDE_AKTIV,X,@ENSKILD_ANVANDARE");
            // The view's SQL becomes a derived table, so it must be a single SELECT exposing the
            // columns listed above.
            sqlcommand.AppendFormat("FROM  (   {0}", view.Sql);
            sqlcommand.AppendFormat(" ) AS VIEWCOPY");

            // The company number is not passed. FTG_NR comes from the view's own rows.
            SqlParameter[] parameters = new SqlParameter[]{
                AclDbHelper.CreateParameter("@LOP_NR_ANV", view.Lop_Nr_Anv),
                AclDbHelper.CreateParameter("@LOP_NR_ANVGRP", view.Lop_Nr_AnvGrp),
                AclDbHelper.CreateParameter("@ENSKILD_ANVANDARE", view.IsEnskildAnvandare) };

            using (IDbCommand command = AclDbHelper.CreateCommand(sqlcommand.ToString(),con, transaction, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

    }
}
