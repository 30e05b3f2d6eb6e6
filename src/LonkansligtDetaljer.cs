/*
 * Holds one entry of a person profile, numbered by LopNrLonKansligt, with its
 * CydemexBehorighetsTyp and a list of Intervall bounds that starts empty.
 */
using System;
using System.Collections.Generic;

namespace Cydemex.TalroZa.Server.Acl
{
    public class LonkansligtDetaljer : IEquatable<LonkansligtDetaljer>
    {
        #region Medlemmar
        private PersonProfil _parentPersonProfil;
        private int _lopNrLonKansligt;
        private CydemexBehorighetsTyp _behorighet;
        private List<Intervall> _kolumner;
        #endregion

        #region Properties
        public LonkansligtDetaljer(PersonProfil ParentPersonProfil)
        {
            _parentPersonProfil = ParentPersonProfil;
            _kolumner = new List<Intervall>();
        }

        public PersonProfil ParentPersonProfil
        {
            get { return _parentPersonProfil; }
            set { _parentPersonProfil = value; }
        }

        public int LopNrLonKansligt
        {
            get { return _lopNrLonKansligt; }
            set { _lopNrLonKansligt = value; }
        }

        public CydemexBehorighetsTyp Behorighet
        {
            get { return _behorighet; }
            set { _behorighet = value; }
        }

        public List<Intervall> Kolumner
        {
            get { return _kolumner; }
            set { _kolumner = value; }
        }
        #endregion

        /// <summary>
        /// Two entries are equal when their LopNrLonKansligt match, whatever their Behorighet or
        /// Kolumner. Only this typed Equals is defined, so List.Contains uses it, while
        /// object.Equals still compares references. A null argument throws.
        /// </summary>
        public bool Equals(LonkansligtDetaljer other)
        {
            return this.LopNrLonKansligt == other.LopNrLonKansligt;
        }
    }
}
