/*
 * Tests ACLHandler against a new database for each test. PerformAclViewPreActions installs the ACL
 * table functions. PerformAclViewAction with create true copies each group definition's persons
 * into the ACL table and builds views over those functions. With create false it drops views and
 * renames their _LEGACY counterparts back in their place. Every test runs the pre-actions before
 * any view action, so the functions exist when views are built over them. The tests also check
 * which transaction holds the work: the caller's when one is passed, otherwise one of the
 * handler's own that is rolled back on failure.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Cydemex.TalroZa.Server.Acl.Acl;
using Cydemex.TalroZa.Server.Acl.Facade;
using Xunit;

namespace Cydemex.TalroZa.Server.Acl.Tests
{
    /// <summary>
    /// The ACL functions, creating and dropping the ACL views, and the after-actions.
    /// </summary>
    public class AclHandlerTests : TestDatabas
    {
        /// <summary>
        /// Definitions for company 1 and users 10 and 15 only: VY_F_1A_10 and its groups 30 and 31,
        /// plus VY_F_1A_15 and its groups 30 and 38, six in all.
        /// </summary>
        private ViewInformationList Vyer()
        {
            return new AclGenerator().GetDatabaseView(Connection, null, new List<int> { 1 }, new List<int> { 10, 15 });
        }

        [Fact]
        public void PreActionsInstallTheAclFunctionsAndReplaceThemOnARerun()
        {
            ACLHandler handler = new ACLHandler(Provider);
            // A second run must not fail on functions that already exist; it replaces them.
            handler.PerformAclViewPreActions();
            handler.PerformAclViewPreActions();
            // The fifth value is P_ID and the eighth X; the last row's final value is 1, where the
            // others have 0.
            Kor("INSERT INTO ACL VALUES (10, 30, 1, 1, 100, 'A1', 'A', 1, 0), (10, 30, 4, 1, 103, 'A4', 'A', 1, 0), " +
                "(10, 31, 1, 1, 100, 'A1', 'A', 2, 0), (10, 34, 2, 1, 101, 'A2', 'A', 2, 1)");

            // Only user 10's group-30 rows come back: persons 100 and 103, each with X 1.
            Assert.Equal("100:A1:1,103:A4:1", Rader("SELECT P_ID, ANST_NR, X FROM ALWAR.fniGetAcl(10, 30, 1) ORDER BY P_ID"));
            // Person 100 has X 1 in group 30 and X 2 in group 31, and the wide function keeps 2.
            // Person 101's only row, the one ending in 1, is left out.
            Assert.Equal("100:2,103:1", Rader("SELECT P_ID, X FROM ALWAR.fniGetAclWide(10, 1) ORDER BY P_ID"));
        }

        [Fact]
        public void CreateCopiesTheGroupViewsRowsAndCreatesTheViewsOverTheFunctions()
        {
            ViewInformationList vyer = Vyer();
            // These rows are missing afterwards, so copying replaces the earlier rows of the users
            // being handled.
            Kor("INSERT INTO ACL VALUES (10, 30, 2, 1, 101, 'A2', 'A', 2, 0), (15, 38, 2, 1, 101, 'A2', 'A', 2, 0)");
            ACLHandler handler = new ACLHandler(Connection, null);
            List<int> progress = new List<int>();
            handler.ProgressChanged += (sender, args) => progress.Add(args.ProgressPercentage);
            handler.PerformAclViewPreActions();

            handler.PerformAclViewAction(vyer, true, true);

            // Groups 30 get X 1 and group 31 gets X 2, per these data. User 15's group 38 is a
            // deleted definition and adds no rows.
            Assert.Equal("10:30:100:1,10:30:103:1,10:31:100:2,10:31:101:2,15:30:100:1,15:30:103:1",
                Rader("SELECT LOP_NR_ANV, LOP_NR_ANVGRP, P_ID, X FROM ACL ORDER BY LOP_NR_ANV, LOP_NR_ANVGRP, P_ID"));
            Assert.Equal("100:2,101:2", Rader("SELECT P_ID, X FROM VY_F_1A_10AP_31 ORDER BY P_ID"));
            // The main view merges both groups and keeps each person's highest X: 100 has 1 and 2,
            // which gives 2.
            Assert.Equal("100:2,101:2,103:1", Rader("SELECT P_ID, X FROM VY_F_1A_10 ORDER BY P_ID"));
            // Five views, because the deleted definition VY_F_1A_15AP_38 gets none.
            Assert.Equal(new[] { "VY_F_1A_10", "VY_F_1A_10AP_30", "VY_F_1A_10AP_31", "VY_F_1A_15", "VY_F_1A_15AP_30" }, Utils.GetViewNames(Provider));
            // There are six steps after 0, one for each of the six definitions, the deleted one
            // included. 100/6 ≈ 16.7 is reported as 17, and 5×100/6 ≈ 83.3 as 83, so the values
            // are rounded.
            Assert.Equal(new[] { 0, 17, 33, 50, 67, 83, 100 }, progress);
        }

        [Fact]
        public void WhenViewsArePhasedOutRowsAreCopiedButNoViewIsCreated()
        {
            // With AVVECKLA_VY set, the action still fills the ACL table but creates no view.
            Kor("UPDATE BA_TALROZA SET AVVECKLA_VY = 1");
            ACLHandler handler = new ACLHandler(Connection, null);
            handler.PerformAclViewPreActions();

            handler.PerformAclViewAction(Vyer(), true, true);

            // These are the same six rows as in the create test.
            Assert.Equal("6", Rader("SELECT COUNT(*) FROM ACL"));
            Assert.Empty(Utils.GetViewNames(Provider));
        }

        [Fact]
        public void TheCallersTransactionHoldsTheWholeAction()
        {
            ViewInformationList vyer = Vyer();
            using (SqlTransaction transaction = Connection.BeginTransaction())
            {
                // The handler gets the open transaction, so its commands run inside it and the
                // rollback below undoes the rows and views alike.
                ACLHandler handler = new ACLHandler(Connection, transaction);
                handler.PerformAclViewPreActions();
                handler.PerformAclViewAction(vyer, true, true);
                transaction.Rollback();
            }

            Assert.Equal("0", Rader("SELECT COUNT(*) FROM ACL"));
            Assert.Empty(Utils.GetViewNames(Provider));
        }

        [Fact]
        public void AFailingViewRollsBackItsOwnTransaction()
        {
            // A view already holds the name the second definition needs, so creating that view
            // raises a SqlException.
            Kor("CREATE VIEW VY_F_1A_10AP_30 AS SELECT P_ID FROM BA_FTG_PERS");
            ACLHandler handler = new ACLHandler(Connection, null);
            handler.PerformAclViewPreActions();

            Assert.Throws<SqlException>(() => handler.PerformAclViewAction(Vyer(), true, false));

            // VY_F_1A_10 was made before the failure and stays. No later definition is created, so
            // the action stops at the first error.
            Assert.Equal(new[] { "VY_F_1A_10", "VY_F_1A_10AP_30" }, Utils.GetViewNames(Provider));
            // SqlConnection allows one pending transaction, so this would throw if the handler had
            // left its own transaction open.
            Connection.BeginTransaction().Dispose();
        }

        [Fact]
        public void DropRestoresTheLegacyViewOfEachAclViewOnly()
        {
            ACLHandler handler = new ACLHandler(Connection, null);
            handler.PerformAclViewPreActions();
            handler.PerformAclViewAction(Vyer(), true, false);
            // The legacy view admits only person 100, with X 1, so it can be told apart from the
            // ACL view.
            Kor("CREATE VIEW VY_F_1A_10AP_30_LEGACY (P_ID, X) AS SELECT P_ID, 1 FROM BA_FTG_PERS WHERE P_ID = 100");
            // This view is made by hand, not by the handler, and has no legacy view.
            Kor("CREATE VIEW VY_F_1A_11 (P_ID, X) AS SELECT P_ID, 2 FROM BA_FTG_PERS WHERE P_ID = 101");
            ViewInformationList vyer = new ViewInformationList();
            vyer.Add(new ViewInformation("VY_F_1A_10AP_30", false));
            vyer.Add(new ViewInformation("VY_F_1A_11", false));

            // Create false drops each listed view.
            handler.PerformAclViewAction(vyer, false, false);

            // The name now serves the legacy view's rows. The hand-made view keeps its own rows.
            Assert.Equal("100:1", Rader("SELECT P_ID, X FROM VY_F_1A_10AP_30"));
            Assert.Equal("101:2", Rader("SELECT P_ID, X FROM VY_F_1A_11"));
            Assert.DoesNotContain("VY_F_1A_10AP_30_LEGACY", Utils.GetViewNames(Provider));

            // Without a legacy view the rename fails, and the drop is rolled back with it.
            vyer = new ViewInformationList();
            vyer.Add(new ViewInformation("VY_F_1A_10AP_31", false));
            // Group 31 has no _LEGACY view, so the rename throws.
            Assert.Throws<SqlException>(() => handler.PerformAclViewAction(vyer, false, false));
            // The drop is undone together with the failed rename.
            Assert.Contains("VY_F_1A_10AP_31", Utils.GetViewNames(Provider));

            // In the caller's transaction the drop restores the legacy view, and its rollback undoes that.
            Kor("CREATE VIEW VY_F_1A_10AP_31_LEGACY (P_ID, X) AS SELECT P_ID, 1 FROM BA_FTG_PERS WHERE P_ID = 103");
            using (SqlTransaction transaction = Connection.BeginTransaction())
            {
                // The Provider property has no transaction, and SqlClient refuses commands outside
                // a connection's pending transaction. So the handler and GetViewNames get a
                // provider built on this one.
                IDbConnectionStateProvider provider = new DbConnectionStateProvider(new DbConnectionStateholder(Connection, transaction));
                new ACLHandler(provider).PerformAclViewAction(vyer, false, false);
                Assert.DoesNotContain("VY_F_1A_10AP_31_LEGACY", Utils.GetViewNames(provider));
                transaction.Rollback();
            }
            Assert.Contains("VY_F_1A_10AP_31_LEGACY", Utils.GetViewNames(Provider));
            // The ACL view again, over the empty ACL table, not the legacy view's person 103.
            Assert.Equal("", Rader("SELECT P_ID, X FROM VY_F_1A_10AP_31"));
        }

        [Fact]
        public void AfterActionsCallTheDatabaseProceduresAndEmptyTheHistory()
        {
            Kor("INSERT INTO ACL_HISTORIK_DETALJER VALUES (10, 30, 1, 1, 100, 'A1', 'A', 1, 0)");
            ACLHandler handler = new ACLHandler(Connection, null);

            handler.PerformAclViewPostActions();
            handler.AfterDatabaseScriptingCompleted();

            // Convert.ToString turns the NULL columns into empty text. The trigger procedure logs
            // no arguments, and the move procedure logs ANTAL int.MaxValue and TEST 1.
            Assert.Equal("spiACLskapaPersonregisterTriggers:::,spiACLflyttaTillDetaljer::" + int.MaxValue + ":1",
                Rader("SELECT PROCEDUR, DATUM, ANTAL, TEST FROM ACL_ANROP"));
            // The detail history is empty after the after-actions.
            Assert.Equal("0", Rader("SELECT COUNT(*) FROM ACL_HISTORIK_DETALJER"));
        }
    }
}
