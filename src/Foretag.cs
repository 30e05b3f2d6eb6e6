/*
 * Loads one company's reference value table and its users, and collects or creates access views
 * for those users. LoadAnvandare drives the load: it first resolves reference values into
 * ReferensVarden, then reads the users and has each one load its own profiles, so one call fills
 * the whole tree under this object. All database work goes through the provider held in Main,
 * which also relays info, warning and error messages. Two methods produce views and split the
 * valid users by compatibility mode: GetViewinformation handles mode 0 and CreateViews every other
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Cydemex.TalroZa.Server.Acl.BaseClasses;
using Cydemex.TalroZa.Common;
using System.Linq;

namespace Cydemex.TalroZa.Server.Acl
{
    /// <summary>
    /// One company and its users. FtgNr is the company condition in the user query and in the
    /// register-type lookup.
    /// </summary>
    public class Foretag
    {

        #region Medlemmar
        /// <summary>
        /// Maps each distinct VARDE text to its resolved value. It is null until LoadReferensVarde
        /// runs, holds ReferenceValue objects during that method's first pass and holds strings
        /// after the second.
        /// </summary>
        private Hashtable _referensVarde;
        private List<ForetagsAnvandare> _anvandare;
        /// <summary>
        /// Supplies the connection and transaction for every command built here and relays
        /// messages. The users reach the same provider through Foretag.Main.
        /// </summary>
        private IDbConnectionStateProviderWithMessageRelay _main;
        private int _ftgNr;
        private string _namn;
        #endregion

        public Foretag(IDbConnectionStateProviderWithMessageRelay Main, int FtgNr, string Namn)
        {
            _main = Main;
            _ftgNr = FtgNr;
            _namn = Namn;
            _anvandare = new List<ForetagsAnvandare>();
        }

        /// <summary>
        /// Leaves FtgNr at 0 and the reference table null. The caller sets FtgNr and Namn
        /// afterwards, and FtgNr must be set before LoadAnvandare, whose queries use it.
        /// </summary>
        public Foretag(IDbConnectionStateProviderWithMessageRelay Main)
        {
            _main = Main;
            _namn = string.Empty;
            _anvandare = new List<ForetagsAnvandare>();
        }

        public List<ForetagsAnvandare> Anvandare
        {
            get { return _anvandare; }
            set { _anvandare = value; }
        }

        public IDbConnectionStateProviderWithMessageRelay Main
        {
            get { return _main; }
            set { _main = value; }
        }

        public int FtgNr
        {
            get { return _ftgNr; }
            set { _ftgNr = value; }
        }

        /// <summary>
        /// Wraps FtgNr in a one-element list, the List&lt;int&gt; form that the filter parameters
        /// in this code take.
        /// </summary>
        public List<int> ToIntList()
        {
            return new List<int>() { _ftgNr };
        }

        public string Namn
        {
            get { return _namn; }
            set { _namn = value; }
        }

        /// <summary>
        /// Loads every user of the company, with no number filter.
        /// </summary>
        public void LoadAnvandare()
        {
            this.LoadAnvandare(null);
        }

        /// <summary>
        /// Reference values are loaded before the users. The user list is replaced rather than
        /// appended to, so a repeated call starts from scratch. A null lopNrAnv loads every user.
        /// An empty list loads none, but only after the reference values have been read and the old
        /// users cleared.
        /// </summary>
        public void LoadAnvandare(List<int> lopNrAnv)
        {
            _main.ForwardOnInfo("Läser in referensvärden till företag " + this.Namn);
            LoadReferensVarde();
            _main.ForwardOnInfo("Läser in användare till företag " + this.Namn);
            _anvandare = new List<ForetagsAnvandare>();
            try
            {
                if (lopNrAnv != null && lopNrAnv.Count == 0)
                {
                    return;
                }
                StringBuilder sb = new StringBuilder();
                // The two halves pick users linked to the company through BA_FTG_ANV_ANVGRP or
                // through ACL_BESTALLNING. All columns come from BA_ANV, so UNION keeps a user
                // linked both ways only once. The same IN filter is added to each half, and @FtgNr
                // is bound once for both.
                sb.AppendFormat("SELECT DISTINCT BA.LOP_NR_ANV, NAMN, BA.P_ID, BA.KOMPABILITETSLAGE FROM BA_FTG_ANV_ANVGRP BFAA, BA_ANV BA {0}", Environment.NewLine);
                sb.AppendFormat("WHERE FTG_NR = @FtgNr{0}", Environment.NewLine);
                sb.AppendFormat("AND BA.LOP_NR_ANV = BFAA.LOP_NR_ANV{0} ", Environment.NewLine);
                if (lopNrAnv != null && lopNrAnv.Count > 0)
                {
                    sb.AppendFormat("AND BA.LOP_NR_ANV IN ({0})", Utils.ListToCommaSeparated<int>(lopNrAnv));
                }
                sb.AppendLine("UNION");
                sb.AppendFormat("SELECT DISTINCT BA.LOP_NR_ANV, NAMN, BA.P_ID, BA.KOMPABILITETSLAGE FROM ACL_BESTALLNING ACLB, BA_ANV BA {0}", Environment.NewLine);
                sb.AppendFormat("WHERE FTG_NR = @FtgNr{0}", Environment.NewLine);
                sb.AppendFormat("AND BA.LOP_NR_ANV = ACLB.LOP_NR_ANV{0} ", Environment.NewLine);
                if (lopNrAnv != null && lopNrAnv.Count > 0)
                {
                    sb.AppendFormat("AND BA.LOP_NR_ANV IN ({0})", Utils.ListToCommaSeparated<int>(lopNrAnv));
                }
                using (IDbCommand cmd = Utils.GetNewCommand(_main, sb.ToString()))
                {
                    cmd.Parameters.Add(new SqlParameter("@FtgNr", FtgNr));
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            ForetagsAnvandare forAnv = new ForetagsAnvandare(this);
                            forAnv.LopNrAnv = rdr.GetInt32(rdr.GetOrdinal("LOP_NR_ANV"));
                            forAnv.Kompabilitetslage = rdr.GetInt32(rdr.GetOrdinal("KOMPABILITETSLAGE"));
                            if (!rdr.IsDBNull(rdr.GetOrdinal("P_ID")))
                            {
                                forAnv.Pid = rdr.GetInt32(rdr.GetOrdinal("P_ID"));
                            }
                            else
                            {
                                // A NULL P_ID is stored as -1.
                                forAnv.Pid = -1;
                            }
                            forAnv.Namn = rdr.GetString(rdr.GetOrdinal("NAMN"));
                            this.Anvandare.Add(forAnv);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Any failure in the query or the reading is relayed as an error and thrown again.
                // The users read up to that point stay in the list.
                _main.ForwardOnError("Fel vid inläsning av användare.", exp);
                throw exp;
            }
            // Profiles are loaded after the reader is closed and outside the try, so their
            // failures are not relayed here; LoadAnvandarProfiler relays and rethrows its own
            // errors.
            foreach (ForetagsAnvandare anv in this.Anvandare)
            {
                anv.LoadAnvandarProfiler();
            }
        }

        /// <summary>
        /// Hämta vyinformation för specificerat företagsant. Används för att generera en enstaka vy.
        /// </summary>
        /// <param name="viewInformationList"></param>
        /// <param name="lopnrAnv"></param>
        /// <param name="lopnrAnvGrp"></param>
        /// <returns></returns>
        public int GetViewinformation(ViewInformationList viewInformationList, int lopnrAnv, int lopnrAnvGrp)
        {
            // The user is searched only among the loaded users, and an unknown number gives 0.
            // Unlike the all-users path, this path checks neither Utils.IsValid nor the
            // compatibility mode.
            int cnt = 0;
            ForetagsAnvandare anvForetag = this.Anvandare.Find(delegate(ForetagsAnvandare suspect) { return suspect.LopNrAnv == lopnrAnv; });
            if (anvForetag != null)
            {
                // Group 0 gives all the user's views: the wide view and one for each group.
                cnt += lopnrAnvGrp == 0 ? anvForetag.GetViewInformation(viewInformationList) : anvForetag.GetViewInformationForProfileGroup(viewInformationList, lopnrAnvGrp);
            }

            return cnt;
        }

        /// <summary>
        /// Generera vyinformation för samtliga anv i företaget. Används för att generera sambehend.
        /// </summary>
        /// <param name="viewInformationList"></param>
        /// <returns></returns>
        public int GetViewinformation(ViewInformationList viewInformationList)
        {
            this.Main.ForwardOnInfo("Hämtar vyer till företaget " + this.Namn + ".");
            int cnt = 0;
            foreach (ForetagsAnvandare anv in this.Anvandare)
            {
                // A user failing Utils.IsValid is skipped with a warning carrying the text from
                // IsValidAsText. A valid user in a mode other than 0 is left to CreateViews. An
                // exception for one user is relayed and swallowed so the loop goes on; views
                // already added to the list stay there, but their count is not added.
                try
                {
                    if (Utils.IsValid(FtgNr, anv.LopNrAnv))
                    {
                        //om 0 så skall vyn byggas enligt den nya COREMOD 8
                        if (anv.KompabilitetByggAclVy)
                        {
                            cnt += anv.GetViewInformation(viewInformationList);
                        }
                    }
                    else
                    {
                        this.Main.ForwardOnWarn(Utils.IsValidAsText(FtgNr, anv.LopNrAnv), new Exception());
                    }
                }
                catch (Exception exp)
                {
                    this.Main.ForwardOnError(string.Format("Problem vid generering av behörighet för användare {0}", anv.LopNrAnv), exp);
                }
            }
            return cnt;
        }

        /// <summary>
        /// Bygger eventuella sambehends vyer
        /// </summary>
        /// <returns></returns>
        public int CreateViews()
        {
            this.Main.ForwardOnInfo("Skapar vyer till företaget " + this.Namn + ".");
            int cnt = 0;
            // Handles users whose mode is not 0, in the same pattern as the all-users collection.
            // There is no try here, so an exception from one user stops the loop and reaches the
            // caller.
            foreach (ForetagsAnvandare anv in this.Anvandare)
            {
                if (Utils.IsValid(FtgNr, anv.LopNrAnv))
                {
                    //om inte 0 så skall vyn byggas enligt den gamla logiken där behörigheterna läggs i digibet. (non COREMOD 8)
                    if (anv.KompabilitetByggLegacyVy)
                    {
                        cnt += anv.CreateViews();
                    }
                }
                else
                {
                    this.Main.ForwardOnWarn(Utils.IsValidAsText(FtgNr, anv.LopNrAnv), new Exception());
                }
            }
            return cnt;
        }

        public Hashtable ReferensVarden
        {
            get { return _referensVarde; }
        }

        /// <summary>
        /// Chooses how a stored text value becomes its reference value. BA_COMBO fields become a
        /// query on the matching combo view, and BA_FTG_PERS values are kept as they are. A table
        /// without a register-type column gives a query on that table, and a table with one is
        /// looked up at once. Single quotes are doubled, so it's is matched as 'it''s'.
        /// </summary>
        private ReferenceValue GetValueSource(string displayField, string refTable, string displayColumn, string regNrCol, string value)
        {
            StringBuilder query = new StringBuilder();
            if (refTable.Equals("BA_COMBO"))
            {
                if (displayField.Equals("ANSTALLNINGSFORM"))
                {
                    query.Append("SELECT ANSTALLNINGSFORM FROM VY_COMBO_ANSTFORM WHERE ANSTFORM_TXT = ");
                }
                else if (displayField.Equals("KATEGORI"))
                {
                    query.Append("SELECT KATEGORI FROM VY_COMBO_KATEGORI WHERE KATEGORI_TXT = ");
                }
                else if (displayField.Equals("ARBETSTIDART"))
                {
                    query.Append("SELECT ARBETSTIDART FROM VY_COMBO_ARBTIDART WHERE ARBTIDART_TXT = ");
                }                    
                else if (displayField.Equals("UTBETALNINGSINTENSITET"))
                {
                    query.Append("SELECT UTBETALNINGSINTENSITET FROM VY_COMBO_UTBETINTENS WHERE UTBETINTENS_TXT = ");
                }
                // For a BA_COMBO field other than the four named here, the query is empty and
                // only the quoted value is left as the command text.
                return new SqlReferenceValue(query.ToString() + "'" + value.Replace("'", "''") + "'");
            }
            else if (refTable.Equals("BA_FTG_PERS"))
            {
                return new LiteralReferenceValue(value);
            }
            else if (string.IsNullOrEmpty(regNrCol.Trim()))
            {
                // A NULL REG_NR_KOLUMN reaches this branch as an empty string, because
                // DBNull.ToString returns empty.
                query.AppendFormat("SELECT {0} FROM {1} WHERE {2} = ", displayField, refTable, displayColumn);
                return new SqlReferenceValue(query.ToString() + "'" + value.Replace("'", "''") + "'");
            }
            else
            {
                // Runs the lookup immediately and stores the integer as a literal, so a failed or
                // empty lookup is stored as the text -1.
                int result = GetRegnrTypFromReferensWhere(refTable, displayField, regNrCol, displayColumn, value);
                query.AppendFormat("SELECT {0}", result);
                return new LiteralReferenceValue(result.ToString());
            }
        }

        /// <summary>
        /// Slår upp ett referensvärde där registertypen för företaget ingår i villkoret.
        /// </summary>
        /// <param name="refTable">Referenstabellen</param>
        /// <param name="displayField">Den kolumn som skall returneras</param>
        /// <param name="regNrCol">Kolumnen för registertypen</param>
        /// <param name="displayColumn">Kolumnen med klartexten</param>
        /// <param name="value">Klartextvärdet som söks</param>
        /// <returns>Det funna värdet eller -1 vid fel</returns>
        private int GetRegnrTypFromReferensWhere(string refTable, string displayField, string regNrCol, string displayColumn, string value)
        {
            // The register type comes from BA_TABELL_FTG for this company, using the REG_NR that
            // ba_regnr_tabell lists for the table and register column. The matching row must carry
            // that type in regNrCol. Table and column names are written into the text, while the
            // searched value and the ba_regnr_tabell keys are bound as parameters.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("select {0} from {1} where {2} = @Varde AND {3} = (",
                displayField, refTable, displayColumn, regNrCol);
            sb.AppendFormat("SELECT reg_nr_typ FROM BA_TABELL_FTG WHERE FTG_NR={0} ", FtgNr);
            sb.Append("AND REG_NR = (select REG_NR from ba_regnr_tabell where tabellnamn = @Tabellnamn AND KOLUMNNAMN = @Kolumnnamn))");
            try
            {
                using (IDbCommand cmd = Utils.GetNewCommand(this.Main, sb.ToString()))
                {
                    cmd.Parameters.Add(new SqlParameter("@Varde", value));
                    cmd.Parameters.Add(new SqlParameter("@Tabellnamn", refTable));
                    cmd.Parameters.Add(new SqlParameter("@Kolumnnamn", regNrCol));
                    // ExecuteScalar returns null when no row matches, which gives -1.
                    object result = cmd.ExecuteScalar();
                    return result == null ? -1 : Convert.ToInt32(result);
                }
            }
            catch (Exception exp)
            {
                // Errors are relayed but not thrown, including a failed conversion of the result,
                // so the caller gets -1 and loading goes on.
                _main.ForwardOnError("Fel vid hämtning av registervärde.", exp);
            }
            return -1;
        }

        /// <summary>
        /// Returns null when Utils.ExecuteScalar gives null, and LoadReferensVarde drops the entry
        /// on that signal.
        /// </summary>
        private string GetReferensVardeFromCommand(string command)
        {
            object result = Utils.ExecuteScalar(Main, command);
            return result == null ? null : result.ToString();
        }

        /// <summary>
        /// Rebuilds the table in two passes. The first reads the keyword-bound values of N and S
        /// person profiles and records how each distinct VARDE is resolved. The second runs the
        /// recorded queries and replaces each entry with its string result. The rows are not
        /// limited to this company; only the register-type lookup uses FtgNr.
        /// </summary>
        public void LoadReferensVarde()
        {
            _referensVarde = new Hashtable();
            StringBuilder command = new StringBuilder(260);
            command.AppendFormat("SELECT DISTINCT BPD.VARDE, BPD.LOP_NR_NYCKELBEGREPP, BN.REF_TABELL, {0}",Environment.NewLine);
            command.AppendFormat("{0}BN.REF_KOLUMN, BN.REG_NR_KOLUMN, BN.REF_KLARTEXT, BN.REF_EXT{1}", '\t', Environment.NewLine);
            command.AppendFormat("FROM{0}BA_PERSONPROFIL_DETALJER BPD,{1}", '\t', Environment.NewLine);
            command.AppendFormat("{0}{0}BA_NYCKELBEGREPP BN{1},", '\t', Environment.NewLine);
            command.AppendFormat("{0}{0}BA_PERSONPROFIL BP{1}", '\t', Environment.NewLine);
            command.AppendFormat("WHERE BPD.LOP_NR_NYCKELBEGREPP = BN.LOP_NR_NYCKELBEGREPP");
            command.AppendFormat(" AND BP.LOP_NR_PERSONPROFIL = BPD.LOP_NR_PERSONPROFIL");
            command.AppendFormat("\tAND BP.TYP IN ('N','S')");
            using (IDbCommand cmd = Utils.GetNewCommand(this.Main, command.ToString()))
            {
                IDbDataAdapter da = Utils.GetNewDataAdapter(cmd);
                DataSet ds = new DataSet();
                da.Fill(ds);
                DataTable dt = ds.Tables[0];
                foreach (DataRow rw in dt.Rows)
                {
                    string varde = rw["VARDE"].ToString();
                    int nyckbegrLopnr = Convert.ToInt32(rw["LOP_NR_NYCKELBEGREPP"]);
                    string refTabell = rw["REF_TABELL"].ToString();
                    string refColumn = rw["REF_KOLUMN"].ToString();
                    string refRegnr = rw["REG_NR_KOLUMN"].ToString();
                    string refDisplay = rw["REF_KLARTEXT"].ToString();
                    string refExt = rw["REF_EXT"].ToString();
                    try
                    {
                        // The first row for a given VARDE decides its source, and later rows with
                        // the same text are skipped, even when they come from another reference
                        // table. A failure while choosing the source is ignored, so that value
                        // gets no entry.
                        if (!_referensVarde.ContainsKey(varde))
                        {
                            var vs = GetValueSource(refColumn, refTabell, refDisplay, refRegnr, varde);
                            _referensVarde.Add(varde, vs);
                        }
                    }
                    catch { }
                }
            }
            //nu tillämpa alla queries som är fråterstående.
            ArrayList keys = new ArrayList(_referensVarde.Keys);
            // The keys are copied first because the loop assigns and removes entries, which would
            // break an enumeration of the live Keys collection.
            for (int i = 0; i < keys.Count; i++)
            {
                string key = keys[i].ToString();
                var result = _referensVarde[key] as ReferenceValue;
                if (result is SqlReferenceValue)
                {
                    // A query that returns no row, such as a code given in place of its text,
                    // leaves the value as it is.
                    _referensVarde[key] = GetReferensVardeFromCommand(result.Value);
                    if (_referensVarde[key] == null)
                    {
                        _referensVarde.Remove(key);
                    }
                }
                else
                {
                    // Literal sources are unwrapped to their string, so after the loop every
                    // remaining entry is a string.
                    _referensVarde[key] = result.Value;
                }
            }
        }
    }
}
