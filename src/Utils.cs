/*
 * Static helpers for per-user database views. They build commands on the provider's shared
 * connection and transaction, derive view names from company, user and group numbers, and drop
 * those views. They also track which users are flagged for view regeneration and cache column
 * lists, lookup dictionaries and a validation checker in static fields. That static state is
 * process-wide, so the Load and Register methods must run before the members that read it:
 * GetBaseTableFields needs LoadBaseTableFields, the lookup properties need LoadSpecialTabeller,
 * and IsValid stays permissive until RegisterValidation. Queries are executed directly, so the
 * provider's connection must already be open.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;

namespace Cydemex.TalroZa.Server.Acl
{
	public class Utils
	{
		public const String STR_BaseTable = "BA_FTG_PERS";

        private static List<String> lstBaseTableColumns;
    	private static List<String> lstDisplayColumns;
                          
		private static ValidationChecker validationChecker;
		private static String strDisplayFields;
		private static String strBaseTablefields;
        
        /// <summary>
        /// Lookup tables filled by LoadSpecialTabeller, each mapping a text value to its numeric
        /// id; they stay null until that call.
        /// </summary>
        private static Dictionary<String,int> dictAnstformVarden;
        private static Dictionary<String, int> dictKategoriVarden;
        private static Dictionary<String, int> dictArbtidartVarden;
        private static Dictionary<String, int> dictUtbetintensVarden;
        
        /// <summary>
        /// Every command shares the provider's connection and transaction, so it joins whatever
        /// transaction the holder carries. A CommandTimeout of 0 means no client-side time limit in
        /// ADO.NET, so long statements are never cut off.
        /// </summary>
        public static IDbCommand GetNewCommand(IDbConnectionStateProvider vygen, String commandText)
		{
            PrepareSql(commandText);
            IDbCommand cmd = vygen.ConnectionStateholder.Connection.CreateCommand();
			cmd.CommandText = commandText;
            cmd.Connection = vygen.ConnectionStateholder.Connection;
			cmd.Transaction = vygen.ConnectionStateholder.Transaction;
			cmd.CommandTimeout = 0;
			return cmd;

		}

        private static String PrepareSql(String sql)
        {
            return sql;
        }

		public static IDbCommand GetNewCommand(IDbConnectionStateProvider vygen)
		{
			return GetNewCommand(vygen,String.Empty);
		}

		/// <summary>
		/// Always builds a SqlDataAdapter whatever the command's provider, and only SelectCommand
		/// is set, so the adapter has no commands for writing changes back.
		/// </summary>
		public static IDbDataAdapter GetNewDataAdapter(IDbCommand command)
		{
            IDbDataAdapter da = new SqlDataAdapter();
			da.SelectCommand = command;
			return da;
		}


        /// <summary>
        /// Maps stored integers to the enum: -1, 1 and 2 get their matching members, and every
        /// other value, including 0, falls back to Ingen. Because the enum values equal these
        /// integers, CydemexBehorighetToInt reverses the mapping exactly: 2 gives Skriv, and Skriv
        /// gives 2.
        /// </summary>
        public static CydemexBehorighetsTyp IntToCydemexBehorighet(int value)
        {
            switch (value)
            {
                case -1:
                    return CydemexBehorighetsTyp.Detaljerad;
                case 1:
                    return CydemexBehorighetsTyp.Las;
                case 2:
                    return CydemexBehorighetsTyp.Skriv;
                default:
                    return CydemexBehorighetsTyp.Ingen;
            }
        }

        public static int CydemexBehorighetToInt(CydemexBehorighetsTyp value)
        {
            return (int)(value);
        }

        /// <summary>
        /// Only 1 maps to Intervall; 0 and any unknown value become Lista. The enum's numeric
        /// values match, so the cast in CydemexNyckelBegreppsTypToInt round-trips.
        /// </summary>
        public static CydemexNyckelBegreppsTyp IntToCydemexNyckelBegreppsTyp(int value)
        {
            switch (value)
            {
                case 1:
                    return CydemexNyckelBegreppsTyp.Intervall;
                default:
                case 0:
                    return CydemexNyckelBegreppsTyp.Lista;
            }
        }

        public static int CydemexNyckelBegreppsTypToInt(CydemexNyckelBegreppsTyp value)
        {
            return (int)(value);
        }

		public static List<String> GetViewNames(IDbConnectionStateProvider main)
		{
			List<String> lst = new List<string>();
            // In SQL Server LIKE, [_] matches a literal underscore, so this finds names that begin
            // VY_F_ and also contain A_, the shape GetVyName produces. Any object in SYSOBJECTS
            // with such a name is returned, not only views.
            string sql = @"SELECT NAME FROM SYSOBJECTS WHERE NAME LIKE 'VY[_]F[_]%A[_]%'";
			using(IDbCommand cmd = GetNewCommand(main,sql))
			{
				using(IDataReader dr = cmd.ExecuteReader())
				{
					while(dr.Read())
					{
						lst.Add(dr.GetString(0));
					}
				}
			}
			return lst;
		}

        public static String GetVyName(int ftgNr, int anv, CydemexVyTyp vyTyp)
        {
            // Passes -1 as the group, which only appears in the name for the AP view types.
            return GetVyName(ftgNr, anv, -1, vyTyp);
        }

        
        /// <summary>
        /// Example: ftgNr 5, anv 12 and anvGrp 3 give VY_F_5A_12 for AnvVy, VY_F_5A_12_0 for AnvVy0
        /// and VY_F_5A_12AP_3_1 for AnvVyAP1. An enum value outside the six cases yields an empty
        /// string.
        /// </summary>
        public static String GetVyName(int ftgNr, int anv, int anvGrp, CydemexVyTyp vyTyp)
        {
            switch (vyTyp)
            {
                case CydemexVyTyp.AnvVy0:
                    return String.Format("VY_F_{0}A_{1}_0", ftgNr, anv);
                case CydemexVyTyp.AnvVy1:
                    return String.Format("VY_F_{0}A_{1}_1", ftgNr, anv);
                case CydemexVyTyp.AnvVy:
                    return String.Format("VY_F_{0}A_{1}", ftgNr, anv);
                case CydemexVyTyp.AnvVyAP0:
                    return String.Format("VY_F_{0}A_{1}AP_{2}_0", ftgNr, anv, anvGrp);
                case CydemexVyTyp.AnvVyAP1:
                    return String.Format("VY_F_{0}A_{1}AP_{2}_1", ftgNr, anv, anvGrp);
                case CydemexVyTyp.AnvVyAP:
                    return String.Format("VY_F_{0}A_{1}AP_{2}", ftgNr, anv, anvGrp);

                default:
                    return String.Empty;
            }
        }
           
		/// <summary>
		/// Delete view
		/// </summary>
		public static void DeleteView(IDbConnectionStateProvider main,String name)
		{
			// The name is passed as a parameter and wrapped in QUOTENAME before the dynamic DROP
			// VIEW. The existence check limits the drop to views, so an absent name, or a table
			// with that name, is left alone without error.
			String sql = "if exists (select * from sysobjects where id = object_id(@name) and OBJECTPROPERTY(id, 'IsView') = 1) BEGIN DECLARE @stmt NVARCHAR(4000) SET @stmt = N'DROP VIEW ' + QUOTENAME(@name) EXEC(@stmt) END";
			using(IDbCommand cmd = GetNewCommand(main,sql))
			{
				cmd.Parameters.Add(new SqlParameter("name", name));
				cmd.ExecuteNonQuery();
			}
		}


        public static void LoadDisplayFields(IDbConnectionStateProvider main)
        {
            // sp_columns returns one row per column of the table for the given owner, with the
            // name in COLUMN_NAME; the list is replaced on each call, not appended to.
            String sql = String.Format("sp_columns N'{0}',N'alwar'", STR_BaseTable);
            lstDisplayColumns = new List<string>();
            using (IDbCommand cmd = GetNewCommand(main, sql))
            {
                using (IDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        lstDisplayColumns.Add(Convert.ToString(dr["COLUMN_NAME"]));
                    }
                }

            }
        }

       
        /// <summary>
        /// Fills the fixed key column list; this must run before GetBaseTableFields builds its
        /// string.
        /// </summary>
        public static void LoadBaseTableFields()
        {
            lstBaseTableColumns = new List<string>();
            lstBaseTableColumns.Add("FTG_NR");
            lstBaseTableColumns.Add("P_ID");
        }
        

        /// <summary>
		/// Returns a commaseparated string with corcerning columns
		/// </summary>
		/// <returns>The basetables columnnames separated with commas</returns>
		public static String GetBaseTableFields()
		{
            // The joined string is cached on first use, so later changes to lstBaseTableColumns
            // are not reflected.
            if (!String.IsNullOrEmpty(strBaseTablefields))
				return strBaseTablefields;

            StringBuilder sb = new StringBuilder();
            foreach (String s in lstBaseTableColumns)
                sb.AppendFormat("{0},", s);
            
			// Drops the trailing comma, so FTG_NR and P_ID join to FTG_NR,P_ID. With an empty list
			// this becomes Remove(-1, 1) and throws ArgumentOutOfRangeException.
			sb.Remove(sb.Length - 1,1);

			strBaseTablefields =  sb.ToString();
            return strBaseTablefields;
		}


		/// <summary>
		/// Returns a commaseparated string with concerning columnnames
		/// </summary>
		/// <param name="main">Maindbconnection</param>
		/// <returns>The displaycolumns columnnames separated with commas</returns>
		public static String GetDisplayfields(IDbConnectionStateProvider main)
		{
			return GetDisplayfields(main,String.Empty);
		}
        /// <summary>
		/// Returns a commaseparated string with concerning columnnames
		/// </summary>
		/// <param name="main">Maindbconnection</param>
		/// <returns>The displaycolumns columnnames separated with commas</returns>
        public static String GetDisplayfields(IDbConnectionStateProvider main, String alias)
        {
            // Columns are read from the database only while strDisplayFields is empty. Later calls
            // therefore reuse the list loaded by the first call, even though the string itself is
            // rebuilt on every call.
            if (String.IsNullOrEmpty(strDisplayFields))
                LoadDisplayFields(main);
            // Normalizes the alias, so both p and p. give p.A,p.B for columns A and B; an empty
            // alias gives A,B.
            if (!String.IsNullOrEmpty(alias) && !alias.EndsWith("."))
                alias += ".";
            StringBuilder sb = new StringBuilder();
            foreach (String s in DisplayFields)
                sb.AppendFormat("{0}{1},",alias, s);
            sb.Remove(sb.Length - 1, 1);

            strDisplayFields = sb.ToString();
            return strDisplayFields;
        }

        public static List<String> DisplayFields { get { return lstDisplayColumns; } }
        public static List<String> BaseTableFields { get { return lstBaseTableColumns; } }

		/// <summary>
		/// Kollar om det finns låsta vygen som fortfarande är aktiva
		/// </summary>
		public static Boolean DirtyViewsExists(IDbConnectionStateProvider main)
		{
            // Adds the number of users flagged SKAPA_VY='J' to the number of user rows in
            // ACL_BESTALLNING. COUNT never returns NULL, so the sum is always a number, and a row
            // in either place makes the result true.
            StringBuilder sql = new StringBuilder(100);
             sql.AppendLine("DECLARE @NOF1 INT");
            sql.AppendLine("DECLARE @NOF2 INT");


            sql.AppendLine("SELECT @NOF1=  COUNT(LOP_NR_ANV)  FROM BA_ANV WHERE SKAPA_VY='J'");
            sql.AppendLine("SELECT @NOF2= COUNT(LOP_NR_ANV) FROM ACL_BESTALLNING");
            sql.AppendLine("SELECT @NOF1 + @NOF2 AS ANTAL");


            using (IDbCommand cmd = GetNewCommand(main, sql.ToString()))
            {
                Int32 antal = Convert.ToInt32(cmd.ExecuteScalar());
                if (antal > 0)
                    return true;	

            }
            return false;
			
		}

		public static List<int> GetDirtyUsers(IDbConnectionStateProvider main)
		{
			// UNION removes duplicates, so a user flagged in BA_ANV who is also present in
			// ACL_BESTALLNING is returned once.
			String sql = "SELECT LOP_NR_ANV FROM BA_ANV WHERE SKAPA_VY='J' UNION SELECT DISTINCT LOP_NR_ANV FROM ACL_BESTALLNING";
			List<int> lstUsersInDirtyViewList = new List<int>();
			using(IDbCommand cmd = GetNewCommand(main, sql))
			{
				using(IDataReader dr = cmd.ExecuteReader())
				{
					while(dr.Read())
					{
						lstUsersInDirtyViewList.Add(dr.GetInt32(0));
					}
				}
			}
			return lstUsersInDirtyViewList;
		}



		/// <summary>
		/// Nollställer dirty view för alla användare som saknar foretag
		/// </summary>
		public static void ClearDirtyViewForUsersWithoutCompany(IDbConnectionStateProvider main)
		{
            StringBuilder sql = new StringBuilder();
			// Clears the flag only for users who have no BA_FTG_ANV_ANVGRP row and no link to a
			// person profile flagged SKAPA_VY='J'; users with either keep their current value.
			sql.AppendFormat("UPDATE BA_ANV SET SKAPA_VY='N' ");
            sql.AppendFormat("WHERE (lop_nr_anv not in (select lop_nr_anv from  BA_FTG_ANV_ANVGRP))");
            sql.AppendFormat("AND (lop_nr_anv not in (select lop_nr_anv from  BA_PERSONPROFIL_ANV ");
            sql.AppendFormat("INNER JOIN BA_PERSONPROFIL ");
            sql.AppendFormat("ON BA_PERSONPROFIL_ANV.LOP_NR_PERSONPROFIL = BA_PERSONPROFIL.LOP_NR_PERSONPROFIL ");
            sql.AppendFormat("WHERE SKAPA_VY='J'\t))");
			using(IDbCommand cmd = GetNewCommand(main,sql.ToString()))
			{
				cmd.ExecuteNonQuery();
			}
		}

        /// <summary>
        /// Slå av eller på dirty för alla användare
        /// </summary>
        public static void ToggleDirtyViews(IDbConnectionStateProvider main, bool shouldCreate)
        {
            ToggleDirtyViews(main, shouldCreate, true, -1);
        }

        public static void ToggleDirtyView(IDbConnectionStateProvider main, bool shouldCreate, int lopNrAnv)
        {
            ToggleDirtyViews(main, shouldCreate, false, lopNrAnv);
        }

        /// <summary>
        /// With all set, the UPDATE has no WHERE clause and lopNrAnv is ignored, which is why the
        /// all-users overload passes -1. Otherwise only the row with that user number changes.
        /// </summary>
        private static void ToggleDirtyViews(IDbConnectionStateProvider main, bool shouldCreate, bool all, int lopNrAnv)
        {
            StringBuilder sb = new StringBuilder();
            // The flag is stored as J or N, the same values the dirty-view queries above test.
            char b = shouldCreate ? 'J' : 'N' ;
            sb.AppendFormat("UPDATE BA_ANV SET SKAPA_VY=@toggle ");
            if (!all)
            {
                sb.AppendFormat("WHERE LOP_NR_ANV=@lopNrAnv");
            }
            using (IDbCommand cmd = GetNewCommand(main, sb.ToString()))
            {
                cmd.Parameters.Add(new SqlParameter("toggle", b));
                if (!all)
                {
                    cmd.Parameters.Add(new SqlParameter("lopNrAnv", lopNrAnv));
                }
                cmd.ExecuteNonQuery();
            }
        }



        /// <summary>
        /// Method to drop all kinds of views for single user
        /// </summary>
        /// <param name="main">Database connection</param>
        /// <param name="ftgNr">ftgNr</param>
        /// <param name="lopNrAnv">lopnr user</param>
        public static void DropUserViews(IDbConnectionStateProvider main, int ftgNr, int lopNrAnv)
        {
            // Drops the three non-AP views first; DeleteView does nothing for a name that does not
            // exist, so a user who lacks some of these views causes no error.
            DeleteView(main, Utils.GetVyName(ftgNr, lopNrAnv, CydemexVyTyp.AnvVy));
            DeleteView(main, Utils.GetVyName(ftgNr, lopNrAnv, CydemexVyTyp.AnvVy0));
            DeleteView(main, Utils.GetVyName(ftgNr, lopNrAnv, CydemexVyTyp.AnvVy1));
            StringBuilder sql = new StringBuilder();
            // Finds every group of this user in this company that is linked to an existing person
            // profile; each group number then names a set of AP views.
            sql.AppendFormat("SELECT AG.LOP_NR_ANVGRP FROM BA_FTG_ANV_ANVGRP FAG,BA_ANVGRP AG, BA_PERSONPROFIL PP {0}", Environment.NewLine);
            sql.AppendFormat("WHERE FAG.LOP_NR_ANVGRP=AG.LOP_NR_ANVGRP AND {0}",Environment.NewLine);
            sql.AppendFormat("AG.LOP_NR_PERSONPROFIL=PP.LOP_NR_PERSONPROFIL {0}", Environment.NewLine);
            sql.AppendFormat("AND FAG.FTG_NR=@ftgNr AND FAG.LOP_NR_ANV=@lopNrAnv");

            List<int> lstAnvGrp = new List<int>();
            using(IDbCommand cmd = GetNewCommand(main, sql.ToString()))
            {
                cmd.Parameters.Add(new SqlParameter("ftgNr", ftgNr));
                cmd.Parameters.Add(new SqlParameter("lopNrAnv", lopNrAnv));
                using(IDataReader dr = cmd.ExecuteReader())
                {
                    while(dr.Read())
                    {
                        lstAnvGrp.Add(Convert.ToInt32(dr["LOP_NR_ANVGRP"]));
                    }
                }
            }
            // The views are dropped after the reader is closed, because DeleteView runs its own
            // command on the same connection.
            foreach (int lopNrAnvGrp in lstAnvGrp)
            {
                DropAPViews(main, ftgNr, lopNrAnv, lopNrAnvGrp);
            }


        }

        /// <summary>
        /// The last argument is used as the group number in the AP view names: 5, 12 and 3 drop
        /// VY_F_5A_12AP_3 and its _0 and _1 forms.
        /// </summary>
        public static void DropAPViews(IDbConnectionStateProvider main,int ftgNr, int lopNrAnv, int lopNrAnvProf)
        {

            DeleteView(main, Utils.GetVyName(ftgNr, lopNrAnv, lopNrAnvProf, CydemexVyTyp.AnvVyAP));
            DeleteView(main, Utils.GetVyName(ftgNr, lopNrAnv, lopNrAnvProf, CydemexVyTyp.AnvVyAP0));
            DeleteView(main, Utils.GetVyName(ftgNr, lopNrAnv, lopNrAnvProf, CydemexVyTyp.AnvVyAP1));
            
        }

        /// <summary>Remove all duplicate elements from a List.</summary> 
        public static List<T> RemoveDuplicates<T>(List<T> inputList) 
        { 
        	// Keeps the first occurrence of each value in its original order, comparing with
        	// Equals through List.Contains, so the cost grows with the square of the list length.
        	// Example: 3,1,3,2,1 gives 3,1,2.
        	List<T> result = new List<T>();  
	        foreach (T x in inputList) 
	        { 
		        if (!result.Contains(x)) 
			        result.Add(x);
	        }
	    	return result; 
        } 

        public static String ListToCommaSeparated<T>(List<T> inputList)
        {
            StringBuilder sb = new StringBuilder();
            foreach (T x in inputList)
            {
                // A null element throws NullReferenceException here. An empty list skips the loop
                // and returns an empty string because of the length check below.
                sb.Append(x.ToString() + ",");
            }
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        public static int ExecuteQuery(IDbConnectionStateProvider main, String query)
        {
            // Sets the session options on the shared connection before running the query; they
            // stay in force for later commands on that connection as well.
            SetSqlOptions(main);
            using (IDbCommand cmd = GetNewCommand(main, query))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(IDbConnectionStateProvider main, String query)
        {
            SetSqlOptions(main);
            using (IDbCommand cmd = GetNewCommand(main, query))
            {
                return cmd.ExecuteScalar();
            }
        }

        public static void SetSqlOptions(IDbConnectionStateProvider main)
        {
            // QUOTED_IDENTIFIER OFF lets double quotes delimit string literals, and ANSI_NULLS OFF
            // makes = NULL comparisons match nulls, so queries run through ExecuteQuery and
            // ExecuteScalar are parsed under those rules. The second statement reuses the same
            // command object after its text is reset.
            string sql = "SET QUOTED_IDENTIFIER OFF";
            using (IDbCommand cmd = GetNewCommand(main, sql))
            {
                cmd.ExecuteNonQuery();
                cmd.CommandText = PrepareSql("SET ANSI_NULLS OFF");
                cmd.ExecuteNonQuery();
            }
        }


        public static int ExecuteQuery(IDbConnectionStateProvider main, StringBuilder query)
        {
            return ExecuteQuery(main, query.ToString());
        }

        public static void LoadSpecialTabeller(IDbConnectionStateProvider main)
        {
            LoadKatArbTidUtbTab(main, out dictKategoriVarden, "VY_COMBO_KATEGORI", "KATEGORI", "KATEGORI_TXT");
            LoadKatArbTidUtbTab(main, out dictArbtidartVarden, "VY_COMBO_ARBTIDART", "ARBETSTIDART", "ARBTIDART_TXT");
            LoadKatArbTidUtbTab(main, out dictAnstformVarden, "VY_COMBO_ANSTFORM", "ANSTALLNINGSFORM", "ANSTFORM_TXT");
            LoadKatArbTidUtbTab(main, out dictUtbetintensVarden, "VY_COMBO_UTBETINTENS", "UTBETALNINGSINTENSITET", "UTBETINTENS_TXT");

        }

        private static void LoadKatArbTidUtbTab(IDbConnectionStateProvider main, out Dictionary<String, int> dict, string table, string idColumn, string valueColumn)
        {
            dict = new Dictionary<string, int>();
            // The text column is selected first, so index 0 is the key and index 1 is the id.
            // Table and column names are formatted straight into the SQL.
            string sql = String.Format("SELECT {0},{1} FROM {2}", valueColumn, idColumn, table);
            using (IDbCommand cmd = GetNewCommand(main, sql))
            {
                using (IDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Dictionary.Add throws ArgumentException if two rows share the same text,
                        // and GetString or GetInt32 throws on a NULL value.
                        dict.Add(dr.GetString(0), dr.GetInt32(1));
                    }
                }

            }


        }

        public static Dictionary<String, int> AnstformVarden { get { return dictAnstformVarden; } }
        public static Dictionary<String, int> KategoriVarden { get { return dictKategoriVarden; } }
        public static Dictionary<String, int> ArbtidartVarden { get { return dictArbtidartVarden; } }
        public static Dictionary<String, int> UtbetintensVarden { get { return dictUtbetintensVarden; } }


		/// <summary>
		/// Sätter igång en ny validering
		/// </summary>
		public static void RegisterValidation(IDbConnectionStateProvider main)
		{
            // Replaces any earlier checker and loads its rows at once, so IsValid and
            // IsValidAsText answer from a snapshot taken at this moment.
            validationChecker = new ValidationChecker(main);
            validationChecker.LoadValidationRows();
		}

		public static Boolean IsValid(int ftgnr, int lopnranv)
		{
			// Without a registered checker every user counts as valid, and IsValidAsText returns
			// an empty string.
			if (validationChecker == null)
				return true;
			return validationChecker.IsComplete(ftgnr, lopnranv);
		}

		public static String IsValidAsText (int ftgnr, int lopnranv)
		{
			if (validationChecker == null)
				return String.Empty;
			return validationChecker.GetMissingDetailsText(ftgnr, lopnranv);
		}

		public static void DeRegisterValidation()
		{
			validationChecker = null;
		}


		public static Boolean AvvecklaVyer(IDbConnectionStateProvider main)
		{
            String sql = "SELECT AVVECKLA_VY FROM BA_TALROZA";
            using (IDbCommand cmd = GetNewCommand(main, sql))
            {
                // Reads the first row only. With no rows, ExecuteScalar returns null,
                // Convert.ToInt32 turns that into 0, and the result is false.
                return (Convert.ToInt32(cmd.ExecuteScalar()) == 1); 
            }
		}

        /// <summary>
        /// Example: CREATE VIEW VY_F_5A_12 AS SELECT * FROM VY_F_5A_12_1, with innerViewSql SELECT
        /// x, gives the name VY_F_5A_12 and the SQL SELECT * FROM (SELECT x). Keywords are found
        /// case-insensitively through the upper-cased copy, but the name and body are cut from the
        /// original text.
        /// </summary>
        public static ViewInformation ExtractViewInformation(String createViewStatement, Boolean isAP, string innerViewSql, bool isEnskildAnvandare)
        {
            String createViewKeyword = "CREATE VIEW ";
            String upperStatement = createViewStatement.ToUpper();
            int createViewPos = upperStatement.IndexOf(createViewKeyword);
            int viewStartPos = createViewPos + createViewKeyword.Length;
            //sök efter space efter namnet
            int endOfViewname = upperStatement.IndexOf(" ", viewStartPos);
            String viewName = createViewStatement.Substring(viewStartPos, endOfViewname - viewStartPos);

            int startOfViewStatement = upperStatement.IndexOf(" AS", endOfViewname);
            // Skips four characters: the space, AS, and the one character after it.
            String innerStatement = createViewStatement.Substring(startOfViewStatement + 4);


            int startOfRecursion = innerStatement.IndexOf(viewName);
            if (startOfRecursion > -1)
            {
                // Only the _1 view is inlined as a derived table; other mentions of the view name
                // are left unchanged.
                innerStatement = innerStatement.Replace(string.Format("{0}_1",viewName), String.Format("({0})",innerViewSql));
            }


            return new ViewInformation(viewName, isEnskildAnvandare, innerStatement);
        }




	}
}
