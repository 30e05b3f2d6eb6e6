/*
 * Holds one key of a person profile, numbered by LopNrNyckel, with a name and a list of
 * NyckelBegrepp. The parent and the list reference are fixed at construction, while the list
 * contents can change through the getter.
 */
using System;
using System.Collections.Generic;

namespace Cydemex.TalroZa.Server.Acl
{
    public class Nyckel : IEquatable<Nyckel>
    {

        #region Medlemmar
        private PersonProfil _parentProfil;
        private int _lopNrNyckel;
        private string _namn;
        private List<NyckelBegrepp> _nyckelBegrepp;
        #endregion

        #region Properties
        public Nyckel(PersonProfil ParentProfil)
        {
            _parentProfil = ParentProfil;
            _nyckelBegrepp = new List<NyckelBegrepp>();
        }

        public PersonProfil ParentProfil
        {
            get { return _parentProfil; }
        }

        public int LopNrNyckel
        {
            get { return _lopNrNyckel; }
            set { _lopNrNyckel = value; }
        }

        public string Namn
        {
            get { return _namn; }
            set { _namn = value; }
        }

        public List<NyckelBegrepp> NyckelBegrepp
        {
            get { return _nyckelBegrepp; }
        }

        public bool HasNyckelBegrepp
        {
            get
            {
                return (NyckelBegrepp.Count > 0);
            }
        }
        #endregion

        /// <summary>
        /// Keys compare equal by LopNrNyckel alone, ignoring name and NyckelBegrepp. A null
        /// argument throws NullReferenceException.
        /// </summary>
        public bool Equals(Nyckel other)
        {
            return this.LopNrNyckel == other.LopNrNyckel;
        }
    }
}
