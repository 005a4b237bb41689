/*
 * Serves SOAP operations for version and time queries, remote reinstallation of a Windows
 * Installer package, paged delivery of a promotion list, and a list of corrections.
 * UpdateWebservice checks the caller, can remove the installed product through a WMI lookup,
 * installs the sent bytes with InstallMsiFile through msiexec, and then starts an external
 * instance manager. The install and uninstall steps judge their result by whether msiexec left an
 * error log file. GetPromotionListDiffCount starts a background thread that writes numbered JSON
 * package files, and GetPromotionPackage polls for those files. The two share
 * PromotionListGenerator and lastArticlePriceListPackageCout, so the count call has to come before
 * any package request.
 */
using EvraTo_AtomStore.Custom_Objects;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using System.ServiceModel.Channels;
using System.Reflection;
using System.Diagnostics;
using Logger.WCFRequestListner;
using Logger;
using System.IO;
using System.ServiceModel.Web;
using System.Management;
using System.Data;
using System.Text;
using EvraTo_AtomStore;
using Logger.WCFRequestListner.Attributes;
using TalderixOptimaConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace QuataRel.Services
{
    partial class SOAPService : ISOAPService
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog logger = new Logger.Logger("EvraTo!AtomStore", true);
        private static ConsoleColor? consoleColorTmp = null;

        /// <summary>
        /// Copies each module flag from Settings into a static field of the connect service before
        /// Login runs. The printed console output shows the password only as one asterisk, and only
        /// when it is non-empty.
        /// </summary>
        private void OptimaLogin(TalderixOptimaConnectService connectService)
        {
            Console.Out.WriteLine($"Logowanie do O!...");
            Console.Out.WriteLine($"Moduł KBP - {Settings.Modul_KBP}"); TalderixOptimaConnectService.modul_KBP = Settings.Modul_KBP;
            Console.Out.WriteLine($"Moduł KB - {Settings.Modul_KB}"); TalderixOptimaConnectService.modul_KB = Settings.Modul_KB;
            Console.Out.WriteLine($"Moduł MAG_HANDEL - {Settings.Modul_MAG_HANDEL}"); TalderixOptimaConnectService.modul_MAG_HANDEL = Settings.Modul_MAG_HANDEL;
            Console.Out.WriteLine($"Moduł HAP - {Settings.Modul_HAP}"); TalderixOptimaConnectService.modul_HAP = Settings.Modul_HAP;
            Console.Out.WriteLine($"Moduł FA - {Settings.Modul_FA}"); TalderixOptimaConnectService.modul_FA = Settings.Modul_FA;
            Console.Out.WriteLine($"Login: " + Settings.optimaLogin);
            if (Settings.optimaPassword.Length > 0) { Console.Out.WriteLine($"Password: *"); }
            Console.Out.WriteLine($"Database: " + Settings.optimaDatabase);
            connectService.Login("EvraTo!AtomStoreXmlLoaderWorker", Settings.optimaLogin, Settings.optimaPassword, Settings.optimaDatabase, Settings.optimaPath, null, true);
            Console.Out.WriteLine($"OK");
        }
        public string GetVersion(string user, string password)
        {
            // Returns the file version of the running assembly's file, found through its location.
            // The credential parameters play no part in the result.
            return getAssemblyVersion(Assembly.GetExecutingAssembly().Location);
        }
        private string getAssemblyVersion(string path)
        {
            FileVersionInfo versionInfo;
            // Any failure while reading version info is replaced by a plain Exception that carries
            // the path. The original exception is not kept.
            try
            {
                versionInfo = FileVersionInfo.GetVersionInfo(path);
                return versionInfo.FileVersion;
            }
            catch
            {
                throw new Exception("getAssembyVersion: nie znaleziono pliku: " + path);
            }
        }
        /// <summary>
        /// Stage tag passed to say: odbieram on entry to an operation, przetwarzam for intermediate
        /// steps, zwracam when reporting the result.
        /// </summary>
        public enum sayTpyes { odbieram, przetwarzam, zwracam };
        public DateTime? GetServerTimestamp(string user, string password)
        {
            // A failed credential check gives null instead of a time. Otherwise the server's local
            // time comes back, not UTC.
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetServerTimestamp", "błąd logowania");
                return null;
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Aktualizacja/archiwizacja paczki WebServisową
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="password">password</param>
        /// <param name="fileContent">zawartość plików paczki</param>
        /// <param name="uninstallOldBefore">true = czy najpierw odinstalować starą paczkę Webservisową?</param>
        /// <returns>true = ok, false = błąd </returns>
        public EvraTo_AtomStore.Custom_Objects.AResponse UpdateWebservice(string user, string password, byte[] fileContent, bool uninstallOldBefore)
        {
            EvraTo_AtomStore.Custom_Objects.AResponse response = new EvraTo_AtomStore.Custom_Objects.AResponse();
            // The response starts as a failure, so every early return below reports OK = false
            // unless a later step sets it.
            response.OK = false;
            try
            {
                say(sayTpyes.odbieram, user, "UpdateWebservice", "");

                // The caller's address comes from the current WCF operation context. If that
                // context is missing, the exception goes to the catch below and gives MessageId
                // -1.
                RemoteEndpointMessageProperty clientEndpoint = (RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];
                string clientIp = clientEndpoint.Address;

                // Only one fixed remote address may continue. The address is checked before the
                // credentials, so a caller from any other address gets -6 even with valid
                // credentials.
                if (clientIp != "203.0.113.10")
                {
                    sayException(user, "UpdateWebservice", "Błędny IP");
                    response.Message = $"zabronione";
                    response.MessageId = -6;
                    return response;
                }

                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "UpdateWebservice", "błąd logowania");
                    response.Message = $"błąd logowania";
                    response.MessageId = -2;
                    return response;
                }

                // With uninstall, the old product is removed first and then a plain install runs
                // (IsUpdate false). Without it, InstallMsiFile also runs a forced reinstall pass
                // over an existing installation.
                if (uninstallOldBefore)
                {
                    // The name is used as a WQL LIKE pattern with no % wildcard, so the installed
                    // product name must match this string as written, trailing space included.
                    response = UninstallAppByName(user, password, $"Talderix Webservice Optima ");

                    // When the uninstall fails, its response goes back unchanged, which keeps its
                    // MessageId and any error-log bytes.
                    if (!response.OK)
                    {
                        sayException(user, "UpdateWebservice", response.Message);
                        return response;
                    }

                    // InstallMsiFile repeats the address and credential checks itself. On this
                    // path they run a second time against the same operation context.
                    response = InstallMsiFile(user, password, fileContent, false);
                } 
                else
                {
                    response = InstallMsiFile(user, password, fileContent, true);
                }


                if (!response.OK)
                {
                    sayException(user, "UpdateWebservice", response.Message);
                    return response;
                }

                using Process process = new Process();
                // The instance manager gets the -update switch and the programs folder. The code
                // does not wait for it, so a success reply means the update was started, not that
                // it finished.
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "C:\\!Talderix_Programy\\Talderix Webservice Optima\\TalderixInstanceManager.exe",
                    Arguments = $"-update C:\\!Talderix_Programy\\"
                };
                process.Start();

                if (response.OK)
                {
                    say(sayTpyes.zwracam, user, "UpdateWebservice", string.Format($"Aktualizacja webservice rozpoczęta pomyślnie"));
                    response.Message = string.Format($"Aktualizacja instancji uruchomiona...");
                    response.MessageId = 1;
                }
                return response;
            }
            catch (Exception e)
            {
                // Any exception, including a failure to start the manager, becomes MessageId -1
                // with the exception text.
                sayException(user, "UpdateWebservice", e.Message);
                response.Message = e.Message;
                response.MessageId = -1;
                response.OK = false;
                return response;
            }
        }


        /// <summary>
        /// Odinstaluj wersję MSI
        /// </summary>
        /// <param name="appName"></param>
        /// <returns></returns>
        private EvraTo_AtomStore.Custom_Objects.AResponse UninstallAppByName(string user, string password, string appName)
        {
            string logFilePath = @"C:\!Talderix_Programy\InstallPackages\uninstall_msi_err.log";
            EvraTo_AtomStore.Custom_Objects.AResponse response = new EvraTo_AtomStore.Custom_Objects.AResponse();
            response.OK = false;
            try
            {
                // Backslashes are escaped first and single quotes second, so the name cannot close
                // the quoted WQL literal. For example, a'b becomes a\'b.
                string appNameEscaped = (appName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Product where Name LIKE '{appNameEscaped}'"))
                {
                    say(sayTpyes.przetwarzam, user, "UninstallAppByName", "Szukam kodu produktu dla " + appName);

                    ManagementObjectCollection col = searcher.Get();
                    if (col != null && col.Count > 0)
                    {
                        // Only the first matching product is uninstalled, even when several
                        // installed products match the name.
                        ManagementObject obj = col.OfType<ManagementObject>().FirstOrDefault();

                        // The old log is deleted before the run, so any log found afterwards can
                        // only come from this uninstall.
                        if (File.Exists(logFilePath)) { File.Delete(logFilePath); }
                        using Process process = new Process();
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = "msiexec.exe",
                            Arguments = $"/x \"{obj["IdentifyingNumber"].ToString()}\" /quiet /Loge {logFilePath}"
                        };
                        process.Start();
                        // There is a fixed one-second pause, then a wait of up to 60 seconds. On
                        // timeout the method returns -3 with OK still false, and msiexec may still
                        // be running.
                        Thread.Sleep(1000);
                        if (!process.WaitForExit(60000))
                        {
                            response.Message = $"Process deinstalatora nie zakończył działania po długim czasie.";
                            response.MessageId = -3;
                            return response;
                        }
                    }
                    else
                    {
                        // When no product matches, this exception is turned by the catch below
                        // into MessageId -1 with the method-name prefix.
                        throw new Exception("Nie znaleziono aplikacji " + appName);
                    }
                }

                // sprawdzam czy powstał jakiś plik log
                if (File.Exists(logFilePath))
                {
                    // Any log file present after the run counts as failure. Its raw bytes go back
                    // in MessageByteArray so the caller can read the installer's errors.
                    response.Message = "Wystąpił błąd poczas próby odinstalowania " + appName;
                    response.MessageId = -2;
                    response.MessageByteArray = File.ReadAllBytes(logFilePath);
                    response.OK = false;
                    return response;
                }

                response.Message = $"Aplikacja {appName} odinstalowana pomyślnie";
                response.MessageId = 1;
                response.OK = true;
                return response;
            }
            catch (Exception e)
            {
                // The catch does not log here; UpdateWebservice logs the returned message. OK
                // stays false from initialisation.
                response.Message = "UninstallAppByName: " + e.Message;
                response.MessageId = -1;
                return response;
            }
        }

        /// <summary>
        /// Instalacja wersji MSI
        /// </summary>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="fileContent"></param>
        /// <returns>true = ok, false = błąd </returns>
        public EvraTo_AtomStore.Custom_Objects.AResponse InstallMsiFile(string user, string password, byte[] fileContent, bool IsUpdate)
        {
            // Both msiexec passes below use this one log path, and the check after them relies on
            // it being removed first.
            string logFilePath = @"C:\!Talderix_Programy\InstallPackages\install_msi_err.log";

            EvraTo_AtomStore.Custom_Objects.AResponse response = new EvraTo_AtomStore.Custom_Objects.AResponse();
            response.OK = false;
            try
            {
                say(sayTpyes.odbieram, user, "InstallMsi", "");

                // This method is public, so it applies the same address gate as UpdateWebservice:
                // only the single fixed address gets past -6.
                RemoteEndpointMessageProperty clientEndpoint = (RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];
                string clientIp = clientEndpoint.Address;

                if (clientIp != "203.0.113.10")
                {
                    sayException(user, "InstallMsi", "Błędny IP");
                    response.Message = $"zabronione";
                    response.MessageId = -6;
                    return response;
                }

                // A credential failure gives -2 here as well, matching UpdateWebservice.
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "InstallMsi", "błąd logowania");
                    response.Message = $"błąd logowania";
                    response.MessageId = -2;
                    return response;
                }

                // tworzę katalog dla wszystkich plików
                if (!Directory.Exists(@"C:\!Talderix_Programy\InstallPackages\")) { Directory.CreateDirectory(@"C:\!Talderix_Programy\InstallPackages\"); }

                // kasuję wszelkie paczki
                if (File.Exists(@"C:\!Talderix_Programy\InstallPackages\InstallMsiFile.msi")) { File.Delete(@"C:\!Talderix_Programy\InstallPackages\InstallMsiFile.msi"); }
                // A leftover log from an earlier run would otherwise make this install look failed
                // at the log check below.
                if (File.Exists(logFilePath)) { File.Delete(logFilePath); }
                // zapisuję plik

                saveFile(@"C:\!Talderix_Programy\InstallPackages\InstallMsiFile.msi", fileContent);

                // instaluję
                using Process processInstall = new Process();

                // The package is named by a relative file name, which msiexec resolves against
                // WorkingDirectory. That is why the file was saved under exactly this name in that
                // folder.
                processInstall.StartInfo = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    WorkingDirectory = @"C:\!Talderix_Programy\InstallPackages\",
                    Arguments = string.Format($" /i \"InstallMsiFile.msi\" /quiet /Loge {logFilePath}")
                };


                processInstall.Start();

                // If msiexec has not exited within 60 seconds, the result is -3. The process is
                // not stopped, and the log check is skipped.
                if (!processInstall.WaitForExit(60000))
                {
                    response.Message = $"Process instalatora nie zakończył działania po długim czasie.";
                    response.MessageId = -3;
                    response.OK = false;
                    return response;
                }

                // update w przypadku kiedy wersja zainstalowana już istnieje
                if (IsUpdate)
                {
                    using Process processUpdate = new Process();

                    // REINSTALL=ALL reinstalls every feature, and REINSTALLMODE=a forces every
                    // file to be rewritten whatever its version. This makes an install over an
                    // existing product replace its files.
                    processUpdate.StartInfo = new ProcessStartInfo
                    {
                        FileName = "msiexec.exe",
                        WorkingDirectory = @"C:\!Talderix_Programy\InstallPackages\",
                        Arguments = string.Format($" /i \"InstallMsiFile.msi\" REINSTALL=ALL REINSTALLMODE=a /quiet /Loge {logFilePath}")
                    };

                    processUpdate.Start();

                    if (!processUpdate.WaitForExit(60000))
                    {
                        response.Message = $"Process aktualizatora nie zakończył działania po długim czasie.";
                        response.MessageId = -3;
                        response.OK = false;
                        return response;
                    }
                }

                // sprawdzam czy powstał jakiś plik log
                if (File.Exists(logFilePath))
                {
                    response.Message = "Wystąpił błąd poczas próby instalacji.";
                    response.MessageId = -2;
                    response.MessageByteArray = File.ReadAllBytes(logFilePath);
                    response.OK = false;
                    return response;
                }


                say(sayTpyes.zwracam, user, "InstallMsi", "Aplikacja została zainstalowana pomyślnie");

                response.Message = "Aplikacja MSI zainstalowana pomyślnie.";
                response.MessageId = 1;
                response.OK = true;
                return response;
            }
            catch (Exception e)
            {
                // Only the message is set here. MessageId keeps whatever value AResponse gives it
                // by default, and OK stays false.
                sayException(user, "InstallMsi", e);
                response.Message = e.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns the number of promotion packages, -2 for bad credentials, or -1 on error. The
        /// ref date is always reset to null before anything else.
        /// </summary>
        public int GetPromotionListDiffCount(string user, string password, ref DateTime? lastSyncDate)
        {
            lastSyncDate = null;

            say(sayTpyes.odbieram, user, "GetArticlePriceDiffListCount", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticlePriceDiffListCount", "błąd logowania");
                return -2;
            }

            int promotionListCout = -1;
            try
            {
                // sprawdzam czy już tworzą się paczki promocji
                if (PromotionListGenerator == null || !PromotionListGenerator.IsAlive)
                {
                    lastSyncDate = null;
                    // A ref parameter cannot be captured by a lambda, so the thread gets a local
                    // copy of the date.
                    DateTime? lastSyncDateTmp = lastSyncDate;

                    GetPriceTypeDic();
                    promotionListCout = atom.GetPromotionListCount();

                    if (promotionListCout > 0 && SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount > 0)
                    {
                        // Ceiling division gives the number of packages. For example, 2501 items
                        // with a maximum of 1000 per package gives 3. The decimal cast avoids
                        // integer truncation. With a maximum of 0 or less, the raw item count is
                        // used as is.
                        promotionListCout = Convert.ToInt32(Math.Ceiling(((decimal)promotionListCout) / SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount));
                    }

                    if (promotionListCout < 0)
                    {
                        // A negative count from the store becomes -1, and no generator is started.
                        promotionListCout = -1;
                    }
                    else
                    {
                        // The count is cached so that calls made while the thread runs get the
                        // same package count.
                        lastArticlePriceListPackageCout = promotionListCout;

                        // usuwam paczki z foldera zwolnienie miejsca
                        string[] files = Directory.GetFiles(SettingsMain.Default.ArticlePackageTempFolder);
                        foreach (string file in files)
                        {
                            if (Path.GetExtension(file).ToUpper() == ".JSON" && Path.GetFileName(file).StartsWith("promotionListPackage"))
                            {
                                File.Delete(file);
                            }
                        }

                        // tworze nowy proces generacji paczek
                        PromotionListGenerator = new Thread(() => atom.generatePromotionListJSON(
                            SettingsMain.Default.ArticlePackageTempFolder + @"\promotionListPackage.json",
                            promotionListCout, SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount, lastSyncDateTmp));
                        // The method returns right after starting the thread, so package files
                        // appear on disk later.
                        PromotionListGenerator.Start();
                    }
                }
                else
                {
                    return lastArticlePriceListPackageCout;
                }
            }
            catch (Exception e)
            {
                // After an exception, -1 is logged and returned. Any thread started before the
                // failure keeps running.
                sayException(user, "GetArticlePriceDiffListCount", e);
                promotionListCout = -1;
            }

            say(sayTpyes.zwracam, user, "GetArticlePriceDiffListCount", promotionListCout.ToString());
            return promotionListCout;
        }


        /// <summary>
        /// Returns the JSON text of one package, "-2" for bad credentials, or "-1" for any failure,
        /// including timeout or a missing package.
        /// </summary>
        public string GetPromotionPackage(string user, string password, int packageNumber)
        {
            say(sayTpyes.odbieram, user, "GetPromotionPackage", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetPromotionPackage", "błąd logowania");
                return "-2";
            }

            try
            {
                // sprawdzam czy jest plik do wysłania
                StringBuilder sb = new StringBuilder();
                // The file is looked for in the folder the generator was given, under the name
                // promotionListPackage_{number}.json.
                sb.AppendFormat("{0}\\promotionListPackage_{1}.json", SettingsMain.Default.ArticlePackageTempFolder, packageNumber);

                if (!File.Exists(sb.ToString()))
                {
                    // jesli nie ma to czekam
                    if (PromotionListGenerator != null && PromotionListGenerator.IsAlive)
                    {
                        int counter = 0;
                        // Each poll sleeps 100 ms, so the limit in polls is seconds × 10. For
                        // example, 30 seconds gives 300 polls. With a setting of 0, the first poll
                        // already reaches the limit and throws.
                        int waitingTimeInSec = SettingsMain.Default.ArticlePackageTimeOutInSec * 10;
                        do
                        {
                            Thread.Sleep(100);
                            counter++;
                            if (counter >= waitingTimeInSec)
                            {
                                throw new Exception("Timeout");
                            }
                        } while (PromotionListGenerator.IsAlive && !File.Exists(sb.ToString()));

                        // The loop also ends when the generator finishes. This second check
                        // catches a generator that ended without writing this package number.
                        if (!File.Exists(sb.ToString()))
                        {
                            throw new Exception("Brak paczki");
                        }
                    }
                    else
                    {
                        throw new Exception("Brak paczki");
                    }
                }

                string paczka = File.ReadAllText((sb.ToString()));
                say(sayTpyes.zwracam, user, "GetPromotionPackage", Path.GetFileName(sb.ToString()));
                return paczka;
            }
            catch (Exception e)
            {
                sayException(user, "GetPromotionPackage", e);
            }
            return "-1";
        }

        /// <summary>
        /// Returns null for bad credentials, otherwise one Correction per DocumentId. Errors are
        /// rethrown as FaultException so the SOAP client receives a fault.
        /// </summary>
        public List<EvraTo_AtomStore.Custom_Objects.Correction> GetCorrections(string user, string password, int? top, DateTime? dateFrom)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetCorrections", "błąd logowania");
                return null;
            }

            List<EvraTo_AtomStore.Custom_Objects.Correction> list = new List<EvraTo_AtomStore.Custom_Objects.Correction>();
            try
            {
                DataTable dt = atom.GetCorrections(dateFrom, top);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Rows are grouped by DocumentId, and rows with a null id form one shared
                    // group. The last row of each group, in table order, becomes the correction.
                    foreach (var g in dt.AsEnumerable().GroupBy(x => x.Field<int?>("DocumentId")))
                    {
                        var row = g.Last();
                        EvraTo_AtomStore.Custom_Objects.Correction correction = new EvraTo_AtomStore.Custom_Objects.Correction
                        {
                            DocumentId = row.Field<int?>("DocumentId"),
                            FGUID = row.Field<string>("FGUID"),
                            LastModification = row.Field<DateTime>("LastModification"),
                        };
                        list.Add(correction);
                    }
                }
                return list;
            }
            catch (Exception e)
            {
                sayException(user, "GetCorrections", e);
                throw new FaultException(e.Message);
            }
        }
    }
}
