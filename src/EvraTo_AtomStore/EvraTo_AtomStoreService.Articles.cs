/*
 * Builds product exports from the Optima tables: article lists, stock quantities, price lists and
 * promotions, written as numbered XML or JSON package files through WritePackages. There are also
 * DataTable queries for promotions, groups, replacements and group checksums. GroupCondition turns
 * a group code, optionally with its subgroups, into an SQL fragment that several queries append.
 * ArticlesWithAttribute yields the ids of articles that have a non-empty value of an attribute;
 * quantity and price exports use it to zero values. The article, quantity and price count methods
 * reuse their generators' queries, so each count equals the number of elements written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace EvraTo_AtomStore
{
    public partial class EvraTo_AtomStoreService
    {
        const string ArticleWithAttributeSql = "SELECT TwA_TwrId FROM TwrAtrybuty JOIN DefAtrybuty ON DeA_DeAId = TwA_DeAId WHERE DeA_Kod = @p{0} AND COALESCE(TwA_WartoscTxt, '') <> ''";

        /// <summary>
        /// Warunek na grupę towarów o kodzie group (z podgrupami, gdy subGroup); pusty, gdy grupy nie podano
        /// </summary>
        string GroupCondition(string group, bool subGroup)
        {
            // Null or whitespace means no group filter at all.
            if (string.IsNullOrWhiteSpace(group))
                return string.Empty;
            // Every group row is loaded once, and the tree is walked in memory rather than in SQL.
            var groups = Query("SELECT TwG_TwGID, TwG_GrOID, TwG_Kod FROM TwrGrupy").AsEnumerable().ToList();
            // Every group with that code is taken as a starting point.
            var ids = groups.Where(g => g.Field<string>("TwG_Kod") == group).Select(g => g.Field<int>("TwG_TwGID")).ToList();
            // ids grows while it is being iterated, so each child that is added is itself scanned
            // later, and the whole subtree is collected. Example: A (id 1) → B (id 5) → C (id 9).
            // The list starts as [1]; i=0 adds 5, i=1 adds 9, i=2 adds nothing and the loop ends.
            // With subGroup false the loop never runs.
            for (int i = 0; subGroup && i < ids.Count; i++)
                ids.AddRange(groups.Where(g => g.Field<int>("TwG_GrOID") == ids[i]).Select(g => g.Field<int>("TwG_TwGID")));
            // When no group matches, InList gives "NULL", and "IN (NULL)" matches no row, so an
            // unknown group code yields no articles rather than all of them.
            return " AND Twr_TwGID IN (" + InList(ids) + ")";
        }

        HashSet<int> ArticlesWithAttribute(string attributeCode)
        {
            // Field<int>(0) reads TwA_TwrId, the only selected column.
            return new HashSet<int>(Query(string.Format(ArticleWithAttributeSql, 0), attributeCode).AsEnumerable().Select(r => r.Field<int>(0)));
        }

        DataTable Articles(int? lastChangeXHours, string group, bool subGroup, string onlyWithAttributeCode, DateTime? lastSync)
        {
            // The parameters are positional: @p0 is the hours, @p1 is lastSync and @p2 is the
            // attribute code. Each filter switches off when its value is null (or blank for the
            // code). Example: lastChangeXHours 24 keeps articles modified in the last 24 hours by
            // the database clock. Archived articles are always excluded.
            return Query(@"SELECT Twr_TwrId, Twr_Kod, Twr_Nazwa, Twr_EAN, Twr_JM, Twr_Stawka, TwG_Kod, Twr_Opis FROM Towary LEFT JOIN TwrGrupy ON TwG_TwGID = Twr_TwGID
                WHERE Twr_Archiwalny = 0" + GroupCondition(group, subGroup) + @" AND (@p0 IS NULL OR Twr_TS_Mod >= NOW() - INTERVAL @p0 HOUR)
                AND (@p1 IS NULL OR Twr_TS_Mod > @p1) AND (COALESCE(@p2, '') = '' OR Twr_TwrId IN (" + string.Format(ArticleWithAttributeSql, 2) + @"))
                ORDER BY Twr_Kod", lastChangeXHours, lastSync, onlyWithAttributeCode);
        }

        public int getArticleDTCount(int? lastChangeXHours, string group, bool subGroup, string onlyWithAttributeCode, DateTime? lastSync = null)
        {
            return Articles(lastChangeXHours, group, subGroup, onlyWithAttributeCode, lastSync).Rows.Count;
        }

        public void generateArticleListXML(string path, Dictionary<string, string> groupReplace, int? lastChangeXHours, string group, bool subGroup, int maxItems,
            string onlyWithAttributeCode, string hiddenAttributes, DateTime? lastSync = null)
        {
            // hiddenAttributes is a ';'-separated list whose entries are trimmed, so "A; B" hides
            // A and B. Null is treated as an empty list.
            var hidden = new HashSet<string>((hiddenAttributes ?? "").Split(';').Select(a => a.Trim()));
            // All attribute rows are read once and grouped by article id. An article with no
            // attributes gets an empty sequence from the lookup, so its Attributes element is
            // present but empty.
            var attributes = Query("SELECT TwA_TwrId, DeA_Kod, TwA_WartoscTxt FROM TwrAtrybuty JOIN DefAtrybuty ON DeA_DeAId = TwA_DeAId ORDER BY TwA_TwAId")
                .AsEnumerable().Where(a => !hidden.Contains(a.Field<string>("DeA_Kod"))).ToLookup(a => a.Field<int>("TwA_TwrId"));
            var articles = Articles(lastChangeXHours, group, subGroup, onlyWithAttributeCode, lastSync).AsEnumerable().Select(r =>
            {
                // The LEFT JOIN leaves TwG_Kod as DBNull for articles without a group; the as-cast
                // turns that into an empty code.
                string groupCode = r["TwG_Kod"] as string ?? "";
                return new XElement("Article",
                    new XElement("Code", r["Twr_Kod"]), new XElement("Name", r["Twr_Nazwa"]), new XElement("Ean", r["Twr_EAN"]),
                    new XElement("Unit", r["Twr_JM"]), new XElement("Vat", Text(r["Twr_Stawka"])),
                    new XElement("Group", groupReplace != null && groupReplace.TryGetValue(groupCode, out string replaced) ? replaced : groupCode),
                    new XElement("Description", r["Twr_Opis"]),
                    new XElement("Attributes", attributes[r.Field<int>("Twr_TwrId")].Select(a =>
                        new XElement("Attribute", new XElement("Code", a["DeA_Kod"]), new XElement("Value", a["TwA_WartoscTxt"])))));
            }).ToList();
            // The elements are split into files of at most maxItems, named path_1, path_2 and so
            // on, each with its own Articles root.
            WritePackages(path, articles, maxItems, (file, items) => new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("Articles", items)).Save(file));
        }

        /// <summary>
        /// Stany towarów (suma magazynów z listy, wszystkich gdy null), z rozbiciem na magazyny, gdy onWarehouse;
        /// gdy diff, tylko towary, których stan zmienił się w ciągu daysDiff ostatnich dni
        /// </summary>
        List<XElement> QuantityList(string group, bool subGroup, string zeroWithoutAttributeCode, List<string> warehouses, bool diff, bool onWarehouse,
            bool includeRecipeStock, int daysDiff)
        {
            // This is the base list: every non-archived article in the group, including articles
            // that have no stock rows.
            var articles = Query("SELECT Twr_TwrId, Twr_Kod FROM Towary WHERE Twr_Archiwalny = 0" + GroupCondition(group, subGroup) + " ORDER BY Twr_Kod");
            // Stock rows are restricted to the given warehouse symbols (all warehouses when the
            // list is null) and grouped by article.
            var stock = Query("SELECT TwI_TwrId, Mag_Symbol, TwI_Ilosc, TwI_Data FROM TwrIlosci JOIN Magazyny ON Mag_MagID = TwI_MagId ORDER BY Mag_Symbol")
                .AsEnumerable().Where(s => warehouses == null || warehouses.Contains(s.Field<string>("Mag_Symbol"))).ToLookup(s => s.Field<int>("TwI_TwrId"));
            // Recipe rows are grouped by the product they build; each row gives one component and
            // how much of it one unit needs.
            var recipes = Query("SELECT Rec_TwrId, Rec_SkladnikTwrId, Rec_Ilosc FROM Receptury").AsEnumerable().ToLookup(r => r.Field<int>("Rec_TwrId"));
            var withAttribute = string.IsNullOrWhiteSpace(zeroWithoutAttributeCode) ? null : ArticlesWithAttribute(zeroWithoutAttributeCode);
            // Only warehouses that occur in the filtered stock become columns. Every article gets
            // an entry for each of them, with 0 where it has no rows.
            var symbols = stock.SelectMany(s => s).Select(s => s.Field<string>("Mag_Symbol")).Distinct().ToList();
            // Start of the window by the database date. Example: daysDiff 2 on day D gives
            // midnight of day D-1, so changes from yesterday and today count.
            DateTime changedFrom = GetDateTimeSql().Date.AddDays(1 - daysDiff);

            // Sums the article's rows for one warehouse; an article with no rows there gives 0.
            decimal OnWarehouse(int articleId, string symbol) => stock[articleId].Where(s => s.Field<string>("Mag_Symbol") == symbol).Sum(s => s.Field<decimal>("TwI_Ilosc"));

            var list = new List<XElement>();
            foreach (DataRow article in articles.Rows)
            {
                int id = article.Field<int>("Twr_TwrId");
                // In diff mode an article is kept only if at least one of its stock rows is dated
                // in the window, so an article with no stock rows is always skipped.
                if (diff && !stock[id].Any(s => s.Field<DateTime>("TwI_Data") >= changedFrom))
                    continue;
                var quantities = symbols.ToDictionary(symbol => symbol, symbol =>
                {
                    // Articles lacking the required attribute report 0 in every warehouse, recipe
                    // stock included.
                    if (withAttribute != null && !withAttribute.Contains(id))
                        return 0m;
                    decimal quantity = OnWarehouse(id, symbol);
                    // Adds how many complete units the components in the same warehouse could
                    // make: for each component, its stock divided by the amount needed, rounded
                    // down, then the smallest of these. Example: X needs 2 with 7 on hand → 3; Y
                    // needs 1 with 5 on hand → 5; so 3 is added.
                    if (includeRecipeStock && recipes[id].Any())
                        quantity += recipes[id].Min(r => Math.Floor(OnWarehouse(r.Field<int>("Rec_SkladnikTwrId"), symbol) / r.Field<decimal>("Rec_Ilosc")));
                    return quantity;
                });
                // Quantity is the total over all the listed warehouses.
                var element = new XElement("Article", new XElement("Code", article["Twr_Kod"]), new XElement("Quantity", Text(quantities.Values.Sum())));
                if (onWarehouse)
                    element.Add(new XElement("Warehouses", quantities.Select(q => new XElement("Warehouse", new XAttribute("Code", q.Key), Text(q.Value)))));
                list.Add(element);
            }
            return list;
        }

        public int generateArticleQuantityListXMLCount(string path, string group, bool subGroup, int maxItems, string zeroWithoutAttributeCode, List<string> warehouses,
            bool diff, bool onWarehouse, bool includeRecipeStock, int daysDiff = 2)
        {
            // Builds the whole list with the same rules as the generator, so the count equals the
            // number of Article elements it would write.
            return QuantityList(group, subGroup, zeroWithoutAttributeCode, warehouses, diff, onWarehouse, includeRecipeStock, daysDiff).Count;
        }

        public void generateArticleQuantityListXML(string path, string group, bool subGroup, int maxItems, string zeroWithoutAttributeCode, List<string> warehouses,
            bool diff, bool onWarehouse, bool includeRecipeStock, int daysDiff = 2)
        {
            WritePackages(path, QuantityList(group, subGroup, zeroWithoutAttributeCode, warehouses, diff, onWarehouse, includeRecipeStock, daysDiff), maxItems,
                (file, items) => new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("ArticlesQuantity", items)).Save(file));
        }

        DataTable PriceRows(string currency, string group, bool subGroup, Dictionary<int, string> priceTypes, DateTime? lastSync)
        {
            // One row per article price. The priceTypes keys restrict which price numbers are
            // included; a null or empty dictionary keeps all of them. A blank currency keeps every
            // currency. With lastSync, a row is kept when either the price or the article changed
            // after it.
            return Query("SELECT Twr_TwrId, Twr_Kod, TwC_TwCNumer, TwC_Wartosc, TwC_Waluta FROM TwrCeny JOIN Towary ON Twr_TwrId = TwC_TwrID WHERE Twr_Archiwalny = 0"
                + GroupCondition(group, subGroup) + (priceTypes != null && priceTypes.Count > 0 ? " AND TwC_TwCNumer IN (" + InList(priceTypes.Keys) + ")" : "")
                + " AND (COALESCE(@p0, '') = '' OR TwC_Waluta = @p0) AND (@p1 IS NULL OR TwC_TS_Mod > @p1 OR Twr_TS_Mod > @p1) ORDER BY Twr_Kod, TwC_TwCNumer",
                currency, lastSync);
        }

        public int GetArticlePriceListCount(string currency, string group, bool subGroup, Dictionary<int, string> priceTypes, DateTime? lastSync = null)
        {
            // Rows are per price, so counting distinct article ids gives the number of Article
            // elements the generator writes.
            return PriceRows(currency, group, subGroup, priceTypes, lastSync).AsEnumerable().Select(r => r.Field<int>("Twr_TwrId")).Distinct().Count();
        }

        public void generateArticlePriceListXML(string path, int packageCount, string currency, string group, bool subGroup, int maxItems,
            string zeroWithoutAttributeCode, Dictionary<int, string> priceTypes, DateTime? lastSync = null)
        {
            var withAttribute = string.IsNullOrWhiteSpace(zeroWithoutAttributeCode) ? null : ArticlesWithAttribute(zeroWithoutAttributeCode);
            // GroupBy keeps the order in which ids first appear, so articles stay sorted by code
            // and each article's prices by price number.
            var articles = PriceRows(currency, group, subGroup, priceTypes, lastSync).AsEnumerable().GroupBy(r => r.Field<int>("Twr_TwrId")).Select(a =>
                new XElement("Article", new XElement("Code", a.First()["Twr_Kod"]), new XElement("Prices", a.Select(p =>
                {
                    int type = p.Field<int>("TwC_TwCNumer");
                    return new XElement("Price", new XAttribute("Id", type),
                        new XAttribute("Name", priceTypes != null && priceTypes.TryGetValue(type, out string name) ? name : ""),
                        new XAttribute("Currency", p["TwC_Waluta"]), withAttribute == null || withAttribute.Contains(a.Key) ? Text(p["TwC_Wartosc"]) : "0");
                })))).ToList();
            WritePackages(path, articles, maxItems, (file, items) => new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("ArticlesPriceList", items)).Save(file));
        }

        const string PromotionSql = @"SELECT PRM_PrmId AS promotionId, COALESCE(PrE_TwrKod, '') AS main_items, COALESCE(PrE_TwGKod, '') AS main_items_group, {0}
            FROM PrmKarty JOIN PrmElem ON PrE_PrmId = PRM_PrmId WHERE PRM_Aktywna = 1 AND PRM_Typ = @p0 ORDER BY PRM_PrmId, PrE_Od, PrE_PrEId";

        /// <summary>
        /// from is quoted in backticks because FROM is a reserved word in MySQL.
        /// </summary>
        public DataTable GetPromotionsQuantityDiscount() => Query(string.Format(PromotionSql, "PrE_Rabat AS discount, PrE_Od AS `from`"), "quantity_discount");

        /// <summary>
        /// Same columns as products_gratis; only the type string differs.
        /// </summary>
        public DataTable GetPromotionsAmountGratis() => Query(string.Format(PromotionSql, "PrE_Krotnosc AS multiplication, PrE_Ilosc AS quantity, PrE_Od AS `from`"), "amount_gratis");

        public DataTable GetPromotionsProductsGratis() => Query(string.Format(PromotionSql, "PrE_Krotnosc AS multiplication, PrE_Ilosc AS quantity, PrE_Od AS `from`"), "products_gratis");

        public DataTable GetZestawyDlaPromocji() => Query("SELECT PrZ_PrmId AS promotionId, PrZ_TwrKod AS articleCode FROM PrmZestawy ORDER BY PrZ_PrZId");

        public DataTable GetAtricleGroup(string group, bool subGroup)
        {
            return Query("SELECT Twr_Kod AS articleCode FROM Towary WHERE Twr_Archiwalny = 0" + GroupCondition(group, subGroup) + " ORDER BY Twr_Kod");
        }

        /// <summary>
        /// Counts every active promotion and ignores lastSync, unlike generatePromotionListJSON.
        /// </summary>
        public int GetPromotionListCount() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM PrmKarty WHERE PRM_Aktywna = 1"));

        public void generatePromotionListJSON(string path, int packageCount, int maxItems, DateTime? lastSync)
        {
            // All elements and set rows are loaded once and looked up per promotion, not queried
            // per promotion.
            var elements = Query("SELECT * FROM PrmElem ORDER BY PrE_Od, PrE_PrEId").AsEnumerable().ToLookup(e => e.Field<int>("PrE_PrmId"));
            var sets = Query("SELECT PrZ_PrmId, PrZ_TwrKod FROM PrmZestawy ORDER BY PrZ_PrZId").AsEnumerable().ToLookup(s => s.Field<int>("PrZ_PrmId"));
            // Json.NET writes these anonymous objects with their property names as keys. The
            // as-casts turn DBNull into null, which is serialised as null.
            var promotions = Query("SELECT PRM_PrmId, PRM_Typ FROM PrmKarty WHERE PRM_Aktywna = 1 AND (@p0 IS NULL OR PRM_TS_Mod > @p0) ORDER BY PRM_PrmId", lastSync)
                .AsEnumerable().Select(p => new
                {
                    PromotionId = p.Field<int>("PRM_PrmId"),
                    Type = p.Field<string>("PRM_Typ"),
                    Items = elements[p.Field<int>("PRM_PrmId")].Select(e => new
                    {
                        ArticleCode = e["PrE_TwrKod"] as string,
                        ArticleGroup = e["PrE_TwGKod"] as string,
                        Discount = e["PrE_Rabat"] as decimal?,
                        From = e["PrE_Od"] as decimal?,
                        Multiplication = e["PrE_Krotnosc"] as int?,
                        Quantity = e["PrE_Ilosc"] as decimal?
                    }),
                    GratisItems = sets[p.Field<int>("PRM_PrmId")].Select(s => s.Field<string>("PrZ_TwrKod"))
                }).ToList();
            // Each package file holds a JSON array of promotions.
            WritePackages(path, promotions, maxItems, (file, items) => File.WriteAllText(file, JsonConvert.SerializeObject(items)));
        }

        public DataTable GetArticleRelationship(string quotedCodeList, string group, bool subGroup)
        {
            // An empty list becomes IN (NULL), which matches no article.
            if (string.IsNullOrWhiteSpace(quotedCodeList))
                quotedCodeList = "NULL";
            // kody przychodzą w apostrofach podwajanych jak w SQL Server: bez znaczenia specjalnego odwrotnego ukośnika
            return Query(@"SET SESSION sql_mode = CONCAT(@@sql_mode, ',NO_BACKSLASH_ESCAPES');
                SELECT Towary.Twr_Kod AS kod, COALESCE(r.Twr_Kod, '') AS kod_r FROM Towary
                LEFT JOIN TwrZamienniki ON TwZ_TwrId = Towary.Twr_TwrId LEFT JOIN Towary r ON r.Twr_TwrId = TwZ_ZamTwrId
                WHERE Towary.Twr_Kod IN (" + quotedCodeList + ")" + GroupCondition(group, subGroup).Replace("Twr_TwGID", "Towary.Twr_TwGID")
                + " ORDER BY Towary.Twr_Kod, r.Twr_Kod");
        }

        /// <summary>
        /// The aliases match the AGroup property names.
        /// </summary>
        public DataTable GetGroup() => Query("SELECT TwG_TwGID AS Id, TwG_GrOID AS ParentId, TwG_Kod AS Code, TwG_Nazwa AS Name FROM TwrGrupy ORDER BY TwG_TwGID");

        public DataTable GetKntGroup() => Query("SELECT Gru_GruID, Gru_Nazwa FROM Grupy ORDER BY Gru_GruID");

        /// <summary>
        /// Suma kontrolna grup: zmienia się, gdy zmienia się którakolwiek grupa
        /// </summary>
        int? Version(string sql)
        {
            object version = Scalar(sql);
            // SUM over an empty table returns NULL, which Scalar turns into null, so there is no
            // version.
            return version == null ? null : (int?)Convert.ToInt32(version);
        }

        /// <summary>
        /// Each row is hashed with its fields joined by '|', so ("1","23") and ("12","3") differ.
        /// The hashes are summed, which makes the result independent of row order. The modulo keeps
        /// the total below int's maximum so Convert.ToInt32 succeeds.
        /// </summary>
        public int? GetGroupCurrentVersion() => Version("SELECT SUM(CRC32(CONCAT_WS('|', TwG_TwGID, TwG_GrOID, TwG_Kod, TwG_Nazwa))) % 1000000007 FROM TwrGrupy");

        public int? GetKntGroupCurrentVersion() => Version("SELECT SUM(CRC32(CONCAT_WS('|', Gru_GruID, Gru_Nazwa))) % 1000000007 FROM Grupy");
    }
}
