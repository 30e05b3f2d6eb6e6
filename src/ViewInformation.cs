/*
 * Describes one per-user database view: its name, an optional SQL body, and the user, group and
 * company numbers parsed back out of a name of the form VY_F_{company}A_{user} or
 * VY_F_{company}A_{user}AP_{group}. Those numbers form Key, which identifies the view
 * independently of its body. The class can also fetch the view's stored definition through
 * sp_helptext to tell whether it refers to the ACL table or functions. It also supplies the name
 * carrying the legacy suffix.
 */
using System;
using Cydemex.TalroZa.Server.Acl.Acl;
using System.Data;
using System.Text;


namespace Cydemex.TalroZa.Server.Acl
{
    /// <summary>
    /// DatabaseView.
    /// </summary>
    public class ViewInformation
    {
         string name;
         string sql;
        int lop_nr_anv;
        int lop_nr_anvgrp;
        int ftg_nr;
        string key;
        Boolean _isEnskild;
        Boolean _isDeleted;

        public ViewInformation()
        {
        }


        /// <summary>
        /// Parsing runs here, so a name in a different shape makes Convert.ToInt32 throw. For
        /// example, VY_F_5A_12AP_3 gives user 12, group 3, company 5 and Key 12|3|5, while
        /// VY_F_5A_12 gives group 0 and Key 12|0|5.
        /// </summary>
        public ViewInformation(string name, bool isEnskildAnvandare)
        {
            
            this.name = name;
            sql = null;
            Extract(name, out lop_nr_anv, out lop_nr_anvgrp, out ftg_nr);
            key = string.Format("{0}|{1}|{2}", lop_nr_anv, lop_nr_anvgrp, ftg_nr);
            _isEnskild = isEnskildAnvandare;
        }

        /// <summary>
        /// Sql stays null only through the two-argument constructor, and that is what IsEmpty
        /// tests.
        /// </summary>
        public ViewInformation(string name, bool isEnskildAnvandare, string sql)
            : this(name, isEnskildAnvandare)
            
        {
            this.sql = sql;

            
        }

        public static string AclTableName
        {
            get
            {
                return "ACL";
            }
        }

        

        public static string AclFunctionName
        {
            get
            {
                return "fniGetAcl";
            }
        }

        public static string AclWideFunctionName
        {
            get
            {
                return "fniGetAclWide";
            }
        }

        public static string LegacySuffix
        {
            get
            {
                return "_LEGACY";
            }
        }

        public String Name
        {
            get { return name; }
        }
        public String Sql
        {
            get { return sql; }
        }
        public int Lop_Nr_Anv
        {
            get { return lop_nr_anv; }
        }
        public int Lop_Nr_AnvGrp
        {
            get { return lop_nr_anvgrp; }
        }
        public int Ftg_Nr
        {
            get { return ftg_nr; }
        }
        public string Key
        {
            // The parameterless constructor leaves key null, so this returns an empty string for
            // such objects.
            get { return key == null ? string.Empty : key; }
        }
        public Boolean IsEmpty
        {
            get
            {
                // A deleted view never counts as empty, whatever its SQL.
                if (this.IsDeleted)
                    return false;
                return sql == null;
            }
        }

        public bool IsEnskildAnvandare
        {
            get { return _isEnskild; }
        }

        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { _isDeleted = value; }
        }


        public Boolean IsAclView(IDbConnection connection, IDbTransaction transaction)
        {
            string aclview = this.GetTextForView(connection, transaction);
            // These are plain case-sensitive substring tests: fniGetAclWide also contains
            // fniGetAcl, and any other text containing ACL, such as a longer table name, matches
            // too.
            return aclview.IndexOf(AclTableName) > -1 || aclview.IndexOf(AclFunctionName) > -1;
        }

        private String GetTextForView(IDbConnection connection, IDbTransaction transaction)
        {
            StringBuilder viewSql = new StringBuilder();
            using (IDbCommand cmd = AclDbHelper.CreateCommand(String.Empty, connection, transaction))
            {
                cmd.CommandTimeout = 0;
                // sp_helptext returns the stored definition split over several rows, which are
                // joined here with line breaks.
                cmd.CommandText = "sp_helptext";
                cmd.CommandType = CommandType.StoredProcedure;
                IDbDataParameter objName = cmd.CreateParameter();
                objName.ParameterName = "@objname";
                objName.Value = this.name;
                cmd.Parameters.Add(objName);
                using (IDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        viewSql.AppendLine(dr.GetString(0));
                    }
                }
            }
            return viewSql.ToString();
        }

        public String LegacyName
        {
            get
            {
                return name + LegacySuffix;
            }
        }

        private void Extract(String viewName, out int lop_nr_anv, out int lop_nr_anvgrp)
        {
            int ftg_nr = 0;
            Extract(viewName, out lop_nr_anv, out lop_nr_anvgrp, out ftg_nr);
        }


        /// <summary>
        /// Example for VY_F_5A_12AP_3: A_ is at index 6 and AP at 10, so the user is the text from
        /// index 8 to 10, which is 12. The group starts three characters after AP, giving 3, and
        /// the company lies between F_ and A_, giving 5. Without AP, the user runs to the end of
        /// the name.
        /// </summary>
        private void Extract(String viewName, out int lop_nr_anv, out int lop_nr_anvgrp, out int ftg_nr)
        {
            int endOfAv = viewName.IndexOf("A_");
            int beginOfAP = viewName.IndexOf("AP", endOfAv);
            bool isAp = (beginOfAP != -1);
            if (!isAp)
            {
                beginOfAP = viewName.Length;
            }
            lop_nr_anv = Convert.ToInt32(viewName.Substring(endOfAv + 2, beginOfAP - endOfAv - 2));
            lop_nr_anvgrp = 0;
            if (isAp)
            {
                beginOfAP = beginOfAP + 3;
                lop_nr_anvgrp = Convert.ToInt32(viewName.Substring(beginOfAP, viewName.Length - beginOfAP));
            }
            int beginFtg_Nr = viewName.IndexOf("F_");
            ftg_nr = Convert.ToInt32(viewName.Substring(beginFtg_Nr + 2, endOfAv - beginFtg_Nr - 2));

        }

    }
}
