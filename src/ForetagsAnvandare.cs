/*
 * Represents one user of a company and that user's groups, read as AnvandarProfil objects, and
 * passes view work down to them. LoadAnvandarProfiler fills the profile list and then has each
 * profile load its person profile, and the view methods expect that load to have run.
 * Kompabilitetslage decides the view path: mode 0 goes through GetViewInformation and any other
 * value through CreateViews. Both paths pass each profile the number of profiles not marked
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Cydemex.TalroZa.Server.Acl.BaseClasses;
using Cydemex.TalroZa.Common;
using System.Linq;

namespace Cydemex.TalroZa.Server.Acl
{
    public class ForetagsAnvandare
    {
        #region Medlemmar
        private Foretag _foretag;
        private int _pid;
        private int _lopNrAnv;
        private string _namn;
        private List<AnvandarProfil> _anvandarProfiler;
        /// <summary>
        /// Read from BA_ANV.KOMPABILITETSLAGE. This class only checks whether it is 0.
        /// </summary>
        private int _Kompabilitetslage;
        #endregion

        public ForetagsAnvandare(Foretag Foretag)
        {
            _foretag = Foretag;
            this._namn = string.Empty;
            _anvandarProfiler = new List<AnvandarProfil>();
        }

        public Foretag Foretag
        {
            get { return _foretag; }
            set { _foretag = value; }
        }

        public int Pid
        {
            get { return _pid; }
            set { _pid = value; }
        }

        public int LopNrAnv
        {
            get { return _lopNrAnv; }
            set { _lopNrAnv = value; }
        }

        public int Kompabilitetslage
        {
            get { return _Kompabilitetslage; }
            set { _Kompabilitetslage = value; }
        }

        /// <summary>
        /// Om true används den nya metoden att bygga vyerna menat för COREMOD 8. Ifall false används den gamla metoden som skapar och följer upp behörigheterna i DIGIBET.
        /// </summary>
        public bool KompabilitetByggAclVy
        {
            get
            {
                // For any value exactly one of the two flags is true: 0 sets this one, while 2 or
                // -1 set KompabilitetByggLegacyVy.
                return (this.Kompabilitetslage == 0);
            }
        }

        /// <summary>
        /// Om true används den gamla metoden att bygga vyerna som skapar och följer upp behörigheterna i DIGIBET lämplig för COREMOD 7 och tidigare.
        /// </summary>
        public bool KompabilitetByggLegacyVy
        {
            get
            {
                return (this.Kompabilitetslage != 0);
            }
        }

        public string Namn
        {
            get { return _namn; }
            set { _namn = value; }
        }

        public List<AnvandarProfil> AnvandarProfiler
        {
            get { return _anvandarProfiler; }
            set { _anvandarProfiler = value; }
        }


        public void LoadAnvandarProfiler()
        {
            // The list is replaced on each call. The first query half marks groups from
            // BA_FTG_ANV_ANVGRP with BORTTAGEN 0 and the second marks groups from ACL_BESTALLNING
            // with 1. Because that column differs, UNION keeps both rows for a group found in both
            // tables, giving one active and one deleted profile for it.
            _anvandarProfiler = new List<AnvandarProfil>();
            try
            {
                using (IDbCommand cmd = Utils.GetNewCommand(this.Foretag.Main))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("SELECT BFAA.LOP_NR_ANV,BA.LOP_NR_ANVGRP, LOP_NR_PERSONPROFIL, LOP_NR_PROGRAMPROFIL, NAMN, ENDAST_ENTRE, 0 AS BORTTAGEN {0}", Environment.NewLine);
                    sb.AppendFormat("FROM BA_ANVGRP BA, BA_FTG_ANV_ANVGRP BFAA{0}", Environment.NewLine);
                    sb.AppendFormat("WHERE BFAA.FTG_NR = @FtgNr {0}", Environment.NewLine);
                    sb.AppendFormat("{0}AND BFAA.LOP_NR_ANV = @LopNrAnv{1}", '\t', Environment.NewLine);
                    sb.AppendFormat("{0}AND BA.LOP_NR_ANVGRP = BFAA.LOP_NR_ANVGRP", Environment.NewLine);
                    sb.AppendFormat("{0}UNION{1}", Environment.NewLine, Environment.NewLine);
                    sb.AppendFormat("SELECT BFAA.LOP_NR_ANV,BA.LOP_NR_ANVGRP, LOP_NR_PERSONPROFIL, LOP_NR_PROGRAMPROFIL, NAMN, ENDAST_ENTRE, 1 AS BORTTAGEN {0}", Environment.NewLine);
                    sb.AppendFormat("FROM BA_ANVGRP BA, ACL_BESTALLNING BFAA{0}", Environment.NewLine);
                    sb.AppendFormat("WHERE BFAA.FTG_NR = @FtgNr {0}", Environment.NewLine);
                    sb.AppendFormat("{0}AND BFAA.LOP_NR_ANV = @LopNrAnv{1}", '\t', Environment.NewLine);
                    sb.AppendFormat("{0}AND BA.LOP_NR_ANVGRP = BFAA.LOP_NR_ANVGRP", Environment.NewLine);
                    cmd.CommandText = sb.ToString();
                    cmd.Parameters.Add(new SqlParameter("@FtgNr", Foretag.FtgNr));
                    cmd.Parameters.Add(new SqlParameter("@LopNrAnv", LopNrAnv));
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            AnvandarProfil anpro = new AnvandarProfil(this);
                            anpro.LopNrAnvProfil = rdr.GetInt32(rdr.GetOrdinal("LOP_NR_ANVGRP"));
                            anpro.LopNrPersonProfil = rdr.GetInt32(rdr.GetOrdinal("LOP_NR_PERSONPROFIL"));
                            anpro.LopNrProgramProfil = rdr.GetInt32(rdr.GetOrdinal("LOP_NR_PROGRAMPROFIL"));
                            anpro.Namn = rdr.GetString(rdr.GetOrdinal("NAMN"));
                            anpro.EndastEntre = rdr.GetBoolean(rdr.GetOrdinal("ENDAST_ENTRE"));
                            // BORTTAGEN is the constant 0 or 1 from the query, read as IsDeleted.
                            anpro.IsDeleted = Convert.ToBoolean(rdr.GetInt32(rdr.GetOrdinal("BORTTAGEN")));
                            this.AnvandarProfiler.Add(anpro);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                this.Foretag.Main.ForwardOnError("Fel vid inläsning av användarprofiler.", exp);
                throw exp;
            }
            // Person profiles load outside the try, so this method does not relay their errors.
            foreach (AnvandarProfil ap in this.AnvandarProfiler)
            {
                ap.LoadPersonProfil();
            }
        }

        /// <summary>
        /// Generera vyinformation för en enstaka av anv:s grupperingar. Används för att genrera enskild vy.
        /// </summary>
        /// <param name="viewInformationList"></param>
        /// <param name="lopnrAnvGrp"></param>
        /// <returns></returns>
        internal int GetViewInformationForProfileGroup(ViewInformationList viewInformationList, int lopnrAnvGrp)
        {
            int cnt = 0;
            if (AnvandarProfiler.Count > 0)
            {
                // Uses the first profile whose LOP_NR_ANVGRP equals the group and calls it with
                // true only. The active count passed still covers all of the user's profiles. An
                // unknown group gives 0.
                AnvandarProfil ap = AnvandarProfiler.Find(delegate(AnvandarProfil suspect) { return suspect.LopNrAnvProfil == lopnrAnvGrp; });
                if (ap != null)
                {
                    cnt += ap.CollectViewInformation(true, this.AktivaAnvandarProfiler.Count, viewInformationList);
                }
            }
            return cnt;
        }

        /// <summary>
        /// Built anew on each read from the profiles not marked deleted. Only its Count is used in
        /// this class.
        /// </summary>
        private List<AnvandarProfil> AktivaAnvandarProfiler
        {
            get
            {
                List<AnvandarProfil> aktivaProfiler = new List<AnvandarProfil>();
                aktivaProfiler.AddRange(AnvandarProfiler.FindAll(delegate(AnvandarProfil ap) { return !ap.IsDeleted; }));
                return aktivaProfiler;
            }
        }


        /// <summary>
        /// Generera vyinformation för alla anv:s grupperingar. Används för att genera sambehend.
        /// </summary>
        /// <param name="viewInformationList"></param>
        /// <returns></returns>
        internal int GetViewInformation(ViewInformationList viewInformationList)
        {
            int cnt = 0;
            if (AnvandarProfiler.Count > 0)
            {
                // Profile 0 is called once with false, then every profile, profile 0 included, is
                // called with true. A user with two profiles makes three calls, and a user with
                // none gives 0.
                cnt += AnvandarProfiler[0].CollectViewInformation(false, this.AktivaAnvandarProfiler.Count, viewInformationList);
                foreach (AnvandarProfil ap in AnvandarProfiler)
                {
                    cnt += ap.CollectViewInformation(true, this.AktivaAnvandarProfiler.Count, viewInformationList);
                }
            }
            return cnt;
        }

        public int CreateViews()
        {
            int returnProfiles = 0;
            if (AnvandarProfiler.Count > 0)
            {
                // Follows the same call pattern as GetViewInformation, using CreatePersonViews,
                // and sums the returned counts.
                returnProfiles += AnvandarProfiler[0].CreatePersonViews(false, this.AktivaAnvandarProfiler.Count);
                foreach (AnvandarProfil ap in AnvandarProfiler)
                {
                    returnProfiles += ap.CreatePersonViews(true, this.AktivaAnvandarProfiler.Count);
                }
            }
            return returnProfiles;
        }

        public List<int> ToIntList()
        {
            return new List<int>() { this.LopNrAnv };
        }

        /// <summary>
        /// Returns true as soon as one profile's person profile has type 'N', and false when there
        /// are no profiles. It reads PersonProfil on each profile, so it relies on
        /// LoadAnvandarProfiler having loaded them.
        /// </summary>
        public bool HarNormalPersProfil()
        {
            foreach (AnvandarProfil ap in AnvandarProfiler)
            {
                if (ap.PersonProfil.Typ == 'N')
                {
                    return true;
                }
            }
            return false;
        }

    }
}
