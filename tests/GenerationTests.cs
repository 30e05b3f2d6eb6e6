/*
 * Tests AclGenerator.GetDatabaseView, which returns one ViewInformation per view, each with its
 * SELECT text in Sql. Personer runs that text directly, so these tests check who each definition
 * admits without creating any view. The generator's Info, Warn and Error messages go into three
 * lists that the tests inspect after the call. Company and user filters, a single-user overload,
 * validation and a halt request each narrow what is returned.
 */
using System.Collections.Generic;
using System.Linq;
using Cydemex.TalroZa.Server.Acl.Facade;
using Xunit;

namespace Cydemex.TalroZa.Server.Acl.Tests
{
    /// <summary>
    /// View definitions from the administration screen and the test menu.
    /// </summary>
    public class GenerationTests : TestDatabas
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these lists start empty every time.
        /// </summary>
        private readonly List<string> info = new List<string>();
        private readonly List<string> warn = new List<string>();
        private readonly List<string> error = new List<string>();

        /// <summary>
        /// The handlers are attached before any read, so messages raised during GetDatabaseView are
        /// caught.
        /// </summary>
        private AclGenerator NyGenerator()
        {
            AclGenerator generator = new AclGenerator();
            generator.Info += (sender, args) => info.Add(args.Message);
            generator.Warn += (sender, args) => warn.Add(args.Message);
            generator.Error += (sender, args) => error.Add(args.Message);
            return generator;
        }

        [Fact]
        public void AllCompaniesGiveTheViewsOfEveryUserInCompatibilityModeZero()
        {
            // Null company and user lists mean no filter, unlike the empty lists tested further
            // down.
            ViewInformationList vyer = NyGenerator().GetDatabaseView(Connection, null, null, null);

            // There are twenty-two names, ordered by company, then user, with each main view ahead
            // of its group views.
            Assert.Equal(new[] { "VY_F_1A_10", "VY_F_1A_10AP_30", "VY_F_1A_10AP_31", "VY_F_1A_11", "VY_F_1A_11AP_32", "VY_F_1A_11AP_33",
                "VY_F_1A_12", "VY_F_1A_12AP_34", "VY_F_1A_12AP_35", "VY_F_1A_13", "VY_F_1A_13AP_36", "VY_F_1A_14", "VY_F_1A_14AP_37",
                "VY_F_1A_15", "VY_F_1A_15AP_30", "VY_F_1A_15AP_38", "VY_F_1A_17", "VY_F_1A_17AP_39", "VY_F_1A_20", "VY_F_1A_20AP_40",
                "VY_F_2A_10", "VY_F_2A_10AP_30" }, vyer.Select(v => v.Name));
            ViewInformation grupp = vyer.Single(v => v.Name == "VY_F_1A_10AP_31");
            // Key joins user, group and company with '|', in that order.
            Assert.Equal(new object[] { 10, 31, 1, "10|31|1" }, new object[] { grupp.Lop_Nr_Anv, grupp.Lop_Nr_AnvGrp, grupp.Ftg_Nr, grupp.Key });
            Assert.Equal("100:2,101:2", Personer(grupp));
            Assert.Contains("Läser nya vyer.", info);
            Assert.Contains("21 vyer lästa.", info);
            Assert.Empty(error);
        }

        /// <summary>
        /// Ingen, Las and Skriv give X 0, 1 and 2; the wide view keeps each person's highest X.
        /// </summary>
        [Fact]
        public void EachViewSelectsThePersonsItsProfilesAllow()
        {
            // A cost centre code that the register has no text for is compared as it is.
            Kor("INSERT INTO BA_PERSONPROFIL_DETALJER VALUES (22, 42, 53, 'K3')");
            Dictionary<string, ViewInformation> vyer = NyGenerator().GetDatabaseView(Connection, null, null, null).ToDictionary(v => v.Name);
            Dictionary<string, string> forvantat = new Dictionary<string, string>
            {
                // Las on a BA_COMBO text, Skriv on an interval of codes, and the wide view over both.
                { "VY_F_1A_10AP_30", "100:1,103:1" },
                { "VY_F_1A_10AP_31", "100:2,101:2" },
                { "VY_F_1A_10", "100:2,101:2,103:1" },
                // Ingen on a register look-up and a plain reference table; Detaljerad rows of Las and Skriv.
                { "VY_F_1A_11AP_32", "100:0,102:0" },
                { "VY_F_1A_11AP_33", "102:1,103:2" },
                { "VY_F_1A_11", "100:0,102:1,103:2" },
                // Enskild: only the user's own person; free BA_FTG_PERS values.
                { "VY_F_1A_12AP_34", "102:2" },
                { "VY_F_1A_12AP_35", "100:1,101:1" },
                // System profile 1: the whole company.
                { "VY_F_1A_13AP_36", "100:2,101:2,102:2,103:2" },
                // EndastEntre: nothing in the wide view, the group's persons in its own.
                { "VY_F_1A_14", "" },
                { "VY_F_1A_14AP_37", "100:1,103:1" },
                // Empty or missing key concepts: nobody.
                { "VY_F_1A_17AP_39", "" },
                { "VY_F_1A_20AP_40", "" },
                // The register look-up takes the company's register type.
                { "VY_F_2A_10AP_30", "200:1" }
            };

            // Comparing whole dictionaries reports every mismatching view at once, not only the
            // first.
            Assert.Equal(forvantat, forvantat.ToDictionary(f => f.Key, f => Personer(vyer[f.Key])));
            Assert.True(vyer["VY_F_1A_12AP_34"].IsEnskildAnvandare);
            Assert.False(vyer["VY_F_1A_12AP_35"].IsEnskildAnvandare);
            // The deleted group definition is still listed, but without SQL.
            Assert.True(vyer["VY_F_1A_15AP_38"].IsDeleted);
            Assert.Null(vyer["VY_F_1A_15AP_38"].Sql);
            Assert.False(vyer["VY_F_1A_15AP_30"].IsDeleted);
        }

        [Fact]
        public void FiltersLoadOnlyTheListedCompaniesAndUsers()
        {
            AclGenerator generator = NyGenerator();

            // An empty company list yields nothing, where null yields all companies.
            Assert.Empty(generator.GetDatabaseView(Connection, null, new List<int>(), null));
            Assert.Equal(new[] { "VY_F_2A_10", "VY_F_2A_10AP_30" }, generator.GetDatabaseView(Connection, null, new List<int> { 2 }, null).Select(v => v.Name));
            Assert.Equal(new[] { "VY_F_1A_11", "VY_F_1A_11AP_32", "VY_F_1A_11AP_33" },
                generator.GetDatabaseView(Connection, null, new List<int> { 1 }, new List<int> { 11 }).Select(v => v.Name));
            // An empty user list also yields nothing.
            Assert.Empty(generator.GetDatabaseView(Connection, null, null, new List<int>()));
            Assert.Contains("0 vyer lästa.", info);
        }

        [Fact]
        public void OneUsersViewsForOneGroup()
        {
            AclGenerator generator = NyGenerator();

            // This overload takes company 1, user 10 and group 31.
            ViewInformationList vyer = generator.GetDatabaseView(Provider, 1, 10, 31);

            Assert.Equal("VY_F_1A_10AP_31", Assert.Single(vyer).Name);
            Assert.Equal("100:2,101:2", Personer(vyer[0]));
            // Group 0 gives all the user's views.
            vyer = generator.GetDatabaseView(Provider, 1, 10, 0);
            // The main view comes first, so vyer[0] below is VY_F_1A_10.
            Assert.Equal(new[] { "VY_F_1A_10", "VY_F_1A_10AP_30", "VY_F_1A_10AP_31" }, vyer.Select(v => v.Name));
            Assert.Equal("100:2,101:2,103:1", Personer(vyer[0]));
            // Company 9, user 99 and group 99 are each unknown and give an empty list.
            Assert.Empty(generator.GetDatabaseView(Connection, null, 9, 10, 31));
            Assert.Empty(generator.GetDatabaseView(Connection, null, 1, 99, 31));
            Assert.Empty(generator.GetDatabaseView(Connection, null, 1, 10, 99));
        }

        [Fact]
        public void ValidationLeavesOutUsersWithMissingDetails()
        {
            // Registration is static state on Utils. TestDatabas.Dispose deregisters too, so it
            // cannot carry into another test.
            Utils.RegisterValidation(Provider);

            Assert.False(Utils.IsValid(1, 17));
            Assert.Equal("Behörighet kan inte byggas för Saknas. Behörighetsdetaljer saknas för Kategori", Utils.IsValidAsText(1, 17));
            Assert.True(Utils.IsValid(1, 10));
            Assert.Equal(string.Empty, Utils.IsValidAsText(1, 10));
            // With validation registered, user 17 is left out and a warning is raised, while user
            // 10 stays.
            ViewInformationList vyer = NyGenerator().GetDatabaseView(Connection, null, new List<int> { 1 }, null);
            Assert.DoesNotContain(vyer, v => v.Lop_Nr_Anv == 17);
            Assert.Contains(vyer, v => v.Lop_Nr_Anv == 10);
            Assert.Contains(warn, w => w.StartsWith("Behörighet kan inte byggas för Saknas."));

            Utils.DeRegisterValidation();
            // Without registered validation, every user counts as valid.
            Assert.True(Utils.IsValid(1, 17));
        }

        [Fact]
        public void HaltStopsTheCompanyLoadAndKeepsTheCompaniesRead()
        {
            AclGenerator generator = NyGenerator();
            int fragor = 0;
            // The first question gets fragor 1, which is not above 1, so loading continues. The
            // second gets fragor 2 and halts.
            generator.RequestHaltInformation += args => args.Halt = ++fragor > 1;

            ViewInformationList vyer = generator.GetDatabaseView(Connection, null, null, null);

            Assert.Equal(new[] { 1 }, generator.Foretag.Select(f => f.FtgNr));
            // This is the twenty-two definitions of all companies minus company 2's two.
            Assert.Equal(20, vyer.Count);
            Assert.DoesNotContain(vyer, v => v.Ftg_Nr == 2);
        }
    }
}
