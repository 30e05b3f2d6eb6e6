/*
 * A list of ViewInformation objects, with helpers that build base and AP view names from company,
 * user and group numbers in the same format Utils.GetVyName uses, and that create ViewInformation
 * objects from those names.
 */
using System;
using System.Collections.Generic;

namespace Cydemex.TalroZa.Server.Acl
{
    /// <summary>
    /// DatabaseViewList.
    /// </summary>
    public class ViewInformationList : List<ViewInformation>
    {

        public ViewInformationList()
        {
        }

        /// <summary>
        /// Returns true only for base and AP view names. VY_F_5A_12 and VY_F_5A_12AP_3 pass;
        /// VY_F_5A_12_0 fails on its 0 indicator; VY_F_5A_12AP_3_1 fails because it splits into six
        /// parts; any name with the legacy suffix fails.
        /// </summary>
        private Boolean IsInternalView(string viewName)
        {
            if (viewName.IndexOf(ViewInformation.LegacySuffix) > -1)
                return false;

            string[] viewParts = viewName.Split('_');
            if (viewParts.GetLength(0) == 6)
                return false;

            bool isAP = (viewName.IndexOf("AP") >= 0);
            string indicator = viewParts[viewParts.GetLength(0) - 1];
            return (isAP || (!(indicator == "0") && !(indicator == "1")));

        }


        protected ViewInformation GetDatabaseViewObject(string viewName, bool isEnskildAnvandare)
        {
            
                
            return new ViewInformation(viewName, isEnskildAnvandare);
        }

        protected ViewInformation GetDatabaseViewObject(int ftg_nr, int lop_nr_anv, int lop_nr_anvgrp, bool isEnskildAnvandare)
        {
            return GetDatabaseViewObject(GetViewName(ftg_nr, lop_nr_anv, lop_nr_anvgrp),isEnskildAnvandare);
        }



        public static string GetViewName(int ftgnr, int lopnranv, int lopnranvgrp)
        {
            // A group number of zero or below gives the plain user view name.
            if (lopnranvgrp > 0)
                return string.Format(@"VY_F_{0}A_{1}AP_{2}", ftgnr, lopnranv, lopnranvgrp);

            return string.Format(@"VY_F_{0}A_{1}", ftgnr, lopnranv);
        }

        public static string GetViewName(int ftgnr, int lopnranv)
        {
            return GetViewName(ftgnr, lopnranv, 0);
        }
    }
}
