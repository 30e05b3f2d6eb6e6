/*
 * Tests the legacy path, where each loaded company builds its own views in the database through
 * CreateViews. It also tests Utils housekeeping: listing views and dropping them by name, by group
 * or by user. Finally it tests the dirty bookkeeping, where a user's SKAPA_VY flag set to 'J' or
 * rows in ACL_BESTALLNING mark views as needing a rebuild.
 */
using System.Collections.Generic;
using System.Linq;
using Cydemex.TalroZa.Server.Acl.Facade;
using Xunit;

namespace Cydemex.TalroZa.Server.Acl.Tests
{
    /// <summary>
    /// Legacy views, view housekeeping and the dirty-view bookkeeping.
    /// </summary>
    public class LegacyTests : TestDatabas
    {
        /// <summary>
        /// Loads company 1 with the given users after the state holder is set, then adds up the
        /// counts that each company's CreateViews returns.
        /// </summary>
        private int SkapaLegacyVyer(List<int> filterAnv)
        {
            AclGenerator generator = new AclGenerator();
            generator.ConnectionStateholder = new DbConnectionStateholder(Connection, null);
            generator.LoadAllBaseInformation(new List<int> { 1 }, filterAnv);
            return generator.Foretag.Sum(ftg => ftg.CreateViews());
        }

        [Fact]
        public void LegacyUsersGetTheirViewsInTheDatabase()
        {
            int antal = SkapaLegacyVyer(new List<int> { 16 });

            Assert.Equal(9, antal);
            // Ordinal order puts VY_F_1A_16AP… before VY_F_1A_16_0 because 'A' (0x41) sorts below
            // '_' (0x5F). Each group, like the main view, gets _0 and _1 variants.
            Assert.Equal(new[] { "VY_F_1A_16", "VY_F_1A_16AP_30", "VY_F_1A_16AP_30_0", "VY_F_1A_16AP_30_1", "VY_F_1A_16AP_31", "VY_F_1A_16AP_31_0",
                "VY_F_1A_16AP_31_1", "VY_F_1A_16_0", "VY_F_1A_16_1" }, Utils.GetViewNames(Provider).OrderBy(n => n, System.StringComparer.Ordinal));
            Assert.Equal("100:2,101:2,103:1", Rader("SELECT P_ID, X FROM VY_F_1A_16 ORDER BY P_ID"));
            Assert.Equal("100:1,103:1", Rader("SELECT P_ID, X FROM VY_F_1A_16AP_30 ORDER BY P_ID"));
        }
    
        /// <summary>
        /// The main view of each kind of legacy user: Detaljerad, system with profile 1,
        /// EndastEntre, an empty key concept and a profile without key concepts.
        /// </summary>
        [Fact]
        public void EachLegacyMainViewSelectsThePersonsItsProfilesAllow()
        {
            // Every user is switched into compatibility mode 1, so each one gets legacy views
            // here.
            Kor("UPDATE BA_ANV SET KOMPABILITETSLAGE = 1");

            SkapaLegacyVyer(null);

            Assert.Equal("100:0,102:1,103:2", Rader("SELECT P_ID, X FROM VY_F_1A_11 ORDER BY P_ID"));
            Assert.Equal("100:2,101:2,102:2,103:2", Rader("SELECT P_ID, X FROM VY_F_1A_13 ORDER BY P_ID"));
            // The system user with profile 1 gets no _0 variant.
            Assert.DoesNotContain("VY_F_1A_13_0", Utils.GetViewNames(Provider));
            Assert.Equal("", Rader("SELECT P_ID, X FROM VY_F_1A_14"));
            Assert.Equal("100:1,103:1", Rader("SELECT P_ID, X FROM VY_F_1A_14AP_37 ORDER BY P_ID"));
            Assert.Equal("", Rader("SELECT P_ID, X FROM VY_F_1A_17"));
            Assert.Equal("", Rader("SELECT P_ID, X FROM VY_F_1A_20"));
        }

        [Fact]
        public void HousekeepingListsAndDropsViews()
        {
            SkapaLegacyVyer(new List<int> { 16 });

            Utils.DeleteView(Provider, "VY_F_1A_16AP_31");
            // Deleting a view that is already gone does not throw; the count drops once, from 9 to
            // 8.
            Utils.DeleteView(Provider, "VY_F_1A_16AP_31");
            Assert.Equal(8, Utils.GetViewNames(Provider).Count);
            // Group 31's remaining _0 and _1 views go, taking 8 down to 6.
            Utils.DropAPViews(Provider, 1, 16, 31);
            Assert.Equal(6, Utils.GetViewNames(Provider).Count);
            // This drops what is left of user 16, the main view and group 30 with their variants.
            Utils.DropUserViews(Provider, 1, 16);
            Assert.Empty(Utils.GetViewNames(Provider));
        }

        [Fact]
        public void DirtyUsersAreFlaggedOrOrderedAndTogglesSetTheFlag()
        {
            Assert.True(Utils.DirtyViewsExists(Provider));
            // Users 15, 18 and 19 are dirty in the test data.
            Assert.Equal(new[] { 15, 18, 19 }, Utils.GetDirtyUsers(Provider).OrderBy(a => a));

            Utils.ClearDirtyViewForUsersWithoutCompany(Provider);
            // After clearing, only user 19 still has SKAPA_VY 'J'.
            Assert.Equal("19", Rader("SELECT LOP_NR_ANV FROM BA_ANV WHERE SKAPA_VY = 'J'"));

            Utils.ToggleDirtyViews(Provider, true);
            Assert.Equal("0", Rader("SELECT COUNT(*) FROM BA_ANV WHERE SKAPA_VY <> 'J'"));
            Utils.ToggleDirtyViews(Provider, false);
            // Flags only user 12, after every flag has been cleared.
            Utils.ToggleDirtyView(Provider, true, 12);
            Assert.Equal("12", Rader("SELECT LOP_NR_ANV FROM BA_ANV WHERE SKAPA_VY = 'J'"));

            Utils.ToggleDirtyView(Provider, false, 12);
            Kor("DELETE FROM ACL_BESTALLNING");
            // Clearing user 12's flag and emptying ACL_BESTALLNING leaves nothing dirty.
            Assert.False(Utils.DirtyViewsExists(Provider));
        }
    }
}
