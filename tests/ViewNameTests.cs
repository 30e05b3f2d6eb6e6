/*
 * Checks that view names are built from company, user and group, and that they parse back to the
 * same numbers: VY_F_<company>A_<user>, with AP_<group> for a group view and _0 or _1 for the
 * variants.
 */
using Cydemex.TalroZa.Server.Acl;
using Xunit;

namespace Cydemex.TalroZa.Server.Acl.Tests
{
    public class ViewNameTests
    {
        [Fact]
        public void ViewNamesAreBuiltAndParsedBack()
        {
            Assert.Equal("VY_F_12A_34AP_5", Utils.GetVyName(12, 34, 5, CydemexVyTyp.AnvVyAP));
            Assert.Equal("VY_F_12A_34AP_5_0", Utils.GetVyName(12, 34, 5, CydemexVyTyp.AnvVyAP0));
            Assert.Equal("VY_F_12A_34_1", Utils.GetVyName(12, 34, CydemexVyTyp.AnvVy1));
            Assert.Equal("VY_F_12A_34AP_5", ViewInformationList.GetViewName(12, 34, 5));
            Assert.Equal("VY_F_12A_34", ViewInformationList.GetViewName(12, 34));

            ViewInformation grupp = new ViewInformation("VY_F_12A_34AP_5", false);
            // Parsing yields user, group, company, which is not the company, user, group order the
            // builders take.
            Assert.Equal(new[] { 34, 5, 12 }, new[] { grupp.Lop_Nr_Anv, grupp.Lop_Nr_AnvGrp, grupp.Ftg_Nr });
            Assert.Equal("34|5|12", grupp.Key);
            // A main view's name parses to group 0.
            Assert.Equal(0, new ViewInformation("VY_F_12A_34", false).Lop_Nr_AnvGrp);
        }
    }
}
