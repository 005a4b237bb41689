/*
 * Exposes SOAP operations that hand out article price lists and stock quantities as numbered XML
 * package files, which are built on a background thread. Each *Count method authenticates the
 * caller and asks the atom store how many items there are. It turns that item count into a package
 * count, deletes that kind's old package files and starts a thread that writes the new ones into
 * ArticlePackageTempFolder. The matching *Package method then loads one numbered file and returns
 * its XML, polling until it appears while the generator thread is still running. Price packages
 * use one generator thread and count field; all four quantity kinds share a second pair, told
 * apart by thread Name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using EvraTo_AtomStore;

namespace QuataRel.Services
{
    partial class SOAPService : ISOAPService
    {
        /// <summary>
        /// Returns the number of price-list packages, -2 on failed login or -1 on error, and starts
        /// their background generation. Callers are expected to call this first and then request
        /// packages by number through GetArticlePriceListPackage.
        /// </summary>
        public int GetArticlePriceListCount(string user, string password)
        {
            say(sayTpyes.odbieram, user, "GetArticlePriceListCount", "");
            // The login failure returns before the try block, so -2 is distinct from the -1 used
            // for every other failure.
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticlePriceListCount", "błąd logowania");
                return -2;
            }

            // -1 is the default so any path that never assigns a real count reports failure.
            int result = -1;
            try
            {
                string currencyCode = "";

                // A new generation starts only when no price thread exists or the last one has
                // finished. While one is running, the count it was started with is returned
                // instead, so repeated calls never restart or overlap generation.
                if (articlePriceListGenerator == null || !articlePriceListGenerator.IsAlive)
                {
                    var priceTypeDic = GetPriceTypeDic();
                    // The price-type dictionary is read once and reused by the thread below, so
                    // the count and the generated files are based on the same price types.
                    result = atom.GetArticlePriceListCount(currencyCode, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, priceTypeDic);
                    // Converts items to packages only when there are items and a positive maximum
                    // per package. With a maximum of 0 or less, the raw item count is kept as the
                    // result.
                    if (result > 0 && SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount > 0)
                    {
                        // Ceiling division, e.g. 2500 items with a maximum of 1000 per package
                        // gives 2.5, rounded up to 3 packages; exactly 2000 items gives 2.
                        result = Convert.ToInt32(Math.Ceiling((decimal)result / SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount));
                    }
                    // Any negative value from the store is normalised to -1, and in that case no
                    // files are deleted and no thread is started.
                    if (result < 0)
                    {
                        result = -1;
                    }
                    else
                    {
                        // Cached here so that calls made while the thread below is still running
                        // can return the same count at the early-return branch.
                        lastArticlePriceListPackageCout = result;
                        // Old price packages are removed before the new run. Otherwise
                        // GetArticlePriceListPackage, which returns any existing file at once,
                        // could serve a package from the previous generation. A count of 0 still
                        // clears the folder and starts the thread.
                        var existingFiles = Directory.GetFiles(SettingsMain.Default.ArticlePackageTempFolder);
                        foreach (var existingFile in existingFiles)
                        {
                            // Matches only .xml files, case-insensitively, whose name begins with
                            // the price-list prefix, so quantity packages in the same folder are
                            // left alone.
                            if (Path.GetExtension(existingFile).ToUpper() == ".XML" && Path.GetFileName(existingFile).StartsWith("articlePriceListPackage"))
                            {
                                File.Delete(existingFile);
                            }
                        }
                        // The thread writes the package files using the package count computed
                        // above, the same group settings and the same price-type dictionary that
                        // produced the count.
                        articlePriceListGenerator = new Thread(() => { atom.generateArticlePriceListXML(SettingsMain.Default.ArticlePackageTempFolder + @"\articlePriceListPackage.xml", result, currencyCode, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount, SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, priceTypeDic); });
                        articlePriceListGenerator.Start();
                    }
                }
                else
                {
                    // Returns straight away without the exit log entry written at the end of the
                    // method.
                    return lastArticlePriceListPackageCout;
                }
            }
            catch (Exception e)
            {
                // Exceptions from the store, the file deletion or the thread start are logged and
                // reported as -1.
                sayException(user, "GetArticlePriceListCount", e);
                result = -1;
            }
            // The exit log records the value actually returned, including -1 after an exception.
            say(sayTpyes.zwracam, user, "GetArticlePriceListCount", result.ToString());
            return result;
        }

        /// <summary>
        /// Returns the XML of price-list package number packageNumber. On failure it returns an
        /// error document from getReturnXML: code -2 for a failed login, -3 for a timeout, a
        /// missing file or a load error.
        /// </summary>
        public string GetArticlePriceListPackage(string user, string password, int packageNumber)
        {
            say(sayTpyes.odbieram, user, "GetArticlePriceListPackage", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticlePriceListPackage", "błąd logowania");
                return EvraTo_AtomStoreService.getReturnXML(false, "Błąd logowania", -2);
            }

            try
            {
                var sb = new System.Text.StringBuilder();
                // Builds the path as
                // ArticlePackageTempFolder\articlePriceListPackage_{packageNumber}.xml. The same
                // string is rebuilt by each later sb.ToString() call.
                sb.AppendFormat(@"{0}\articlePriceListPackage_{1}.xml", SettingsMain.Default.ArticlePackageTempFolder, packageNumber);
                // Waits only when the file is not there yet and the price generator is still
                // running. If the file already exists, it is loaded at once without checking the
                // thread.
                if (!File.Exists(sb.ToString()) && articlePriceListGenerator != null && articlePriceListGenerator.IsAlive)
                {
                    int c = 0;
                    // The timeout setting is in seconds and each poll sleeps 100 ms, so the poll
                    // limit is seconds × 10. For example, 30 s gives at most 300 polls.
                    int max = SettingsMain.Default.ArticlePackageTimeOutInSec * 10;
                    // The loop ends as soon as the file appears or the generator thread stops.
                    // After the limit it throws, and the catch turns that into a -3 error
                    // document.
                    do
                    {
                        Thread.Sleep(100);
                        c++;
                        if (c >= max)
                            throw new Exception("Timeout");
                    } while (articlePriceListGenerator.IsAlive && !File.Exists(sb.ToString()));
                    // The thread may end without ever writing this package number, e.g. when the
                    // number is beyond the generated count. That case is reported as a missing
                    // package.
                    if (!File.Exists(sb.ToString()))
                        throw new Exception("Brak paczki");
                }
                else if (!File.Exists(sb.ToString()))
                {
                    // No file and no running generator means the package was never produced or was
                    // deleted by a later count call.
                    throw new Exception("Brak paczki");
                }

                var _xml = new XmlDocument();
                // The file is parsed as XML, so a malformed file raises an exception and is
                // reported as a -3 error document instead of being returned.
                _xml.Load(sb.ToString());
                say(sayTpyes.zwracam, user, "GetArticlePriceListPackage", Path.GetFileName(sb.ToString()));
                // Returns the document re-serialised by XmlDocument rather than the raw file
                // bytes.
                return _xml.InnerXml;
            }
            catch (Exception e)
            {
                // Only the message is logged here, unlike the count methods, which log the whole
                // exception.
                sayException(user, "GetArticlePriceListPackage", e.Message);
                return EvraTo_AtomStoreService.getReturnXML(false, e.Message, -3);
            }
        }

        /// <summary>
        /// Returns quantity package packageNumber from files named articleQuantityPackage_{n}.xml,
        /// which GetArticleQuantityPackageCount has the shared quantity thread produce. Error codes
        /// and the polling rules are the same as for price packages.
        /// </summary>
        public string GetArticleQuantityPackage(string user, string password, int packageNumber)
        {
            say(sayTpyes.odbieram, user, "GetArticleQuantity", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleQuantityPackage", "błąd logowania");
                return EvraTo_AtomStoreService.getReturnXML(false, "Błąd logowania", -2);
            }

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat(@"{0}\articleQuantityPackage_{1}.xml", SettingsMain.Default.ArticlePackageTempFolder, packageNumber);
                // Waits on the quantity generator field shared by all four quantity kinds. Polling
                // therefore continues while that thread is alive, whichever kind it is generating.
                if (!File.Exists(sb.ToString()) && articleQuantityPackageGenerator != null && articleQuantityPackageGenerator.IsAlive)
                {
                    int c = 0;
                    // Same limit as for prices: ArticlePackageTimeOutInSec × 10 polls of 100 ms
                    // each.
                    int max = SettingsMain.Default.ArticlePackageTimeOutInSec * 10;
                    do
                    {
                        Thread.Sleep(100);
                        c++;
                        if (c >= max)
                            throw new Exception("Timeout");
                    } while (articleQuantityPackageGenerator.IsAlive && !File.Exists(sb.ToString()));
                    if (!File.Exists(sb.ToString()))
                        throw new Exception("Brak paczki");
                }
                else if (!File.Exists(sb.ToString()))
                {
                    throw new Exception("Brak paczki");
                }

                // Loaded as XML, so a malformed file ends in the catch below with code -3.
                var _xml = new XmlDocument();
                _xml.Load(sb.ToString());
                say(sayTpyes.zwracam, user, "GetArticleQuantityPackage", Path.GetFileName(sb.ToString()));
                return _xml.InnerXml;
            }
            catch (Exception e)
            {
                sayException(user, "GetArticleQuantityPackage", e.Message);
                return EvraTo_AtomStoreService.getReturnXML(false, e.Message, -3);
            }
        }

        /// <summary>
        /// Returns a package produced by GetArticleQuantityPackageDiffCount, read from
        /// articleQuantityDiffPackage_{n}.xml, with the same waiting and error-code rules as the
        /// other package getters.
        /// </summary>
        public string GetArticleQuantityPackageDiff(string user, string password, int packageNumber)
        {
            say(sayTpyes.odbieram, user, "GetArticleQuantityDiff", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleQuantityPackageDiff", "błąd logowania");
                return EvraTo_AtomStoreService.getReturnXML(false, "Błąd logowania", -2);
            }

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat(@"{0}\articleQuantityDiffPackage_{1}.xml", SettingsMain.Default.ArticlePackageTempFolder, packageNumber);
                // The shared quantity thread is checked, so if it is generating another quantity
                // kind the loop simply polls until that thread ends or the file shows up.
                if (!File.Exists(sb.ToString()) && articleQuantityPackageGenerator != null && articleQuantityPackageGenerator.IsAlive)
                {
                    int c = 0;
                    int max = SettingsMain.Default.ArticlePackageTimeOutInSec * 10;
                    do
                    {
                        Thread.Sleep(100);
                        c++;
                        if (c >= max)
                            throw new Exception("Timeout");
                    } while (articleQuantityPackageGenerator.IsAlive && !File.Exists(sb.ToString()));
                    if (!File.Exists(sb.ToString()))
                        throw new Exception("Brak paczki");
                }
                else if (!File.Exists(sb.ToString()))
                {
                    throw new Exception("Brak paczki");
                }

                var _xml = new XmlDocument();
                _xml.Load(sb.ToString());
                say(sayTpyes.zwracam, user, "GetArticleQuantityPackageDiff", Path.GetFileName(sb.ToString()));
                return _xml.InnerXml;
            }
            catch (Exception e)
            {
                sayException(user, "GetArticleQuantityPackageDiff", e.Message);
                return EvraTo_AtomStoreService.getReturnXML(false, e.Message, -3);
            }
        }

        /// <summary>
        /// Returns a package produced by GetArticleQuantityOnWarehousePackageDiffCount, read from
        /// articleQuantityOnWarehouseDiffPackage_{n}.xml. Login failure gives code -2; timeouts,
        /// missing files and load errors give -3.
        /// </summary>
        public string GetArticleQuantityOnWarehousePackageDiff(string user, string password, int packageNumber)
        {
            say(sayTpyes.odbieram, user, "GetArticleQuantityOnWarehouseDiff", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleQuantityOnWarehousePackageDiff", "błąd logowania");
                return EvraTo_AtomStoreService.getReturnXML(false, "Błąd logowania", -2);
            }

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat(@"{0}\articleQuantityOnWarehouseDiffPackage_{1}.xml", SettingsMain.Default.ArticlePackageTempFolder, packageNumber);
                // Same polling rule as the other quantity getters: wait only while the file is
                // missing and the shared quantity thread is alive.
                if (!File.Exists(sb.ToString()) && articleQuantityPackageGenerator != null && articleQuantityPackageGenerator.IsAlive)
                {
                    int c = 0;
                    int max = SettingsMain.Default.ArticlePackageTimeOutInSec * 10;
                    do
                    {
                        Thread.Sleep(100);
                        c++;
                        if (c >= max)
                            throw new Exception("Timeout");
                    } while (articleQuantityPackageGenerator.IsAlive && !File.Exists(sb.ToString()));
                    if (!File.Exists(sb.ToString()))
                        throw new Exception("Brak paczki");
                }
                else if (!File.Exists(sb.ToString()))
                {
                    throw new Exception("Brak paczki");
                }

                var _xml = new XmlDocument();
                _xml.Load(sb.ToString());
                say(sayTpyes.zwracam, user, "GetArticleQuantityOnWarehouseDiffPackage", Path.GetFileName(sb.ToString()));
                return _xml.InnerXml;
            }
            catch (Exception e)
            {
                sayException(user, "GetArticleQuantityPackage", e.Message);
                return EvraTo_AtomStoreService.getReturnXML(false, e.Message, -3);
            }
        }

        /// <summary>
        /// Returns a package produced by GetArticleQuantityOnWarehousePackageCount, read from
        /// articleQuantityOnWarehousePackage_{n}.xml, with the shared polling and error-code
        /// behaviour.
        /// </summary>
        public string GetArticleQuantityOnWarehousePackage(string user, string password, int packageNumber)
        {
            say(sayTpyes.odbieram, user, "GetArticleQuantityOnWarehouse", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleQuantityOnWarehousePackage", "błąd logowania");
                return EvraTo_AtomStoreService.getReturnXML(false, "Błąd logowania", -2);
            }

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat(@"{0}\articleQuantityOnWarehousePackage_{1}.xml", SettingsMain.Default.ArticlePackageTempFolder, packageNumber);
                // Polls every 100 ms for up to ArticlePackageTimeOutInSec × 10 iterations while
                // the shared quantity thread runs and this file is missing.
                if (!File.Exists(sb.ToString()) && articleQuantityPackageGenerator != null && articleQuantityPackageGenerator.IsAlive)
                {
                    int c = 0;
                    int max = SettingsMain.Default.ArticlePackageTimeOutInSec * 10;
                    do
                    {
                        Thread.Sleep(100);
                        c++;
                        if (c >= max)
                            throw new Exception("Timeout");
                    } while (articleQuantityPackageGenerator.IsAlive && !File.Exists(sb.ToString()));
                    if (!File.Exists(sb.ToString()))
                        throw new Exception("Brak paczki");
                }
                else if (!File.Exists(sb.ToString()))
                {
                    throw new Exception("Brak paczki");
                }

                var _xml = new XmlDocument();
                _xml.Load(sb.ToString());
                say(sayTpyes.zwracam, user, "GetArticleQuantityOnWarehousePackage", Path.GetFileName(sb.ToString()));
                return _xml.InnerXml;
            }
            catch (Exception e)
            {
                sayException(user, "GetArticleQuantityPackage", e.Message);
                return EvraTo_AtomStoreService.getReturnXML(false, e.Message, -3);
            }
        }

        /// <summary>
        /// Turns a semicolon-separated string of warehouse codes into a list, or null when it
        /// contains no usable code. Entries are not trimmed, e.g. "A;;B; " gives ["A", "B"], but
        /// "A; B" gives ["A", " B"].
        /// </summary>
        private List<string> GetWarehouseCodeListByString(string warehouseCodes)
        {
            List<string> validWarehouseCodeList = null;
            if (!String.IsNullOrWhiteSpace(warehouseCodes))
            {
                // Blank and whitespace-only pieces, such as those from doubled or trailing
                // separators, are dropped.
                validWarehouseCodeList = warehouseCodes.Split(';').Where(a => !String.IsNullOrWhiteSpace(a)).ToList();
            }
            // Null is returned both for blank input and for input made only of separators, so
            // callers receive either null or a non-empty list, never an empty one.
            if (validWarehouseCodeList == null || validWarehouseCodeList.Count == 0)
            {
                return null;
            }
            return validWarehouseCodeList;
        }


        /// <summary>
        /// Counts warehouse-based quantity packages for the given codes, then starts the thread
        /// that writes articleQuantityOnWarehousePackage_{n}.xml. quantityFromLastTwoDays is passed
        /// through unchanged as the first flag of both store calls, and the second flag is always
        /// true.
        /// </summary>
        public int GetArticleQuantityOnWarehousePackageCount(string user, string password, string warehouseCodes, bool quantityFromLastTwoDays = false)
        {
            say(sayTpyes.odbieram, user, "GetArticleQuantityOnWarehousePackageCount", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleQuantityOnWarehousePackageCount", "błąd logowania");
                return -2;
            }

            int result = -1;
            try
            {
                // inna paczka ilości w trakcie generowania: czekam aż się zakończy, zanim zacznę swoją
                if (articleQuantityPackageGenerator != null && articleQuantityPackageGenerator.Name != "articleQuantityOnWarehousePackage" && !articleQuantityPackageGenerator.Join(SettingsMain.Default.ArticlePackageTimeOutInSec * 1000))
                    throw new Exception("Timeout");
                // After the Join above, a thread of another kind has finished, so this branch
                // runs. Only a still-running thread of this same kind skips generation and returns
                // the cached count.
                if (articleQuantityPackageGenerator == null || !articleQuantityPackageGenerator.IsAlive)
                {
                    // Codes come from the caller here, whereas the settings-based methods read
                    // SettingsMain.Default.WarehouseCodeList.
                    var warehouseCodeList = GetWarehouseCodeListByString(warehouseCodes);
                    // The count call gets the same arguments as the generator started below, so
                    // the package count matches the files that will be written.
                    result = atom.generateArticleQuantityListXMLCount(SettingsMain.Default.ArticlePackageTempFolder + @"\articleQuantityOnWarehousePackage.xml",
                    SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup,
                    SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount,
                    SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, warehouseCodeList,
                    quantityFromLastTwoDays, true, SettingsMain.Default.IncludeRecipeStock);
                    // Same ceiling division as for prices, using ArticlesQuantityXmlMaxItemsCount,
                    // e.g. 101 items with a maximum of 50 gives 3 packages.
                    if (result > 0 && SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount > 0)
                    {
                        result = Convert.ToInt32(Math.Ceiling((decimal)result / SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount));
                    }
                    if (result < 0)
                    {
                        result = -1;
                    }
                    else
                    {
                        // This count field is shared by all quantity kinds and holds the count of
                        // whichever kind started last.
                        lastArticleQuantityPackageCout = result;
                        var existingFiles = Directory.GetFiles(SettingsMain.Default.ArticlePackageTempFolder);
                        foreach (var existingFile in existingFiles)
                        {
                            // Deletes only this kind's files. The prefix
                            // "articleQuantityOnWarehousePackage" does not match
                            // "articleQuantityOnWarehouseDiffPackage" or the settings-based
                            // prefixes.
                            if (Path.GetExtension(existingFile).ToUpper() == ".XML" && Path.GetFileName(existingFile).StartsWith("articleQuantityOnWarehousePackage"))
                            {
                                File.Delete(existingFile);
                            }
                        }
                        // The thread Name marks which quantity kind is running. The other count
                        // methods compare it before deciding to wait with Join or to reuse the
                        // cached count.
                        articleQuantityPackageGenerator = new Thread(() => { atom.generateArticleQuantityListXML(SettingsMain.Default.ArticlePackageTempFolder + @"\articleQuantityOnWarehousePackage.xml", SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount, SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, warehouseCodeList, quantityFromLastTwoDays, true, SettingsMain.Default.IncludeRecipeStock); }) { Name = "articleQuantityOnWarehousePackage" };
                        articleQuantityPackageGenerator.Start();
                    }
                }
                else
                {
                    // Reached only when a thread of this same kind is still alive, because a
                    // thread of another kind has already been joined. Returns without an exit log
                    // entry.
                    return lastArticleQuantityPackageCout;
                }
            }
            catch (Exception e)
            {
                sayException(user, "GetArticleQuantityOnWarehousePackageCount", e);
                result = -1;
            }
            say(sayTpyes.zwracam, user, "GetArticleQuantityOnWarehousePackageCount", result.ToString());
            return result;
        }

        /// <summary>
        /// Количество товаров с учетом остатков по складам из warehouseCodes
        /// </summary>
        /// <param name="lastSyncDate">Последняя дата синхронизации</param>
        public int GetArticleQuantityOnWarehousePackageDiffCount(string user, string password, string warehouseCodes, ref DateTime lastSyncDate)
        {
            // Counts changed stock for the caller's warehouse codes since lastSyncDate and starts
            // generation of articleQuantityOnWarehouseDiffPackage files. When generation starts,
            // lastSyncDate is moved forward for the caller.
            say(sayTpyes.odbieram, user, "GetArticleQuantityOnWarehousePackageDiffCount", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleQuantityOnWarehousePackageDiffCount", "błąd logowania");
                return -2;
            }

            int result = -1;
            try
            {
                // inna paczka ilości w trakcie generowania: czekam aż się zakończy, zanim zacznę swoją
                if (articleQuantityPackageGenerator != null && articleQuantityPackageGenerator.Name != "articleQuantityOnWarehouseDiffPackage" && !articleQuantityPackageGenerator.Join(SettingsMain.Default.ArticlePackageTimeOutInSec * 1000))
                    throw new Exception("Timeout");
                // Generation starts only when no quantity thread exists or the joined one has
                // ended. A running thread of this kind leaves lastSyncDate unchanged and returns
                // the cached count.
                if (articleQuantityPackageGenerator == null || !articleQuantityPackageGenerator.IsAlive)
                {
                    var warehouseCodeList = GetWarehouseCodeListByString(warehouseCodes);
                    // Both ends of the window are converted to day numbers by the store, and the
                    // end uses the database server's current time rather than the local clock.
                    int startDays = atom.DaysFromMilenium(lastSyncDate);
                    int endDays = atom.DaysFromMilenium(atom.GetDateTimeSql());
                    // The window is inclusive of both days, e.g. a last sync on day 8000 and a
                    // current day of 8002 gives 3 days. A sync on the same day gives 1.
                    int daysDiff = endDays - startDays + 1;

                    // Both flags are true and daysDiff is passed, and the same arguments go to the
                    // generator below so that count and files agree.
                    result = atom.generateArticleQuantityListXMLCount(SettingsMain.Default.ArticlePackageTempFolder + @"\articleQuantityOnWarehouseDiffPackage.xml",
                    SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup,
                    SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount,
                    SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, warehouseCodeList,
                    true, true, SettingsMain.Default.IncludeRecipeStock, daysDiff);
                    if (result > 0 && SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount > 0)
                    {
                        result = Convert.ToInt32(Math.Ceiling((decimal)result / SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount));
                    }
                    if (result < 0)
                    {
                        result = -1;
                    }
                    else
                    {
                        // Stored in the count field shared by all quantity kinds.
                        lastArticleQuantityPackageCout = result;
                        var existingFiles = Directory.GetFiles(SettingsMain.Default.ArticlePackageTempFolder);
                        foreach (var existingFile in existingFiles)
                        {
                            // Removes only earlier warehouse diff packages, so a later package
                            // request cannot return a file from the previous window.
                            if (Path.GetExtension(existingFile).ToUpper() == ".XML" && Path.GetFileName(existingFile).StartsWith("articleQuantityOnWarehouseDiffPackage"))
                            {
                                File.Delete(existingFile);
                            }
                        }
                        // The new sync date is written before the thread starts. On a negative
                        // count or an exception before this line, the caller's date is left
                        // unchanged.
                        lastSyncDate = atom.GetDateTimeSql().AddMinutes(-3); // От последней синхронизации с атомом минус 3 минуты
                        // Named "articleQuantityOnWarehouseDiffPackage" so that other quantity
                        // count methods recognise this run and wait for it.
                        articleQuantityPackageGenerator = new Thread(() => { atom.generateArticleQuantityListXML(SettingsMain.Default.ArticlePackageTempFolder + @"\articleQuantityOnWarehouseDiffPackage.xml", SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount, SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, warehouseCodeList, true, true, SettingsMain.Default.IncludeRecipeStock, daysDiff); }) { Name = "articleQuantityOnWarehouseDiffPackage" };
                        articleQuantityPackageGenerator.Start();
                    }
                }
                else
                {
                    // The caller's lastSyncDate is not modified on this path.
                    return lastArticleQuantityPackageCout;
                }
            }
            catch (Exception e)
            {
                sayException(user, "GetArticleQuantityOnWarehousePackageDiffCount", e);
                result = -1;
            }
            say(sayTpyes.zwracam, user, "GetArticleQuantityOnWarehousePackageDiffCount", result.ToString());
            return result;
        }

        /// <summary>
        /// Количество товаров с учетом остатков по складам из настроек WarehouseCodeList
        /// </summary>
        /// <param name="lastSyncDate">Последняя дата синхронизации</param>
        public int GetArticleQuantityPackageDiffCount(string user, string password, ref DateTime lastSyncDate)
        {
            // Same diff flow as the warehouse variant, but the warehouse codes come from the
            // WarehouseCodeList setting and the second flag is false. The files are named
            // articleQuantityDiffPackage_{n}.xml.
            say(sayTpyes.odbieram, user, "GetArticleQuantityPackageDiffCount", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleQuantityPackageDiffCount", "błąd logowania");
                return -2;
            }

            int result = -1;
            try
            {
                // inna paczka ilości w trakcie generowania: czekam aż się zakończy, zanim zacznę swoją
                if (articleQuantityPackageGenerator != null && articleQuantityPackageGenerator.Name != "articleQuantityDiffPackage" && !articleQuantityPackageGenerator.Join(SettingsMain.Default.ArticlePackageTimeOutInSec * 1000))
                    throw new Exception("Timeout");
                // Generation starts only when the shared quantity thread is absent or finished.
                // Otherwise the current run is of this same kind and its cached count is returned.
                if (articleQuantityPackageGenerator == null || !articleQuantityPackageGenerator.IsAlive)
                {
                    // An empty or separator-only setting gives a null list, which is passed on to
                    // the store unchanged.
                    var warehouseCodeList = GetWarehouseCodeListByString(SettingsMain.Default.WarehouseCodeList);
                    int startDays = atom.DaysFromMilenium(lastSyncDate);
                    int endDays = atom.DaysFromMilenium(atom.GetDateTimeSql());
                    // Inclusive day span between the last sync and the server's current day, e.g.
                    // days 8000 to 8000 give 1.
                    int daysDiff = endDays - startDays + 1;

                    // The flags here are true and false, and the thread below receives the same
                    // values together with daysDiff.
                    result = atom.generateArticleQuantityListXMLCount(SettingsMain.Default.ArticlePackageTempFolder + @"\articleQuantityDiffPackage.xml",
                    SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup,
                    SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount,
                    SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, warehouseCodeList,
                    true, false, SettingsMain.Default.IncludeRecipeStock, daysDiff);
                    if (result > 0 && SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount > 0)
                    {
                        result = Convert.ToInt32(Math.Ceiling((decimal)result / SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount));
                    }
                    if (result < 0)
                    {
                        result = -1;
                    }
                    else
                    {
                        // Written to the field that every quantity kind shares.
                        lastArticleQuantityPackageCout = result;
                        var existingFiles = Directory.GetFiles(SettingsMain.Default.ArticlePackageTempFolder);
                        foreach (var existingFile in existingFiles)
                        {
                            if (Path.GetExtension(existingFile).ToUpper() == ".XML" && Path.GetFileName(existingFile).StartsWith("articleQuantityDiffPackage"))
                            {
                                File.Delete(existingFile);
                            }
                        }
                        // Moved forward only on this successful start path, just before the thread
                        // is created.
                        lastSyncDate = atom.GetDateTimeSql().AddMinutes(-3); // От последней синхронизации с атомом минус 3 минуты
                        // The Name "articleQuantityDiffPackage" lets the other quantity count
                        // methods detect this run and Join it before starting their own.
                        articleQuantityPackageGenerator = new Thread(() => { atom.generateArticleQuantityListXML(SettingsMain.Default.ArticlePackageTempFolder + @"\articleQuantityDiffPackage.xml", SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount, SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, warehouseCodeList, true, false, SettingsMain.Default.IncludeRecipeStock, daysDiff); }) { Name = "articleQuantityDiffPackage" };
                        articleQuantityPackageGenerator.Start();
                    }
                }
                else
                {
                    // Returns the shared cached count, leaving lastSyncDate untouched and writing
                    // no exit log entry.
                    return lastArticleQuantityPackageCout;
                }
            }
            catch (Exception e)
            {
                sayException(user, "GetArticleQuantityPackageDiffCount", e);
                result = -1;
            }
            say(sayTpyes.zwracam, user, "GetArticleQuantityPackageDiffCount", result.ToString());
            return result;
        }
        /// <summary>
        /// Количество товаров с учетом остатков по складам из настроек WarehouseCodeList
        /// </summary>
        public int GetArticleQuantityPackageCount(string user, string password)
        {
            // Counts full-stock quantity packages for the warehouses in the WarehouseCodeList
            // setting and starts generation of articleQuantityPackage_{n}.xml. Both flags are
            // false and no day window is passed.
            say(sayTpyes.odbieram, user, "GetArticleQuantityPackageCount", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleQuantityPackageCount", "błąd logowania");
                return -2;
            }

            int result = -1;
            try
            {
                // inna paczka ilości w trakcie generowania: czekam aż się zakończy, zanim zacznę swoją
                if (articleQuantityPackageGenerator != null && articleQuantityPackageGenerator.Name != "articleQuantityPackage" && !articleQuantityPackageGenerator.Join(SettingsMain.Default.ArticlePackageTimeOutInSec * 1000))
                    throw new Exception("Timeout");
                // Reached after any thread of another kind has been joined, so only a
                // still-running thread of this kind leads to the cached count.
                if (articleQuantityPackageGenerator == null || !articleQuantityPackageGenerator.IsAlive)
                {
                    // The setting is parsed the same way as caller-supplied codes: split on ';',
                    // blanks dropped, null when nothing remains.
                    var warehouseCodeList = GetWarehouseCodeListByString(SettingsMain.Default.WarehouseCodeList);
                    // The count and the generator below receive identical arguments, so the
                    // package count fits the files produced.
                    result = atom.generateArticleQuantityListXMLCount(SettingsMain.Default.ArticlePackageTempFolder + @"\articleQuantityPackage.xml",
                    SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup,
                    SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount,
                    SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, warehouseCodeList,
                    false, false, SettingsMain.Default.IncludeRecipeStock);
                    if (result > 0 && SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount > 0)
                    {
                        result = Convert.ToInt32(Math.Ceiling((decimal)result / SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount));
                    }
                    if (result < 0)
                    {
                        result = -1;
                    }
                    else
                    {
                        lastArticleQuantityPackageCout = result;
                        var existingFiles = Directory.GetFiles(SettingsMain.Default.ArticlePackageTempFolder);
                        foreach (var existingFile in existingFiles)
                        {
                            // The "articleQuantityPackage" prefix does not match the diff or
                            // warehouse prefixes, so only this kind's old files are deleted.
                            if (Path.GetExtension(existingFile).ToUpper() == ".XML" && Path.GetFileName(existingFile).StartsWith("articleQuantityPackage"))
                            {
                                File.Delete(existingFile);
                            }
                        }
                        // Named "articleQuantityPackage" to mark this kind for the Join and
                        // early-return checks in the other quantity count methods.
                        articleQuantityPackageGenerator = new Thread(() => { atom.generateArticleQuantityListXML(SettingsMain.Default.ArticlePackageTempFolder + @"\articleQuantityPackage.xml", SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, SettingsMain.Default.ArticlesQuantityXmlMaxItemsCount, SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode, warehouseCodeList, false, false, SettingsMain.Default.IncludeRecipeStock); }) { Name = "articleQuantityPackage" };
                        articleQuantityPackageGenerator.Start();
                    }
                }
                else
                {
                    // Returns the shared count field without starting a second run of the same
                    // kind.
                    return lastArticleQuantityPackageCout;
                }
            }
            catch (Exception e)
            {
                sayException(user, "GetArticleQuantityPackageCount", e);
                result = -1;
            }
            // Logs the returned value, which is the package count or -1.
            say(sayTpyes.zwracam, user, "GetArticleQuantityPackageCount", result.ToString());
            return result;
        }


    }
}
