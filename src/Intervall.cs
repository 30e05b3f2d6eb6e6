/*
 * Holds a Min and a Max bound as strings, set by the constructor and changeable later. Nothing
 * here compares, parses or checks them.
 */
namespace Cydemex.TalroZa.Server.Acl
{
    public class Intervall
    {

        #region Medlemmar
        private string _min;
        private string _max;
        #endregion

        public Intervall(string min, string max)
        {
            _min = min;
            _max = max;
        }

        public string Min
        {
            get { return _min; }
            set { _min = value; }
        }

        public string Max
        {
            get { return _max; }
            set { _max = value; }
        }
    }
}
