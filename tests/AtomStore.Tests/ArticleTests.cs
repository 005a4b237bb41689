/*
 * Tests the catalogue endpoints of the SOAP service against the shared test database: articles,
 * stock, price lists, promotions, article relationships and groups. The constructor sets three
 * package-size settings to 2 and clears every table these tests write. xUnit builds a new instance
 * for each test, so every test starts from empty tables and a list of three or more rows spans
 * several packages. Each test seeds rows through the fixture's Sql helper, asks for a count and
 * then fetches numbered packages. The asserts show that a diff-count call narrows what later
 * package calls return, and that a full-count call widens it again.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using QuataRel;
using QuataRel.Services;
using Xunit;
using static AtomStore.Tests.ServiceFixture;

namespace AtomStore.Tests
{
    /// <summary>
    /// Catalogue synchronisation: packages of two items, so that every list spans several packages.
    /// </summary>
    [Collection("service")]
    public class ArticleTests
    {
        /// <summary>
        /// The fixture's client proxy, read once so every test calls the service through the same
        /// object.
        /// </summary>
        readonly ISOAPService client;
        readonly ServiceFixture service;

        public ArticleTests(ServiceFixture service)
        {
            this.service = service;
            client = service.Client;
            // With two items per package, the five articles in ArticlePackages split 2 + 2 + 1
            // into three packages.
            foreach (var setting in new[] { "ArticlesXmlMaxItemsCount", "ArticlesQuantityXmlMaxItemsCount", "ArticlesPriceListXmlMaxItemsCount" })
                SettingsMain.Default[setting] = 2;
            // The delete runs before every test. Without it, rows left by an earlier test would
            // change the counts and the package contents asserted below.
            foreach (var table in new[] { "Towary", "TwrGrupy", "TwrAtrybuty", "TwrCeny", "TwrIlosci", "Magazyny", "TwrZamienniki", "PrmKarty", "PrmElem", "PrmZestawy", "Grupy" })
                Sql("DELETE FROM " + table);
        }

        /// <summary>
        /// A fixed timestamp earlier than every cutoff the tests use, so rows stamped with it fall
        /// out of each diff query.
        /// </summary>
        static readonly DateTime Old = new DateTime(2020, 1, 1);

        /// <summary>
        /// Uses the code as the name as well and stamps the row with Old or the current time. The
        /// returned int serves as the new article's id in the stock, price and relationship
        /// inserts.
        /// </summary>
        static int Article(string code, int? groupId = null, bool changedLongAgo = false) =>
            Sql("INSERT INTO Towary (Twr_Kod, Twr_Nazwa, Twr_JM, Twr_TwGID, Twr_TS_Mod) VALUES (@p0, @p0, 'szt', @p1, @p2)", code, groupId, changedLongAgo ? Old : DateTime.Now);

        /// <summary>
        /// Returns the Code child of each direct child of the root with the given name, in document
        /// order, and throws if any such element has no Code.
        /// </summary>
        static string[] Codes(string packageXml, string element = "Article") =>
            XDocument.Parse(packageXml).Root.Elements(element).Select(a => a.Element("Code").Value).ToArray();

        [Fact]
        public void ArticlePackages()
        {
            int group = Sql("INSERT INTO TwrGrupy (TwG_Kod, TwG_Nazwa) VALUES ('NAPOJE', 'Napoje')");
            foreach (var code in new[] { "A1", "A2", "A3" })
                Article(code, group);
            // B1 and B2 carry the old timestamp, so only A1 to A3 count as changed for the diff
            // below.
            Article("B1", changedLongAgo: true);
            Article("B2", changedLongAgo: true);
            int colour = Sql("INSERT INTO DefAtrybuty (DeA_Kod) VALUES ('KOLOR')");
            Sql("INSERT INTO TwrAtrybuty (TwA_TwrId, TwA_DeAId, TwA_WartoscTxt) SELECT Twr_TwrId, @p0, 'czerwony' FROM Towary WHERE Twr_Kod = 'A1'", colour);

            // Five articles at two per package give three packages: A1,A2 / A3,B1 / B2.
            Assert.Equal(3, client.GetArticlePackageCount(User, Password));
            var first = XDocument.Parse(client.GetArticlePackage(User, Password, 1)).Root.Elements("Article").First();
            // Package 1 carries the group code joined from the group table and the text value of
            // the attribute row added above.
            Assert.Equal(("A1", "NAPOJE", "czerwony"), (first.Element("Code").Value, first.Element("Group").Value, first.Element("Attributes").Element("Attribute").Element("Value").Value));
            Assert.Equal(new[] { "A1", "A2", "A3", "B1", "B2" }, Enumerable.Range(1, 3).SelectMany(n => Codes(client.GetArticlePackage(User, Password, n))));
            // A page past the last one returns the bare string "-1" rather than an XML document.
            Assert.Equal("-1", client.GetArticlePackage(User, Password, 4));

            // Sent through the fixture's raw Soap helper. The asserts read the first child of the
            // reply as the count and the last as a timestamp close to now.
            var diff = service.Soap("GetArticlePackageDiffCount", "<lastSyncDate>2024-01-01T00:00:00</lastSyncDate>");
            // Only A1, A2 and A3 are newer than the cutoff. Three articles at two per package give
            // 2.
            Assert.Equal("2", diff.Elements().First().Value);
            Assert.True((DateTime)diff.Elements().Last() > DateTime.Now.AddMinutes(-10));
            // After the diff count, packages 1 and 2 hold only the changed articles and leave out
            // B1 and B2.
            Assert.Equal(new[] { "A1", "A2", "A3" }, Enumerable.Range(1, 2).SelectMany(n => Codes(client.GetArticlePackage(User, Password, n))));
            // The full count switches paging back to all articles: three packages, and package 1
            // again holds two codes.
            Assert.Equal(3, client.GetArticlePackageFullCount(User, Password));
            Assert.Equal(2, Codes(client.GetArticlePackage(User, Password, 1)).Length);
        }

        [Fact]
        public void StockPackages()
        {
            int s1 = Article("S1"), s2 = Article("S2");
            Article("S3");
            int mag = Sql("INSERT INTO Magazyny (Mag_Symbol) VALUES ('MAG')"), mag2 = Sql("INSERT INTO Magazyny (Mag_Symbol) VALUES ('MAG2')");
            // S1 has 5 on MAG and 7 on MAG2, both stamped now. S2 has 3 on MAG, stamped with Old.
            // S3 has no stock rows.
            Sql("INSERT INTO TwrIlosci (TwI_TwrId, TwI_MagId, TwI_Ilosc, TwI_Data) VALUES (@p0, @p1, 5, NOW()), (@p0, @p2, 7, NOW()), (@p3, @p1, 3, @p4)", s1, mag, mag2, s2, Old);
            decimal Quantity(string package, string code) => (decimal)XDocument.Parse(package).Root.Elements("Article").Single(a => a.Element("Code").Value == code).Element("Quantity");

            Assert.Equal(2, client.GetArticleQuantityPackageCount(User, Password));
            string package = client.GetArticleQuantityPackage(User, Password, 1);
            // The plain quantity package reports 5 for S1, not the 12 that both warehouses hold
            // together.
            Assert.Equal((5m, 3m), (Quantity(package, "S1"), Quantity(package, "S2")));
            // S3 has no stock rows, yet it still appears in package 2 with a quantity of 0.
            Assert.Equal(0m, Quantity(client.GetArticleQuantityPackage(User, Password, 2), "S3"));

            DateTime since = DateTime.Today.AddDays(-1);
            // Since is yesterday, and S2's stock row carries Old, so S1 is the only changed
            // article.
            Assert.Equal(1, client.GetArticleQuantityPackageDiffCount(User, Password, ref since));
            Assert.Equal(new[] { "S1" }, Codes(client.GetArticleQuantityPackageDiff(User, Password, 1)));

            // The warehouse list is passed as symbols separated by semicolons.
            Assert.Equal(2, client.GetArticleQuantityOnWarehousePackageCount(User, Password, "MAG;MAG2", false));
            var s1OnWarehouses = XDocument.Parse(client.GetArticleQuantityOnWarehousePackage(User, Password, 1)).Root.Elements("Article").First();
            // The total is the sum over the listed warehouses, 5 + 7 = 12, and each warehouse is
            // listed with its own quantity.
            Assert.Equal(12m, (decimal)s1OnWarehouses.Element("Quantity"));
            Assert.Equal(new[] { "MAG:5", "MAG2:7" }, s1OnWarehouses.Element("Warehouses").Elements().Select(w => w.Attribute("Code").Value + ":" + (int)(decimal)w));

            since = DateTime.Today.AddDays(-1);
            // With only MAG2 listed, S1's diff quantity is MAG2's 7.
            Assert.Equal(1, client.GetArticleQuantityOnWarehousePackageDiffCount(User, Password, "MAG2", ref since));
            Assert.Equal(7m, Quantity(client.GetArticleQuantityOnWarehousePackageDiff(User, Password, 1), "S1"));
            // Unlike the plain article package, a page out of range here returns an XML document
            // whose code element is -3.
            Assert.Equal("-3", XDocument.Parse(client.GetArticleQuantityOnWarehousePackageDiff(User, Password, 5)).Root.Element("code").Value);
        }

        [Fact]
        public void PriceListPackages()
        {
            int p1 = Article("P1"), p2 = Article("P2", changedLongAgo: true), p3 = Article("P3", changedLongAgo: true);
            // P1 gets three prices stamped now. P2 and P3 get one price each, stamped with Old.
            Sql(@"INSERT INTO TwrCeny (TwC_TwrID, TwC_TwCNumer, TwC_Wartosc, TwC_TS_Mod) VALUES (@p0, 1, 10.50, NOW()), (@p0, 2, 9, NOW()), (@p0, 3, 1, NOW()),
                (@p1, 1, 20, @p3), (@p2, 1, 30, @p3)", p1, p2, p3, Old);

            Assert.Equal(2, client.GetArticlePriceListCount(User, Password));
            var prices = XDocument.Parse(client.GetArticlePriceListPackage(User, Password, 1)).Root.Elements("Article").First().Element("Prices").Elements();
            // Only prices numbered 1 and 2 appear, named by the service and formatted with two
            // decimals. P1's third price is left out.
            Assert.Equal(new[] { "Detaliczna:10.50", "Hurtowa:9.00" }, prices.Select(p => p.Attribute("Name").Value + ":" + p.Value));
            // Three articles at two per package, so package 2 holds only the last one.
            Assert.Equal(new[] { "P3" }, Codes(client.GetArticlePriceListPackage(User, Password, 2)));

            DateTime? since = new DateTime(2024, 1, 1);
            // Only P1's prices are newer than the cutoff. After this count, package 1 narrows to
            // P1 alone.
            Assert.Equal(1, client.GetArticlePriceDiffListCount(User, Password, ref since));
            Assert.Equal(new[] { "P1" }, Codes(client.GetArticlePriceListPackage(User, Password, 1)));
        }

        [Fact]
        public void Promotions()
        {
            int group = Sql("INSERT INTO TwrGrupy (TwG_Kod) VALUES ('OWOCE')");
            Article("JABLKO", group);
            Article("GRUSZKA", group);
            int discount = Sql("INSERT INTO PrmKarty (PRM_Typ) VALUES ('quantity_discount')"), groupDiscount = Sql("INSERT INTO PrmKarty (PRM_Typ) VALUES ('quantity_discount')");
            int amount = Sql("INSERT INTO PrmKarty (PRM_Typ) VALUES ('amount_gratis')"), products = Sql("INSERT INTO PrmKarty (PRM_Typ) VALUES ('products_gratis')");
            // KAWA gets thresholds 10 and 20, the OWOCE group gets thresholds 1 and 5, KUBEK is an
            // amount gratis from 100, and EKSPRES is a products gratis.
            Sql(@"INSERT INTO PrmElem (PrE_PrmId, PrE_TwrKod, PrE_TwGKod, PrE_Rabat, PrE_Od, PrE_Krotnosc, PrE_Ilosc) VALUES
                (@p0, 'KAWA', NULL, 5, 10, NULL, NULL), (@p0, 'KAWA', NULL, 10, 20, NULL, NULL), (@p1, NULL, 'OWOCE', 3, 1, NULL, NULL), (@p1, NULL, 'OWOCE', 6, 5, NULL, NULL),
                (@p2, 'KUBEK', NULL, NULL, 100, 1, 2), (@p3, 'EKSPRES', NULL, NULL, 1, 1, 1)", discount, groupDiscount, amount, products);
            // This set row is what the products gratis reports as its gratis item.
            Sql("INSERT INTO PrmZestawy (PrZ_PrmId, PrZ_TwrKod) VALUES (@p0, 'FILTR')", products);

            var promotions = XDocument.Parse(client.GetPromotions(User, Password)).Root.Elements("promotion").ToList();
            // Promotions come back in the order their cards were inserted.
            Assert.Equal(new[] { "quantity_discount", "quantity_discount", "amount_gratis", "products_gratis" }, promotions.Select(p => p.Attribute("type").Value));
            Assert.Equal(new[] { 10m, 20m }, promotions[0].Element("discounts").Elements().Select(d => (decimal)d.Attribute("from")));
            // A group promotion is expanded into the group's articles, sorted by code.
            Assert.Equal(new[] { "GRUSZKA", "JABLKO" }, promotions[1].Element("main_items").Elements("akronim").Select(a => a.Value));
            Assert.Equal(new[] { 1m, 5m }, promotions[1].Element("discounts").Elements().Select(d => (decimal)d.Attribute("from")));
            Assert.Equal("KUBEK", promotions[2].Element("gratis_items").Element("akronim").Value);
            // The products gratis reports FILTR from the set table, not the EKSPRES code on its
            // element row.
            Assert.Equal("FILTR", promotions[3].Element("gratis_items").Element("akronim").Value);

            DateTime? since = DateTime.Now;
            // Even with since set to now the count is 2, and package 2 holds the last two of the
            // four promotions.
            Assert.Equal(2, client.GetPromotionListDiffCount(User, Password, ref since));
            // Promotion packages are JSON arrays, unlike the XML that GetPromotions returns.
            var package = JArray.Parse(client.GetPromotionPackage(User, Password, 2));
            Assert.Equal(new[] { "amount_gratis", "products_gratis" }, package.Select(p => (string)p["Type"]));
            Assert.Equal("FILTR", (string)package[1]["GratisItems"][0]);
            Assert.Equal("-1", client.GetPromotionPackage(User, Password, 3));
        }

        [Fact]
        public void ArticleRelationships()
        {
            int cup = Article("KUBEK"), saucer = Article("SPODEK"), spoon = Article("LYZKA");
            Article("O'NEIL");
            // KUBEK is linked to SPODEK and LYZKA. The article whose code holds an apostrophe has
            // no links.
            Sql("INSERT INTO TwrZamienniki (TwZ_TwrId, TwZ_ZamTwrId) VALUES (@p0, @p1), (@p0, @p2)", cup, saucer, spoon);
            // Asks for a linked code, an unlinked code with an apostrophe, and BRAK, which has no
            // article row.
            string request = "<ArticleCodeList><ArticleCode>KUBEK</ArticleCode><ArticleCode>O'NEIL</ArticleCode><ArticleCode>BRAK</ArticleCode></ArticleCodeList>";

            var relationships = XDocument.Parse(client.GetArticleRelationship(User, Password, Encoding.UTF8.GetBytes(request))).Root.Elements().ToList();
            // The unknown code is dropped from the reply, while the code with an apostrophe is
            // still answered.
            Assert.Equal(new[] { "KUBEK", "O'NEIL" }, relationships.Select(r => r.Attribute("ArticleCode").Value));
            // Related codes are sorted by code, not by insertion order.
            Assert.Equal(new[] { "LYZKA", "SPODEK" }, relationships[0].Elements("RelatedArticleCode").Select(r => r.Value));
            Assert.Empty(relationships[1].Elements());
            // A body that does not parse as XML yields an error document with code -1.
            Assert.Equal("-1", XDocument.Parse(client.GetArticleRelationship(User, Password, Encoding.UTF8.GetBytes("nie XML"))).Root.Element("code").Value);
        }

        [Fact]
        public void GroupsAndTheirVersion()
        {
            int root = Sql("INSERT INTO TwrGrupy (TwG_Kod, TwG_Nazwa) VALUES ('GLOWNA', 'Główna')");
            // A subgroup whose parent column points at the root group's id.
            Sql("INSERT INTO TwrGrupy (TwG_GrOID, TwG_Kod, TwG_Nazwa) VALUES (@p0, 'PODGRUPA', 'Podgrupa')", root);
            int customers = Sql("INSERT INTO Grupy (Gru_Nazwa) VALUES ('HURT')");

            var groups = client.GetGroup(User, Password, out string error);
            Assert.Equal("", error);
            Assert.Equal(root, groups.Single(g => g.Code == "PODGRUPA").ParentId);
            // Customer groups are listed beneath a separate root whose code is the literal checked
            // here.
            int customerRoot = groups.Single(g => g.Code == "Grupy Kontrahentów").Id;
            // A customer group's id is the negated row id, and its parent is that root.
            Assert.Equal((-customers, customerRoot), groups.Where(g => g.Code == "HURT").Select(g => (g.Id, g.ParentId)).Single());

            string version = client.GetGroupCurrentVersion(User, Password, out error);
            Assert.NotEmpty(version);
            Sql("UPDATE TwrGrupy SET TwG_Nazwa = 'Podgrupa 2' WHERE TwG_Kod = 'PODGRUPA'");
            // Renaming a group changes the version string, so a caller can compare versions to
            // spot changes.
            Assert.NotEqual(version, client.GetGroupCurrentVersion(User, Password, out error));
            // A wrong password returns null and puts the login error text in the out parameter.
            Assert.Null(client.GetGroup(User, "złe", out error));
            Assert.Equal("błąd logowania", error);
        }
    }
}
