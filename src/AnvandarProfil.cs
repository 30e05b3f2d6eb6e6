using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Resources;

namespace Cydemex.TalroZa.Server.Acl
{
    /// <summary>
    /// Innehåller information om en personprofil kopplat till en Anvandarprofil
    /// </summary>
    public class AnvandarProfil : IEquatable<AnvandarProfil>
    {
        private int _LopNrAnvProfil;
        private ForetagsAnvandare _Anvandare;
        private bool _EndastEntre;
        private PersonProfil _PersProfil;
        private int _LopNrPersonProfil;
        private int _LopNrProgramProfil;
        private string _Namn;
        private bool _IsDeleted;

        public AnvandarProfil(ForetagsAnvandare Anvandare)
        {
            this._Anvandare = Anvandare;
            // Namn starts empty rather than null.
            this._Namn = string.Empty;
        }


        public int LopNrAnvProfil
        {
            get { return _LopNrAnvProfil; }
            set { _LopNrAnvProfil = value; }
        }


        public ForetagsAnvandare Anvandare
        {
            get { return _Anvandare; }
            set { _Anvandare = value; }
        }


        public bool EndastEntre
        {
            get { return _EndastEntre; }
            set { _EndastEntre = value; }
        }

        public bool IsDeleted
        {
            get { return _IsDeleted; }
            set { _IsDeleted = value; }
        }

        public PersonProfil PersonProfil
        {
            get { return _PersProfil; }
            set { _PersProfil = value; }
        }

        public int LopNrPersonProfil
        {
            get { return _LopNrPersonProfil; }
            set { _LopNrPersonProfil = value; }
        }

        public int LopNrProgramProfil
        {
            get { return _LopNrProgramProfil; }
            set { _LopNrProgramProfil = value; }
        }

        public string Namn
        {
            get { return _Namn; }
            set { _Namn = value; }

        }
        /// <summary>
        /// Läser in information om de personprofiler som är kopplat till aktuell anvandarprofil 
        /// </summary>
        public void LoadPersonProfil()
        {
            try
            {
                // 97 is only the initial capacity. The builder grows as needed.
                StringBuilder sqlcommand = new StringBuilder(97);

                sqlcommand.AppendFormat("SELECT LOP_NR_PERSONPROFIL, NAMN, BEHORIGHET, TYP, SKAPA_VY{0}", Environment.NewLine);
                sqlcommand.AppendFormat("FROM BA_PERSONPROFIL{0}", Environment.NewLine);
                sqlcommand.AppendFormat("WHERE LOP_NR_PERSONPROFIL = @LopNrPersonProfil");

                using (IDbCommand command = Utils.GetNewCommand(_Anvandare.Foretag.Main, sqlcommand.ToString()))
                {
                    command.Parameters.Add(new SqlParameter("@LopNrPersonProfil", _LopNrPersonProfil));

                    using (IDataReader reader = command.ExecuteReader())
                    {
                        // Exactly one row is expected for the number. If no row is returned, the
                        // typed reads below throw.
                        reader.Read();

                        _PersProfil = new PersonProfil(this);
                        _PersProfil.Namn = reader.GetString(reader.GetOrdinal("NAMN"));
                        _PersProfil.LopNrPersonProfil = reader.GetInt32(reader.GetOrdinal("LOP_NR_PERSONPROFIL"));
                        _PersProfil.Behorighet  = Utils.IntToCydemexBehorighet(reader.GetInt32(reader.GetOrdinal("BEHORIGHET")));
                        _PersProfil.Typ = Convert.ToChar(reader["TYP"]);
                        _PersProfil.SkapaVy = Convert.ToString(reader["SKAPA_VY"]) == "J";
                    }

                    // Called after the reader is disposed, so the connection has no open reader
                    // when the key load runs its own commands.
                    _PersProfil.LoadNyckel();
                }
            }
            catch (Exception ex)
            {
                _Anvandare.Foretag.Main.ForwardOnError("Fel vid inläsning av personprofil.", ex);
                // The error is reported through the main object before it is rethrown to the
                // caller.
                throw ex;
            }
        }

        /// <summary>
        /// Determine if Anvandarprofil is to be treated as deleted.
        /// 
        /// When not creating legacy views and a user profile no is given, the profile is never treated as deleted;
        /// otherwise IsDeleted is returned
        /// </summary>
        /// <param name="skapaLegacyVyer">If creating legacy views, determine if current profile is deleted</param>
        /// <param name="lopNrAnvProfil">The user profile no (current user)</param>
        /// <returns>True if anvprofil should be treated as deleted, false if not</returns>
        private bool IsAnvprofilConsideredDeleted(bool skapaLegacyVyer, int lopNrAnvProfil)
        {
            bool obsoleteProfile = IsDeleted;
	
            // Without legacy views, a non-zero profile number overrides IsDeleted with false. A
            // zero number keeps IsDeleted.
            if (!skapaLegacyVyer)
            {
                if (lopNrAnvProfil != 0)
                {
                    obsoleteProfile = false;
                }
            }

            return obsoleteProfile;
        }

        /// <summary>
        /// Get view-information from personprofile
        /// </summary>
        /// <param name="skapaLegacyVyer">create legacy-views?</param>
        /// <param name="lopNrAnvProfil">userprofile (in case of legacy-views) no</param>
        /// <param name="info">The viewinfolist to add to</param>
        /// <returns>Number of acl-views</returns>
        internal int CollectViewInformation(bool skapaLegacyVyer, int lopNrAnvProfil, ViewInformationList info)
        {
            return PersonProfil.GetViewInformation(skapaLegacyVyer, IsAnvprofilConsideredDeleted(skapaLegacyVyer, lopNrAnvProfil), info);

        }

        internal int CreatePersonViews(bool skapaLegacyVyer, int lopNrAnvProfil)
        {
            // Deleted profiles create no views and report a count of 0.
            if (IsAnvprofilConsideredDeleted(skapaLegacyVyer, lopNrAnvProfil))
            {
                return 0;
            }

            return PersonProfil.CreateViews(skapaLegacyVyer);
        }

        #region IEquatable<AnvandarProfil> Members

        /// <summary>
        /// Equality uses only LopNrAnvProfil, so two profiles with the same number are equal even
        /// if other fields differ. other must not be null.
        /// </summary>
        public bool Equals(AnvandarProfil other)
        {
            return this.LopNrAnvProfil == other.LopNrAnvProfil;
        }

        #endregion
    }
}
