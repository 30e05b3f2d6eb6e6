/*
 * Models one key-concept condition within a profile key and turns its stored values into a SQL
 * predicate fragment. The constructor starts it with an empty value list and an empty interval.
 * Typ, the reference fields and the numbers are then set, and LoadValues fills either ListVarde or
 * IntervallVarde, depending on Typ, from BA_PERSONPROFIL_DETALJER. ToString builds "col = v", "col
 * IN (...)" or a range comparison, passing each value through FormatValue. For BA_COMBO intervals
 * it can also expand the range into the matching codes via GetCodesInRange.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace Cydemex.TalroZa.Server.Acl
{
    public class NyckelBegrepp : IEquatable<NyckelBegrepp>, IComparable<NyckelBegrepp>
    {
        private Nyckel parentNyckel;
        private int lopNrNyckelBegrepp;
        private string klartext;
        private string refTabell;
        private string refKolumn;
        private string regNrKolumn;
        private string refKlartext;
        private string refExt;
        /// <summary>
        /// Compared against '0' and '1'. With '0', values are quoted once at the very end and an
        /// empty value also matches '' and ' '. With '1' on BA_COMBO, IN lists are sorted.
        /// </summary>
        private char dataTyp;
        /// <summary>
        /// A nonzero value on a BA_COMBO interval makes ToString expand the range into a list of
        /// integer codes instead of comparing bounds.
        /// </summary>
        private int dataTypAcl;
        private CydemexNyckelBegreppsTyp typ;
        /// <summary>
        /// Used only when Typ is Lista; IntervallVarde is used only when Typ is Intervall.
        /// </summary>
        private List<string> listVarde;
        private Intervall intervallVarde;

        public NyckelBegrepp(Nyckel parentNyckel)
        {
            this.parentNyckel = parentNyckel;
            // Pre-created so LoadValues and IsEmpty can read and set Min and Max without checking
            // for null.
            intervallVarde = new Intervall(string.Empty, string.Empty);
            listVarde = new List<string>();
        }

        public Nyckel ParentNyckel
        {
            get
            {
                return parentNyckel;
            }
            set
            {
                parentNyckel = value;
            }
        }

        public int LopNrNyckelBegrepp
        {
            get
            {
                return lopNrNyckelBegrepp;
            }
            set
            {
                lopNrNyckelBegrepp = value;
            }
        }

        public String Klartext
        {
            get
            {
                return klartext;
            }
            set
            {
                klartext = value;
            }
        }

        public String RefTabell
        {
            get
            {
                return refTabell;
            }
            set
            {
                refTabell = value;
            }
        }

        public String RefKolumn
        {
            get
            {
                return refKolumn;
            }
            set
            {
                refKolumn = value;
            }
        }

        public String RegNrKolumn
        {
            get
            {
                return regNrKolumn;
            }
            set
            {
                regNrKolumn = value;
            }
        }

        public String RefKlartext
        {
            get
            {
                return refKlartext;
            }
            set
            {
                refKlartext = value;
            }
        }

        public String RefExt
        {
            get
            {
                return refExt;
            }
            set
            {
                refExt = value;
            }
        }

        public char DataTyp
        {
            get
            {
                return dataTyp;
            }
            set
            {
                dataTyp = value;
            }
        }

        public int DataTypAcl
        {
            get
            {
                return dataTypAcl;
            }
            set
            {
                dataTypAcl = value;
            }
        }

        public CydemexNyckelBegreppsTyp Typ
        {
            get
            {
                return typ;
            }
            set
            {
                typ = value;
            }
        }

        public List<string> ListVarde
        {
            get
            {
                return listVarde;
            }
            set
            {
                listVarde = value;
            }
        }

        public Intervall IntervallVarde
        {
            get
            {
                return intervallVarde;
            }
            set
            {
                intervallVarde = value;
            }
        }

        /// <summary>
        /// An interval counts as empty only when both bounds are null or empty; every other type is
        /// empty when the list has no entries.
        /// </summary>
        public bool IsEmpty {
            get {
                if (Typ == CydemexNyckelBegreppsTyp.Intervall)
                    return string.IsNullOrEmpty(IntervallVarde.Min) && string.IsNullOrEmpty(IntervallVarde.Max);
                else
                    return ListVarde.Count == 0;
            }
        }

        // Hanterar referensvarden
        internal string FormatValue(string value, NyckelBegrepp nb)
        {
            // The company comes from this instance's parent chain, while the reference table and
            // data type come from nb.
            string val = string.Empty;

            // Values for BA_FTG_PERS skip the reference lookup. RefTabell must be non-null here.
            if (!nb.RefTabell.Equals("BA_FTG_PERS"))
            {
                Foretag foretag = ParentNyckel.ParentProfil.AnvandarProfil.Anvandare.Foretag;
                // Om vi har ett referensvarde, hämta det i.s.f. det vanliga varde som används.
                if (foretag.ReferensVarden.Contains(value))
                {
                    // A reference value is used unquoted for every data type except '0'. For '0'
                    // it gets wrapped in quotes below.
                    val = foretag.ReferensVarden[value].ToString();
                }
                else
                {
                    // Data type '0' is quoted once, at the end.
                    val = value == null ? value : value.Replace("'", "''");
                    if (nb.DataTyp != '0')
                        val = "'" + val + "'";
                }
            }
            else
            {   // Om vi har 'fritt val' registrenummer så ska vi inte gora nagra andringar pa varden.
                val = value == null ? value : value.Replace("'", "''");
                if (nb.DataTyp != '0')
                    val = "'" + val + "'";
            }

            // For '0' this is the only quoting step, so "O'Brien" also ends up as 'O''Brien', and
            // a reference value gets quoted too.
            if (nb.DataTyp == '0')
                return "'" + val + "'";

            return val;
        }

        // Hjalpmetod som returnerar alla kodvarden som faller inom ett 
        // visst intervall.
        internal static List<int> GetCodesInRange(int min, int max, NyckelBegrepp nb)
        {
            // RefKolumn must be one of the four names below; otherwise dic stays null when it is
            // enumerated.
            List<int> kodVarden = new List<int>();

            Dictionary<string, int> dic = null;
            // Hamta korrekt referens varden
            if (nb.RefKolumn.Equals("ANSTALLNINGSFORM"))
            {
                dic = Utils.AnstformVarden;
            }
            else if (nb.RefKolumn.Equals("KATEGORI"))
            {
                dic = Utils.KategoriVarden;
            }
            else if (nb.RefKolumn.Equals("ARBETSTIDART"))
            {
                dic = Utils.ArbtidartVarden;
            }
            else if (nb.RefKolumn.Equals("UTBETALNINGSINTENSITET"))
            {
                dic = Utils.UtbetintensVarden;
            }

            foreach (int val in dic.Values)
            {
                // Both bounds are inclusive: with min 2, max 4 and codes {1,2,3,5}, the result is
                // [2,3], in dictionary enumeration order.
                if (val >= min && val <= max)
                {
                    kodVarden.Add(val);
                }
            }
            return kodVarden;
        }

        public string Namn {
            get {
                // RefKolumn must be non-null. A blank or whitespace RefKolumn falls back to
                // RefKlartext, and a non-blank one is returned untrimmed.
                if (!string.IsNullOrEmpty(RefKolumn.Trim()))
                    return RefKolumn;
                else
                    return RefKlartext;
            }
        }

        public override string ToString()
        {
            // Chooses the column name the same way as Namn.
            string kolumnNamn = string.IsNullOrEmpty(RefKolumn.Trim()) ? RefKlartext : RefKolumn;

            StringBuilder s = new StringBuilder();
            
            if (Typ == CydemexNyckelBegreppsTyp.Lista)
            {
                // A single value becomes an equality test. An empty value becomes a NULL test,
                // which for DataTyp '0' also accepts '' and ' '.
                if (ListVarde.Count == 1)
                {
                    if (ListVarde[0] != string.Empty)
                    {
                        s.AppendFormat(kolumnNamn + " = {0}", FormatValue(ListVarde[0], this));
                    }
                    else
                    {
                        if (this.DataTyp == '0')
                            s.AppendFormat("({0} IS NULL OR {0} = '' OR {0} = ' ')", kolumnNamn);
                        else
                            s.Append(kolumnNamn + " IS NULL");
                    }
                }
                else
                {
                    List<string> varden = new List<string>();
                    foreach (string value in ListVarde)
                    {
                        // Null entries are dropped before formatting, but they still count in
                        // ListVarde.Count above.
                        if (value != null)
                            varden.Add(FormatValue(value, this));
                    }
                    // Sorts the already formatted strings, so quoted values are ordered including
                    // their quote characters.
                    if (ListVarde.Count > 0 && DataTyp == '1' && RefTabell.Equals("BA_COMBO"))
                        varden.Sort();
                    // Duplicates are removed after formatting, so different raw values that map to
                    // the same reference value collapse into one entry.
                    varden = Utils.RemoveDuplicates(varden);
                    s.Append(kolumnNamn + " IN (");
                    foreach (string value in varden)
                    {
                        // An empty formatted entry is expanded into NULL alternatives instead of
                        // an empty literal.
                        if (value != string.Empty)
                            s.AppendFormat("{0},", value);
                        else
                        {
                            if (DataTyp == '0')
                                s.Append("' ',NULL,'',");
                            else
                                s.Append("NULL,");
                        }
                    }
                    // Drops the trailing comma left by the last appended entry.
                    s.Remove(s.Length-1, 1);
                    s.Append(")");
                }
            }
            else if (Typ == CydemexNyckelBegreppsTyp.Intervall)
            {
                // Min and Max must parse as integers after trimming. Example: Min "2", Max "4"
                // with codes {1,2,3,5} gives "col IN (2,3)".
                if (RefTabell.Equals("BA_COMBO") && DataTypAcl != 0)
                {
                    List<int> varden = GetCodesInRange(Int32.Parse(IntervallVarde.Min.Trim()), Int32.Parse(IntervallVarde.Max.Trim()), this);
                    if (varden.Count > 0)
                    {
                        varden.Sort();
                        varden = Utils.RemoveDuplicates(varden);
                        s.Append(kolumnNamn + " IN (");
                        foreach (int i in varden)
                        {
                            s.AppendFormat("{0},", i);
                        }
                        s.Remove(s.Length - 1, 1);
                        s.Append(")");
                    }
                    else
                    {
                        // When no code falls in the range, the bounds are compared directly,
                        // quoted according to FormatValue.
                        s.AppendFormat("(({0} >= {1}) AND ({0} <= {2}))",
                                    kolumnNamn, FormatValue(IntervallVarde.Min, this), FormatValue(IntervallVarde.Max, this));
                    }
                }
                else
                {
                    // Example: DataTyp '1' with bounds A and C gives ((col >= 'A') AND (col <=
                    // 'C')).
                    s.AppendFormat("(({0} >= {1}) AND ({0} <= {2}))",
                                            kolumnNamn, FormatValue(IntervallVarde.Min, this), FormatValue(IntervallVarde.Max, this));
                }
            }
            // A Typ other than Lista or Intervall leaves the builder empty, so the result is an
            // empty string.
            return s.ToString();
        }

        /// <summary>
        /// Läser in nyckelbegreppets värde/värden från databasen.
        /// </summary>
        internal void LoadValues()
        {
            // Selects every stored VARDE for this profile, key and concept number. Parameters are
            // bound by name, so the order of the Add calls below does not matter.
            StringBuilder sb = new StringBuilder(145);
            sb.AppendFormat("SELECT VARDE{0}", Environment.NewLine);
            sb.AppendFormat("FROM alwar.BA_PERSONPROFIL_DETALJER BPD{0}", Environment.NewLine);
            sb.AppendFormat("WHERE{0}", Environment.NewLine);
            sb.AppendFormat("{0}BPD.LOP_NR_NYCKEL = @LopNrNyckel{1}", '\t', Environment.NewLine);
            sb.AppendFormat("{0}AND LOP_NR_NYCKELBEGREPP = @LopNrNyckelBegrepp", Environment.NewLine);
            sb.AppendFormat("{0}AND BPD.LOP_NR_PERSONPROFIL = @LopNrPP{1}", '\t', Environment.NewLine);

            // ParentNyckel, its ParentProfil and the user and company chain must all be set before
            // loading.
            using (IDbCommand cmdNyckelBegrepp = Utils.GetNewCommand(parentNyckel.ParentProfil.AnvandarProfil.Anvandare.Foretag.Main, sb.ToString()))
            {
                cmdNyckelBegrepp.Parameters.Add(new SqlParameter("@LopNrPP", ParentNyckel.ParentProfil.LopNrPersonProfil));
                cmdNyckelBegrepp.Parameters.Add(new SqlParameter("@LopNrNyckel", ParentNyckel.LopNrNyckel));
                cmdNyckelBegrepp.Parameters.Add(new SqlParameter("@LopNrNyckelBegrepp", LopNrNyckelBegrepp));
                using (IDataReader reader = cmdNyckelBegrepp.ExecuteReader())
                {
                    // Typ must be set before calling, since it alone decides how the rows are
                    // read.
                    if (Typ == CydemexNyckelBegreppsTyp.Intervall)
                    {	 // Hoppa direkt till read-fasen som skippar while-loopningen
                        // The first returned row becomes Min and the second becomes Max. A NULL
                        // value or a missing row leaves that bound as it was.
                        if (reader.Read() && (!reader.IsDBNull(0))) // lovligt. Respektive if-sats har <= 1 iteration.
                            IntervallVarde.Min = reader.GetString(0);
                        if (reader.Read() && (!reader.IsDBNull(0)))
                            IntervallVarde.Max = reader.GetString(0);
                    }
                    else
                    {
                        // Values are appended to whatever ListVarde already holds, and NULL rows
                        // are skipped.
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                                ListVarde.Add(reader.GetString(0));
                        }
                    }
                }
            }
        }

        public bool Equals(NyckelBegrepp other)
        {
            // Identity is the triple of concept number, key number and profile number; other and
            // both parent chains must be non-null.
            return (this.LopNrNyckelBegrepp == other.LopNrNyckelBegrepp &&
                this.ParentNyckel.LopNrNyckel == other.ParentNyckel.LopNrNyckel &&
                this.ParentNyckel.ParentProfil.LopNrPersonProfil == other.ParentNyckel.ParentProfil.LopNrPersonProfil);
        }

        public int CompareTo(NyckelBegrepp other)
        {
            // Orders by the display name from Namn using string.CompareTo, so RefKolumn or
            // RefKlartext decides the position.
            return Namn.CompareTo(other.Namn);
        }
    }
}
