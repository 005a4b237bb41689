/*
 * Serves SOAP operations around articles: a promotions XML built from three promotion tables,
 * article package counting and generation, retrieval of numbered package files, group lists,
 * stored files, and hand-off of received XML messages to a loader. Each operation logs the request
 * through say and checks credentials with UserAndPasswordIsOk, returning its own failure value on
 * a bad login. Package counting and package fetching share the articlePackageGenerator thread and
 * the lastArticlePackageCout field. A count call deletes old package files and starts the thread,
 * and later GetArticlePackage calls wait for the numbered files it writes. Write operations save
 * the message with SaveRecivedXmlFile and start the loader; SaveArticle then polls the loaded and
 * bad folders for the outcome.
 */
using EvraTo_AtomStore;
using EvraTo_AtomStore.Custom_Objects;
using Logger.WCFRequestListner.Attributes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace QuataRel.Services
{
    partial class SOAPService : ISOAPService
    {
        /// <summary>
        /// Builds one XML string whose promotions root holds three kinds of promotion element, in
        /// order: quantity_discount, amount_gratis and products_gratis. The result is the
        /// declaration and the document text joined by a newline. A bad login returns a return XML
        /// with code -2, and an exception inside the generation returns one with code -3 and the
        /// exception message.
        /// </summary>
        public string GetPromotions(string user, string password)
        {
            string rMethod = "GetPromotions";
            say(sayTpyes.odbieram, user, rMethod, "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, rMethod, "błąd logowania");
                return EvraTo_AtomStoreService.getReturnXML(false, "Błąd logowania", -2);
            }
            try
            {
                DataTable dtQ = atom.GetPromotionsQuantityDiscount();
                DataTable dtG = atom.GetPromotionsAmountGratis();

                XDocument Document = new XDocument(new XDeclaration("1.0", "utf-8", null));
                Document.Add(new XElement("promotions"));
                // itemsGroups caches article-group tables by group name across all three sections,
                // so a group is fetched from atom at most once per call. hashAkronim and
                // hashPromGroupId map a main article code or a group name to the quantity_discount
                // element already built for it.
                Dictionary<string, DataTable> itemsGroups = new Dictionary<string, DataTable>();
                Dictionary<string, XElement> hashAkronim = new Dictionary<string, XElement>();
                Dictionary<string, XElement> hashPromGroupId = new Dictionary<string, XElement>();
                // Each quantity-discount row adds one discount threshold. Rows with the same main
                // article code, or the same main group, merge into one promotion element. For
                // example, two rows for code A with from 10 and from 50 give one promotion with
                // two discount children.
                foreach (DataRow row in dtQ.Rows)
                {
                    int promotionId = Convert.ToInt32(row["promotionId"]);
                    XElement xPromotion;

                    string main_items = row["main_items"].ToString();
                    string main_items_group = row["main_items_group"].ToString();
                    // An empty main_items never hits this cache, so group-based rows always go to
                    // the else branch, even when their group was seen before.
                    if (main_items.Length > 0 && hashAkronim.ContainsKey(main_items))
                        xPromotion = hashAkronim[main_items];
                    else
                    {
                        xPromotion = new XElement("promotion", new XAttribute("type", "quantity_discount"));
                        // The element is attached to the root before the code knows whether it
                        // will be kept; the group branch below may detach it again.
                        Document.Root.Add(xPromotion);
                        xPromotion.Add(new XElement("main_items"));
                        xPromotion.Add(new XElement("discounts"));

                        if (main_items.Length > 0)
                        {
                            xPromotion.Descendants("main_items").FirstOrDefault().Add(new XElement("akronim", main_items));
                            hashAkronim.Add(main_items, xPromotion);
                        }
                        else
                        {
                            // A row needs either an article code or a real group name. An empty
                            // group, or the placeholder group value, sends the row to the
                            // exception below, which fails the whole response.
                            if (main_items_group.Length > 0 && main_items_group != "<nie określono>")
                            {
                                if (hashPromGroupId.ContainsKey(main_items_group))
                                {
                                    // For a group that was already seen, the new element is
                                    // detached from the root and the earlier promotion for that
                                    // group is reused, so all discounts for the group collect on
                                    // one element.
                                    xPromotion.Remove();
                                    xPromotion = hashPromGroupId[main_items_group];
                                }
                                else if (main_items_group.Length > 0 && main_items_group != "<nie określono>")
                                {
                                    DataTable dtg;
                                    if (itemsGroups.ContainsKey(main_items_group))
                                        dtg = itemsGroups[main_items_group];
                                    else
                                    {
                                        // The group's articles are fetched with true as the second
                                        // argument. The new promotion is registered under the
                                        // group name so that later rows for the same group find
                                        // it.
                                        dtg = atom.GetAtricleGroup(main_items_group, true);
                                        itemsGroups.Add(main_items_group, dtg);
                                        hashPromGroupId.Add(main_items_group, xPromotion);
                                    }

                                    var xMainItems = xPromotion.Descendants("main_items").FirstOrDefault();
                                    foreach (DataRow rowitem in dtg.Rows)
                                    {
                                        // Every article code in the group becomes an akronim child
                                        // of main_items, which expands a group promotion into its
                                        // member articles.
                                        xMainItems.Add(new XElement("akronim", rowitem["articleCode"]));
                                    }
                                }
                            }
                            else
                            {
                                throw new Exception("Błąd generowania danych");
                            }
                        }
                    }


                    // The discount value is the element content, and the threshold is the from
                    // attribute converted to decimal. A null or non-numeric from makes the
                    // conversion throw, and the catch turns the whole call into a code -3 result.
                    xPromotion.Descendants("discounts").FirstOrDefault().Add(new XElement("discount", new object[] { row["discount"], new XAttribute("from", Convert.ToDecimal(row["from"])) }));
                }


                // Amount-gratis rows are merged by promotionId rather than by article. Each
                // promotionId yields one promotion element whose gratis_items collect the articles
                // of all its rows.
                if (dtG.Rows.Count > 0)
                {
                    Dictionary<int, XElement> hashPromPromotionGId = new Dictionary<int, XElement>();
                    foreach (DataRow row in dtG.Rows)
                    {
                        int promotionId = Convert.ToInt32(row["promotionId"]);
                        string main_items = row["main_items"].ToString();
                        string main_items_group = row["main_items_group"].ToString();

                        XElement xPromotion;
                        if (hashPromPromotionGId.ContainsKey(promotionId))
                            xPromotion = hashPromPromotionGId[promotionId];
                        else
                        {
                            // The type and multiplication attributes come from the first row seen
                            // for a promotionId; later rows with that id only add gratis items.
                            xPromotion = new XElement("promotion", new object[] { new XAttribute("type", "amount_gratis"), new XAttribute("multiplicatoin", row["multiplication"]) });
                            Document.Root.Add(xPromotion);
                            xPromotion.Add(new XElement("gratis_items"));
                            hashPromPromotionGId.Add(promotionId, xPromotion);
                        }

                        // Each gratis article carries its own row's quantity and from as
                        // attributes, so one promotion can list different thresholds per article.
                        if (main_items.Length > 0)
                            xPromotion.Descendants("gratis_items").FirstOrDefault().Add(new XElement("akronim", new object[] { main_items, new XAttribute("quantity", row["quantity"]), new XAttribute("from", row["from"]) }));
                        else
                        {
                            // As in the discount section, a row with neither an article code nor a
                            // usable group name aborts the whole response.
                            if (main_items_group.Length > 0 && main_items_group != "<nie określono>")
                            {
                                DataTable dtg;
                                if (itemsGroups.ContainsKey(main_items_group))
                                    dtg = itemsGroups[main_items_group];
                                else
                                {
                                    // The group table may already be cached from the discount
                                    // section, in which case no new fetch happens.
                                    dtg = atom.GetAtricleGroup(main_items_group, true);
                                    itemsGroups.Add(main_items_group, dtg);
                                }

                                var xMainItems = xPromotion.Descendants("gratis_items").FirstOrDefault();
                                foreach (DataRow rowitem in dtg.Rows)
                                {
                                    // Group expansion copies the row's quantity and from onto
                                    // every member article of the group.
                                    xMainItems.Add(new XElement("akronim", new object[] { rowitem["articleCode"], new XAttribute("quantity", row["quantity"]), new XAttribute("from", row["from"]) }));
                                }
                            }
                            else
                            {
                                throw new Exception("Błąd generowania danych");
                            }
                        }
                    }
                }

                // dtZ is fetched once and filtered per promotion below to supply the gratis
                // articles of products-gratis promotions.
                DataTable dtZ = atom.GetZestawyDlaPromocji();

                // Each products-gratis row produces its own promotion element; unlike the other
                // sections, nothing is merged. Two rows with the same promotionId therefore give
                // two elements with the same gratis article list.
                foreach (DataRow row in atom.GetPromotionsProductsGratis().Rows)
                {
                    XElement xPromotion;
                    int promotionId = Convert.ToInt32(row["promotionId"]);
                    string main_items = row["main_items"].ToString();
                    string main_items_group = row["main_items_group"].ToString();
                    // Here multiplication and from are attributes of the promotion itself, not of
                    // the individual items.
                    xPromotion = new XElement("promotion", new object[] { new XAttribute("type", "products_gratis"),new XAttribute("multiplication", row["multiplication"]), new XAttribute("from", row["from"])});
                    Document.Root.Add(xPromotion);
                    xPromotion.Add(new XElement("main_items"));
                    xPromotion.Add(new XElement("gratis_items"));

                    if (main_items.Length > 0)
                        xPromotion.Descendants("main_items").FirstOrDefault().Add(new XElement("akronim", main_items));
                    else
                    {
                        // An article code takes precedence; otherwise the group is expanded into
                        // main_items as in the earlier sections, and a missing or placeholder
                        // group aborts the response.
                        if (main_items_group.Length > 0 && main_items_group != "<nie określono>")
                        {
                            if (main_items_group.Length > 0 && main_items_group != "<nie określono>")
                            {
                                DataTable dtg;
                                if (itemsGroups.ContainsKey(main_items_group))
                                    dtg = itemsGroups[main_items_group];
                                else
                                {
                                    dtg = atom.GetAtricleGroup(main_items_group, true);
                                    itemsGroups.Add(main_items_group, dtg);
                                }

                                var xMainItems = xPromotion.Descendants("main_items").FirstOrDefault();
                                foreach (DataRow rowitem in dtg.Rows)
                                {
                                    xMainItems.Add(new XElement("akronim", rowitem["articleCode"]));
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("Błąd generowania danych");
                        }
                    }

                    // DataTable.Select returns the dtZ rows matching the filter expression; for
                    // example, promotionId 7 gives the filter promotionId=7. Each matching article
                    // is written with the quantity of the products-gratis row, not a quantity
                    // taken from dtZ.
                    foreach (DataRow rowGratis in dtZ.Select($"promotionId={promotionId.ToString()}"))
                    {
                        xPromotion.Descendants("gratis_items").FirstOrDefault().Add(new XElement("akronim", new object[] { rowGratis["articleCode"], new XAttribute("quantity", row["quantity"])}));
                    }
                }

                say(sayTpyes.zwracam, user, rMethod, "XML");
                // XDocument.ToString leaves out the declaration, so it is prepended by hand.
                return Document.Declaration.ToString() + Environment.NewLine + Document.ToString();
            }
            catch (Exception ex)
            {
                sayException(user, rMethod, ex.Message);
                return EvraTo_AtomStoreService.getReturnXML(false, ex.Message, -3);
            }
        }

        /// <summary>
        /// Counts packages without a sync date. The LastChangeXHours setting then decides between a
        /// recent-changes set and a full set.
        /// </summary>
        public int GetArticlePackageCount(string user, string password)
        {
            DateTime? lastSyncDate = null;
            return GetArticlePackageCountAndGenerate(user, password, false, ref lastSyncDate);
        }
        /// <summary>
        /// A non-null lastSyncDate selects only changes since that date. When this call starts
        /// generation, the value is replaced with the next sync point for the caller to send back
        /// next time.
        /// </summary>
        public int GetArticlePackageDiffCount(string user, string password, ref DateTime? lastSyncDate)
        {
            return GetArticlePackageCountAndGenerate(user, password, false, ref lastSyncDate);
        }

        /// <summary>
        /// getAllArticles set to true skips the LastChangeXHours branch, so with no date the full
        /// article set is counted and generated.
        /// </summary>
        public int GetArticlePackageFullCount(string user, string password)
        {
            DateTime? lastSyncDate = null;
            return GetArticlePackageCountAndGenerate(user, password, true, ref lastSyncDate);
        }

        /// <summary>
        /// Returns the article groups followed, when contractor groups exist, by a synthetic root
        /// group and those groups under it. On a bad login or an exception it returns null and sets
        /// error.
        /// </summary>
        public List<AGroup> GetGroup(string user, string password, out string error)
        {
            error = "";
            try
            {
                say(sayTpyes.odbieram, user, "GetGroup", "");
                if (!UserAndPasswordIsOk(user, password))
                {

                    error = "błąd logowania";
                    return null;
                }

                // Field<int> throws on a null Id or ParentId, and the catch then turns the result
                // into null with error set.
                var Groups =  (from item in atom.GetGroup().AsEnumerable()
                             select new AGroup()
                             {
                                 Id = item.Field<int>("Id"),
                                 ParentId = item.Field<int>("ParentId"),
                                 Code = item.Field<string>("Code"),
                                 Name = item.Field<string>("Name")
                             })
                    .ToList();

                var KntGroups = atom.GetKntGroup().AsEnumerable();
                // The synthetic root is added only when at least one contractor-group row exists.
                if (KntGroups != null && KntGroups.Any())
                {
                    int primaryKntGroupId = -100000000;
                    Groups.Add(new AGroup()
                    {
                        Id = primaryKntGroupId,
                        ParentId = 0,
                        Code = "Grupy Kontrahentów",
                        Name = "Grupy Kontrahentów"
                    });
                    Groups.AddRange(
                        (from item in KntGroups
                         select new AGroup()
                         {
                             // Contractor group ids are negated and parented to the synthetic
                             // root; for example, Gru_GruID 12 becomes Id -12 with ParentId
                             // -100000000. Gru_Nazwa fills both Code and Name.
                             Id = -item.Field<int>("Gru_GruID"),
                             ParentId = primaryKntGroupId,
                             Code = item.Field<string>("Gru_Nazwa"),
                             Name = item.Field<string>("Gru_Nazwa")
                         })
                        .ToList()
                    );
                }

                return Groups;
            }
            catch (Exception ex)
            {
                sayException(user, "GetGroupCurrentVersion", ex);
                error = ex.ToString();
                return null;
            }
        }
        /// <summary>
        /// Combines two version numbers into one string, with a missing version counting as zero.
        /// For example, 5 and 3 give "8". When both are missing, or the sum is not above zero, it
        /// returns an empty string. A bad login or an exception returns null and sets error.
        /// </summary>
        public string GetGroupCurrentVersion(string user, string password, out string error)
        {
            error = "";
            try
            {
                say(sayTpyes.odbieram, user, "GetGroupCurrentVersion", "");
                if (!UserAndPasswordIsOk(user, password))
                {

                    error = "błąd logowania";
                    return null;
                }

                int? ver = atom.GetGroupCurrentVersion();
                int? kntVer = atom.GetKntGroupCurrentVersion();
                int verSum = 0;

                if(ver.HasValue)
                {
                    verSum += ver.Value;
                }

                if (kntVer.HasValue)
                {
                    verSum += kntVer.Value;
                }

                if (verSum > 0)
                {
                    return verSum.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                sayException(user, "GetGroupCurrentVersion", ex);
                error = ex.ToString();
                return null;
            }
        }
        /// <summary>
        /// If no generator thread is running, this counts matching articles and turns that into a
        /// package count. It then deletes old package files, moves lastSyncDate forward and starts
        /// a thread that writes the packages, returning the count without waiting. If a generator
        /// is still running, it returns the previous count and starts nothing. A bad login gives
        /// -2, and errors give -1.
        /// </summary>
        public int GetArticlePackageCountAndGenerate(string user, string password, bool getAllArticles, ref DateTime? lastSyncDate)
        {
            say(sayTpyes.odbieram, user, "GetAriclePackageCount", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetAriclePackageCount", "błąd logowania");
                return -2;
            }
            int retNoPackages = -1;

            try
            {
                // Only one generation runs at a time. Calls that arrive while the shared thread is
                // alive get lastArticlePackageCout instead of starting a new run.
                if (articlePackageGenerator == null || !articlePackageGenerator.IsAlive)
                {
                    // The caller's date is copied to a local for two reasons: lastSyncDate is
                    // overwritten further down, and C# lambdas cannot capture a ref parameter. The
                    // branch test and the thread bodies below both use this copy.
                    DateTime? date = lastSyncDate;

                    int noPackages = -1;
                    // Precedence is an explicit date first, then the LastChangeXHours window
                    // unless a full set is requested, then all articles. The same precedence picks
                    // the generator call below, so the count and the written files cover the same
                    // articles.
                    if (date != null)
                    {
                        noPackages = atom.getArticleDTCount(null, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, SettingsMain.Default.ArticlePackageOnlyWithAttributeCode, date);
                    }
                    else if (SettingsMain.Default.LastChangeXHours > 0 && !getAllArticles)
                    {
                        noPackages = atom.getArticleDTCount(SettingsMain.Default.LastChangeXHours, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, SettingsMain.Default.ArticlePackageOnlyWithAttributeCode);
                    }
                    else
                    {
                        noPackages = atom.getArticleDTCount(null, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, SettingsMain.Default.ArticlePackageOnlyWithAttributeCode);
                    }

                    if (noPackages > 0 && SettingsMain.Default.ArticlesXmlMaxItemsCount > 0)
                    {
                        // Rounds the article count up to whole packages. For example, 2501
                        // articles with a maximum of 1000 items per file give Ceiling(2.501) = 3.
                        // With the maximum at zero or below, the article count itself is returned.
                        noPackages = Convert.ToInt32(Math.Ceiling((decimal)noPackages / SettingsMain.Default.ArticlesXmlMaxItemsCount));
                    }

                    // A negative count becomes -1 and no generation starts. A count of zero still
                    // clears old files and starts a generator.
                    if (noPackages < 0)
                    {
                        noPackages = -1;
                    }
                    else
                    {
                        // Stored so that calls made while the generator runs can return this
                        // count.
                        lastArticlePackageCout = noPackages;
                        //usuń stare
                        string[] filesToDel = Directory.GetFiles(SettingsMain.Default.ArticlePackageTempFolder);
                        foreach (string fileToDel in filesToDel)
                        {
                            // Only files whose extension is .xml in any letter case and whose name
                            // starts with articlePackage are deleted; other files in the folder
                            // stay. Deleting before the thread starts keeps GetArticlePackage from
                            // finding a file left over from an earlier run.
                            if (Path.GetExtension(fileToDel).ToUpper() == ".XML" && ((Path.GetFileName(fileToDel)).StartsWith("articlePackage")))
                            {
                                File.Delete(fileToDel); //usuń plik
                            }
                        }
                        // The next sync point is the time returned by atom.GetDateTimeSql minus
                        // three minutes, so the next diff window overlaps this one by three
                        // minutes.
                        lastSyncDate = atom.GetDateTimeSql().AddMinutes(-3);

                        // Each ArticleGroupReplace entry is split on ';' into a key and a value;
                        // for example, "A;B" maps A to B. Entries without a ';' are skipped. A
                        // duplicate key makes Dictionary.Add throw after the old files are already
                        // deleted, and the catch then returns -1.
                        Dictionary <string,string> articleGroupReplaceDic = null;
                        if (SettingsMain.Default.ArticleGroupReplace != null && SettingsMain.Default.ArticleGroupReplace.Count > 0)
                        {
                            articleGroupReplaceDic = new Dictionary<string, string>();
                            foreach (string item in SettingsMain.Default.ArticleGroupReplace)
                            {
                                string[] kv = item.Split(';');
                                if(kv.Length > 1)
                                {
                                    articleGroupReplaceDic.Add(kv[0], kv[1]);
                                }
                            }
                        }

                        if (date != null)
                        {
                            // The thread captures the local date and the dictionary. Exceptions
                            // raised inside the thread are not caught by this method's try block.
                            articlePackageGenerator = new Thread(() =>
                            {
                                atom.generateArticleListXML(SettingsMain.Default.ArticlePackageTempFolder + @"\articlePackage.xml", articleGroupReplaceDic,
                                   null, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup,
                                   SettingsMain.Default.ArticlesXmlMaxItemsCount, SettingsMain.Default.ArticlePackageOnlyWithAttributeCode, SettingsMain.Default.ArticleHiddenAttriubes, date);
                            });
                            articlePackageGenerator.Start();

                        }
                        else if (SettingsMain.Default.LastChangeXHours > 0 && !getAllArticles)
                        {
                            articlePackageGenerator = new Thread(() =>
                            {
                                atom.generateArticleListXML(SettingsMain.Default.ArticlePackageTempFolder + @"\articlePackage.xml", articleGroupReplaceDic,
                                   SettingsMain.Default.LastChangeXHours, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup,
                                   SettingsMain.Default.ArticlesXmlMaxItemsCount, SettingsMain.Default.ArticlePackageOnlyWithAttributeCode, SettingsMain.Default.ArticleHiddenAttriubes);
                            });
                            articlePackageGenerator.Start();
                        }
                        else
                        {
                            articlePackageGenerator = new Thread(() =>
                            {
                                atom.generateArticleListXML(SettingsMain.Default.ArticlePackageTempFolder + @"\articlePackage.xml", articleGroupReplaceDic,
                                   null, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup,
                                   SettingsMain.Default.ArticlesXmlMaxItemsCount, SettingsMain.Default.ArticlePackageOnlyWithAttributeCode, SettingsMain.Default.ArticleHiddenAttriubes, null);
                            });
                            articlePackageGenerator.Start();
                        }
                    }

                    retNoPackages = noPackages;
                }
                else
                {
                    // This early return skips the closing log call and leaves lastSyncDate
                    // unchanged.
                    return lastArticlePackageCout;
                }
            }
            catch (Exception ex)
            {
                sayException(user, "GetAriclePackageCount", ex);
                retNoPackages = -1;
            }
            say(sayTpyes.zwracam, user, "GetAriclePackageCount", retNoPackages.ToString());
            return retNoPackages;
        }
        /// <summary>
        /// Returns the XML of package file articlePackage_N.xml from ArticlePackageTempFolder. If
        /// the file is not there yet and the generator thread is alive, the method polls until the
        /// file appears, the thread ends or the timeout runs out. It returns "-2" on a bad login
        /// and "-1" on any failure, including a timeout or a missing package.
        /// </summary>
        public string GetArticlePackage(string user, string password, int packageNumber)
        {
            say(sayTpyes.odbieram, user, "GetAriclePackage", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetAriclePackage", "błąd logowania");
                return "-2";
            }
            try
            {
                StringBuilder fileName = new StringBuilder();
                fileName.AppendFormat("{0}\\articlePackage_{1}.xml", SettingsMain.Default.ArticlePackageTempFolder, packageNumber);
                if (!File.Exists(fileName.ToString()))
                {
                    if (articlePackageGenerator != null && articlePackageGenerator.IsAlive)
                    {
                        //poczekajmy na plik
                        int counter = 0;
                        // The timeout is counted in 100 ms steps; for example, 30 seconds gives a
                        // limit of 300 polls. A setting of zero or below still sleeps once, then
                        // throws, because counter 1 >= limit.
                        int limit = SettingsMain.Default.ArticlePackageTimeOutInSec * 10;
                        do
                        {
                            Thread.Sleep(100);
                            counter++;
                            if(counter >= limit)
                            {
                                throw new Exception("Timeout");
                            }
                        } while (articlePackageGenerator.IsAlive && !File.Exists(fileName.ToString()));

                        // The thread can end without writing this number, for example when
                        // packageNumber is beyond the count, and that ends in the missing-package
                        // error.
                        if (!File.Exists(fileName.ToString()))
                        {
                            throw new Exception("Brak paczki");
                        }
                    }
                    else
                    {
                        throw new Exception("Brak paczki");
                    }
                }
                XDocument doc;

                // A file that is not well-formed XML makes Load throw, which gives "-1".
                doc = XDocument.Load(fileName.ToString());
                say(sayTpyes.zwracam, user, "GetAriclePackage", Path.GetFileName(fileName.ToString()));
                return doc.Declaration.ToString() + Environment.NewLine + doc.ToString();
            }
            catch (Exception ex)
            {
                sayException(user, "GetAriclePackage", ex);
            }
            return "-1";
        }
        /// <summary>
        /// Same waiting logic as GetArticlePackage, but for customerPackage_N.xml in
        /// CustomerPackageTempFolder. It waits on customerPackageGenerator and uses
        /// CustomerPackageTimeOutInSec as its timeout.
        /// </summary>
        public string GetCustomerPackage(string user, string password, int packageNumber)
        {
            say(sayTpyes.odbieram, user, "GetCustomerPackage", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetCustomerPackage", "błąd logowania");
                return "-2";
            }
            try
            {
                StringBuilder fileName = new StringBuilder();
                fileName.AppendFormat("{0}\\customerPackage_{1}.xml", SettingsMain.Default.CustomerPackageTempFolder, packageNumber);
                if (!File.Exists(fileName.ToString()))
                {
                    if (customerPackageGenerator != null && customerPackageGenerator.IsAlive)
                    {
                        //poczekajmy na plik
                        int counter = 0;
                        int limit = SettingsMain.Default.CustomerPackageTimeOutInSec * 10;
                        do
                        {
                            Thread.Sleep(100);
                            counter++;
                            if (counter >= limit)
                            {
                                throw new Exception("Timeout");
                            }
                        } while (customerPackageGenerator.IsAlive && !File.Exists(fileName.ToString()));

                        if (!File.Exists(fileName.ToString()))
                        {
                            throw new Exception("Brak paczki");
                        }
                    }
                    else
                    {
                        throw new Exception("Brak paczki");
                    }
                }
                XDocument doc;

                doc = XDocument.Load(fileName.ToString());
                say(sayTpyes.zwracam, user, "GetCustomerPackage", Path.GetFileName(fileName.ToString()));
                return doc.Declaration.ToString() + Environment.NewLine + doc.ToString();
            }
            catch (Exception ex)
            {
                sayException(user, "GetCustomerPackage", ex);
            }
            return "-1";
        }

        /// <summary>
        /// Looks up file bytes in atom.getFile by id, passing an empty name. It returns null on a
        /// bad login, on an id of zero or below, or when getFile returns null. The size is logged
        /// in kilobytes; for example, 2048 bytes logs 2.
        /// </summary>
        public byte[] GetFileById(string user, string password, int fileId)
        {
            say(sayTpyes.odbieram, user, "GetFileById(" + fileId.ToString() + ")", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetFileById", "błąd logowania");
                sayException(user, "GetFileById", "błąd logowania");
                return null;
            }
            if (fileId <= 0)
            {
                sayException(user, "GetFileById", "Błedne dane wejściowe");
                return null;
            }
            // There is no try block here, so an exception from getFile propagates to the caller.
            byte[] ret = atom.getFile(fileId, "");
            if (ret != null)
                say(sayTpyes.zwracam, user, "GetFileById", (ret.Length / 1024.0f).ToString());
            else
                sayException(user, "GetFileById", "brak pliku");

            return ret;
        }

        /// <summary>
        /// Same lookup by name, passing id 0. Null, empty or whitespace-only names are rejected
        /// before atom is called.
        /// </summary>
        public byte[] GetFile(string user, string password, string fileName)
        {
            say(sayTpyes.odbieram, user, "GetFile(" + fileName + ")", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetFile", "błąd logowania");
                sayException(user, "GetFile", "błąd logowania");
                return null;
            }
            if (string.IsNullOrWhiteSpace(fileName))
            {
                sayException(user, "GetFile", "Błedne dane wejściowe");
                return null;
            }
            byte[] ret = atom.getFile(0,fileName);
            if (ret != null)
                say(sayTpyes.zwracam, user, "GetFile", (ret.Length / 1024.0f).ToString());
            else
                sayException(user, "GetFile", "brak pliku");

            return ret;
        }

        /// <summary>
        /// Saves the message as a received XML file, starts the loader and returns success with the
        /// saved file name without waiting for processing. A loader start failure is only logged
        /// and the result is still success. A save failure returns a failure XML, and a bad login
        /// returns null.
        /// </summary>
        public string AddArticle(string user, string password, byte[] message)
        {
            try
            {
                say(sayTpyes.odbieram, user, "AddArticle", "");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "AddArticle", "błąd logowania");
                    return null;
                }
                string fileName = SaveRecivedXmlFile(message, "article");

                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception ex)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", ex);
                }

                say(sayTpyes.zwracam, user, "AddArticle", fileName);
                return EvraTo_AtomStoreService.getReturnXML(true, fileName);
            }
            catch (Exception ex)
            {
                sayException(user, "AddArticle", ex);
                return EvraTo_AtomStoreService.getReturnXML(false, ex.Message);
            }
        }

        /// <summary>
        /// Saves the message and starts the loader; unlike AddArticle, a loader start failure
        /// becomes a failure result. It then polls every half second for up to 240 seconds for
        /// either the processed file or an error file, both named after the saved file.
        /// </summary>
        public string SaveArticle(string user, string password, byte[] message)
        {
            try
            {
                say(sayTpyes.odbieram, user, "SaveArticle", "");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "SaveArticle", "błąd logowania");
                    return null;
                }
                string fileName = SaveRecivedXmlFile(message, "SaveArticle");

                startWelbelioXlAtomStoreXmlLoader();

                // For a saved name ending in abc.xml, the loop waits for abc.xml in
                // recivedLoadedFolder or abc_errMsg.xml in recivedBadFolder. The loaded file is
                // checked first in each pass.
                string loadedFile = string.Format(@"{0}\{1}.xml", EvraTo_AtomStore.Settings.recivedLoadedFolder, Path.GetFileNameWithoutExtension(fileName));
                string filename_errMsg = string.Format(@"{0}\{1}_errMsg.xml", EvraTo_AtomStore.Settings.recivedBadFolder, Path.GetFileNameWithoutExtension(fileName));

                Stopwatch sw = new Stopwatch();
                sw.Start();

                do
                {
                    Thread.Sleep(500);
                    if (File.Exists(loadedFile))
                    {
                        // A found file is read only after a further 500 ms pause. Loading parses
                        // it, so a loaded file that is not well-formed XML makes the call report
                        // failure.
                        Thread.Sleep(500);
                        XDocument doc = XDocument.Load(loadedFile);
                        return EvraTo_AtomStoreService.getReturnXML(true, fileName);
                    }
                    else if (File.Exists(filename_errMsg))
                    {
                        Thread.Sleep(500);
                        XDocument doc = XDocument.Load(filename_errMsg);
                        // The error file needs a return root with a message child, and that text
                        // becomes the failure message. If either element is missing, the resulting
                        // exception also ends in a failure result.
                        XElement el = doc.Element("return").Element("message");
                        throw new Exception(el.Value);
                    }

                } while (sw.Elapsed.TotalSeconds < 240); 

                // Reached when neither file appears within 240 seconds on the stopwatch.
                throw new Exception($"Ządanie nie zostalo przetworzone przez loadera");


            }
            catch (Exception ex)
            {
                sayException(user, "startEvraTo!AtomStoreXmlLoader", ex);
                return EvraTo_AtomStoreService.getReturnXML(false, ex.Message);
            }
        }

        /// <summary>
        /// Same fire-and-forget pattern as AddArticle for bank-account messages, saved with the
        /// addOrEditCustomerBankAccount prefix.
        /// </summary>
        public string AddOrEditCustomerBankAccount(string user, string password, byte[] message)
        {
            try
            {
                say(sayTpyes.odbieram, user, "AddOrEditCustomerBankAccount", "");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "AddOrEditCustomerBankAccount", "błąd logowania");
                    return null;
                }
                string fileName = SaveRecivedXmlFile(message, "addOrEditCustomerBankAccount");

                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception ex)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", ex);
                }

                say(sayTpyes.zwracam, user, "AddOrEditCustomerBankAccount", fileName);
                return EvraTo_AtomStoreService.getReturnXML(true, fileName);
            }
            catch (Exception ex)
            {
                sayException(user, "AddOrEditCustomerBankAccount", ex);
                return EvraTo_AtomStoreService.getReturnXML(false, ex.Message);
            }
        }


        /// <summary>
        /// Same fire-and-forget pattern as AddArticle for article edits, saved with the editArticle
        /// prefix.
        /// </summary>
        public string EditArticle(string user, string password, byte[] message)
        {
            try
            {
                say(sayTpyes.odbieram, user, "EditArticle", "");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "EditArticle", "błąd logowania");
                    return null;
                }
                string fileName = SaveRecivedXmlFile(message, "editArticle");

                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception ex)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", ex);
                }

                say(sayTpyes.zwracam, user, "EditArticle", fileName);
                return EvraTo_AtomStoreService.getReturnXML(true, fileName);
            }
            catch (Exception ex)
            {
                sayException(user, "EditArticle", ex);
                return EvraTo_AtomStoreService.getReturnXML(false, ex.Message);
            }
        }
    }
}
