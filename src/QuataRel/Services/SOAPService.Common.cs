/*
 * Exposes authenticated SOAP operations that read and change settings, query settlements and price
 * lists, queue tasks, and produce and print sales documents. Almost every operation first checks
 * the caller's user and password against the configured login map. The work itself goes to a store
 * service that is created once and shared by every instance, or to a loader worker that receives a
 * JSON-serialized FileTask. Document printing writes an XML request file, starts the XML loader,
 * polls a temp folder for the PDF it produces, and prints that PDF through an external process.
 * Static thread fields and static package counts let one call start a background package generator
 * and let later calls on other instances see whether it is still running.
 */
using EvraTo_AtomStore.Custom_Objects;
using QuataRel.Services;
using Logger.WCFRequestListner.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace QuataRel.Services
{
    [ExceptionListnerAttribute, RequestListner(ModuleName = "EvraTo!AtomStore")]
    internal partial class SOAPService : ISOAPService
    {
        const string OptimaLoginMutex = "OptimaLoginMutex";

        #region Defs

        /// <summary>
        /// Writes one console line in the form "&lt;local time&gt;: &lt;user&gt;: &lt;message&gt;".
        /// </summary>
        public void ConsoleOutWriteLine(string user, string message) => Console.Out.WriteLine(DateTime.Now.ToString() + ": " + user + ": " + message);

        static EvraTo_AtomStore.EvraTo_AtomStoreService _atom;

        public static int lastArticlePackageCout = 0;
        public static int lastArticleQuantityPackageCout = 0;
        /// <summary>
        /// Package counts from the last started generation. They are static so that a later call on
        /// any service instance can return the count while that generator thread is still running.
        /// </summary>
        public static int lastArticlePriceListPackageCout = 0;

        /// <summary>
        /// Settings are reloaded each time an instance is built. Any load failure becomes a
        /// FaultException that carries only the original message, so the client sees why
        /// construction failed.
        /// </summary>
        public SOAPService()
        {
            try
            {
                EvraTo_AtomStore.Settings.loadSettings();
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }

        }

        #region Other Defs

        /// <summary>
        /// Read through each time rather than cached, so it always reflects the map currently held
        /// by the store settings.
        /// </summary>
        static Dictionary<string, string> loginsAndPass { get => EvraTo_AtomStore.Settings.LoginsAndPass; }

        /// <summary>
        /// Matches the user name as a dictionary key and compares the password with ordinal string
        /// equality, so both are case-sensitive. A null map means every login fails. A null user
        /// makes ContainsKey throw ArgumentNullException instead of returning false.
        /// </summary>
        public static bool UserAndPasswordIsOk(string user, string password)
        {
            if (loginsAndPass != null && loginsAndPass.ContainsKey(user) && loginsAndPass[user] == password)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lazily builds the single shared store service from the SQL settings on first access.
        /// Every later call, from any instance, reuses that same object.
        /// </summary>
        public static EvraTo_AtomStore.EvraTo_AtomStoreService atom
        {
            get
            {
                if (_atom == null)
                {
                    // The customer mode must be set before the constructor runs. The comparison
                    // upper-cases the setting, so "belmetia" also selects the BELMETIA mode.
                    if (SettingsMain.Default.CustomerMode.ToUpper() == "BELMETIA")
                    {
                        EvraTo_AtomStore.EvraTo_AtomStoreService.CustomerMode = EvraTo_AtomStore.EvraTo_AtomStoreService.CustomerModes.BELMETIA;
                    }
                    _atom = new EvraTo_AtomStore.EvraTo_AtomStoreService(SettingsMain.Default.SQLServerName, SettingsMain.Default.SQLUserID, SettingsMain.Default.SQLPassword, SettingsMain.Default.SQLDatabase, SettingsMain.Default.SQLTrustedConnection, SettingsMain.Default.SQLDatabaseConfiguration);
                }
                return _atom;
            }
        }

        #endregion
        #endregion

        #region Erp SOAP Methods

        #region Other Methods

        #region Common

        /// <summary>
        /// Per-instance cache filled on the first GetPriceTypeDic call and never refreshed
        /// afterwards.
        /// </summary>
        Dictionary<int, string> _priceTypeDic;

        /// <summary>
        /// Builds the map from configured "id;name" strings. For example, "3;Detal" adds key 3 with
        /// value "Detal". Blank entries, entries without a ';', and entries whose first part is not
        /// an integer are skipped. Two entries with the same id make Dictionary.Add throw.
        /// </summary>
        public Dictionary<int, string> GetPriceTypeDic()
        {
            if (_priceTypeDic == null)
            {
                _priceTypeDic = new Dictionary<int, string>();
                foreach (var priceType in SettingsMain.Default.ArticlePriceListDic)
                {
                    if (!string.IsNullOrWhiteSpace(priceType))
                    {
                        int id;
                        var splittedPriceType = priceType.Split(';');
                        if (splittedPriceType.Length > 1 && int.TryParse(splittedPriceType[0], out id))
                            _priceTypeDic.Add(id, splittedPriceType[1]);
                    }
                }
            }
            return _priceTypeDic;
        }

        public int GetExternalRelaseIdByOrderId(string user, string password, int orderId)
        {
            try
            {
                // Like most operations here, it logs receipt before the login check, so rejected
                // calls are still recorded.
                say(sayTpyes.odbieram, user, "GetExternalRelaseIdByOrderId");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "GetExternalRelaseIdByOrderId", "błąd logowania");
                    throw new FaultException("błąd logowania");
                }
                int wzId = atom.getExternalReleaseIdBySalesOrderId(orderId);
                // The lookup signals "no release document for this order" with -1. It is turned
                // into an exception so the catch below reports it as a FaultException with that
                // message.
                if (wzId == -1) { throw new Exception($"Brak dokumentu WZ dla RO o id: {orderId}"); }
                say(sayTpyes.przetwarzam, user, "GetExternalRelaseIdByOrderId");
                return wzId;
            }
            catch (Exception ex)
            {
                // Every failure in the block, including the login FaultException, leaves as a new
                // FaultException carrying only the message text.
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Checks the document status directly without the user and password, which are passed on
        /// to DoneOnLoaderWorker with the task. The method returns the worker's exit code, and only
        /// a status call that returns 1 lets it continue.
        /// </summary>
        public int ConfirmDocument(string user, string password, int docId)
        {
            var docType = 0;
            if (atom.getTraNagStatusById(docId, null, out docType) == 1)
            {
                if (docType == 1) // check if doc is in buffer
                {
                    try
                    {
                        var taskJson = JsonConvert.SerializeObject(new FileTask { ObjectId = docId });
                        // The task name "ConfirmDocument" selects what the loader worker does with
                        // the serialized document id.
                        DoneOnLoaderWorker(user, password, taskJson, "ConfirmDocument", out int exitCode);
                        return exitCode;
                    }
                    catch (Exception ex)
                    {
                        sayException(user, "ConfirmDocument ", ex.ToString());
                        throw new FaultException("błąd generowania: " + ex.Message);
                    }
                }
                else
                {
                    // This fault and the one in the else below are thrown outside the try, so they
                    // reach the client without the "błąd generowania" prefix.
                    throw new FaultException("Dokument nie jest w buforze");
                }

            }
            else
            {
                throw new FaultException("Bład sprawdzania statusu dokumentu");
            }
        }

        /// <summary>
        /// Accepts either a document id or an identifier. An identifier is resolved to an id by
        /// file-name lookup, optionally narrowed by documentType. If an id is given, documentType
        /// only narrows the existence check.
        /// </summary>
        public int PrintDocument(string user, string password, int? documentId, string identifier, ADocumentTypes? documentType, string printer)
        {
            say(sayTpyes.odbieram, user, "PrintDocument");

            // This check sits before the try block, so a failed login leaves as a plain Exception,
            // not through the FaultException wrapping used for later failures.
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "PrintDocument", "błąd logowania");
                throw new Exception("błąd logowania");
            }

            var xmlFilePath = string.Empty;
            var pdfFilePath = string.Empty;

            try
            {
                if (!documentId.HasValue && string.IsNullOrWhiteSpace(identifier))
                    throw new Exception("Brak wymaganych parametrów documentId/identifier");

                if (!documentId.HasValue)
                {
                    var _type = 0;
                    string _name;
                    int _id;
                    // The lookup succeeds only if the status call returns 1 and yields a positive
                    // id. Any other result is reported as "document not found".
                    if (atom.getTraNagStatusByFileName(identifier, (int?)documentType, out _type, out _id, out _name) == 1 && _id > 0)
                        documentId = _id;
                    else
                        throw new Exception($"nie znaleziono dokumentu '{identifier}'");
                }
                else
                {
                    if (!atom.TraNagDocumentExists(documentId.Value, (int?)documentType))
                    {
                        sayException(user, "PrintDocument", $"nie znaleziono dokumentu Id '{documentId}'");
                        throw new Exception($"nie znaleziono dokumentu Id '{documentId}'");
                    }
                }

                // The request passed to the loader is a one-element XML document holding only the
                // resolved DocumentId.
                XDocument xDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                            new XElement("Documents",
                                new XElement("DocumentId", documentId)));

                byte[] fileContent = Encoding.UTF8.GetBytes(xDoc.ToString());
                // The "pdfPrint_" prefix tags the request file. The finally block later uses its
                // file name to find the copy to delete.
                xmlFilePath = SaveRecivedXmlFile(fileContent, "pdfPrint_");

                try
                {
                    // The loader has to start after the request file is saved, because it is the
                    // loader that produces the PDF this method then waits for.
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception ex)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", ex);
                    throw new Exception("startEvraTo!AtomStoreXmlLoader: " + ex.Message);
                }

                // The PDF is expected at a fixed name built from the document id. For example,
                // folder "C:\Temp" and id 42 give "C:\Temp\pdfPrint_42.pdf", and a trailing
                // backslash on the folder is not doubled.
                pdfFilePath = EvraTo_AtomStore.Settings.PrintPDFTempFolder.EndsWith("\\") ? EvraTo_AtomStore.Settings.PrintPDFTempFolder + "pdfPrint_" + documentId.ToString() + ".pdf" : EvraTo_AtomStore.Settings.PrintPDFTempFolder + "\\pdfPrint_" + documentId.ToString() + ".pdf";
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                // Polls every 1.5 seconds until the PDF appears or GetSalesInvoicePDFTimeOut
                // seconds have passed. The first check always waits 1.5 seconds, even with a zero
                // timeout.
                do
                {
                    Thread.Sleep(1500);
                    if (File.Exists(pdfFilePath))
                    {
                        // A further 1.5-second pause comes after the file appears and before
                        // printing, so the producer has time to finish writing it.
                        Thread.Sleep(1500);
                        PrintPdf(pdfFilePath, printer);
                        return 1;
                    }
                }
                while (stopWatch.Elapsed.TotalSeconds < EvraTo_AtomStore.Settings.GetSalesInvoicePDFTimeOut);

                // If the loop times out, this is where a missing PDF is reported. The exception is
                // then rewrapped by the catch below.
                if (!File.Exists(pdfFilePath))
                {
                    sayException(user, "PrintDocument", $"nie znaleziono wygenerowanego pliku w lokalizacji: '{pdfFilePath}'");
                    throw new Exception($"nie znaleziono wygenerowanego pliku: {pdfFilePath}");
                }
            }
            catch (Exception ex)
            {
                sayException(user, "PrintDocument", ex);
                throw new FaultException("PrintDocument: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Removes the request file's copy in RecivedLoadedFolder, matched by file name
                    // only, together with the PDF. Cleanup errors are only logged, so they never
                    // hide the method's own result or fault.
                    var systemXmlFilePath = Path.Combine(SettingsMain.Default.RecivedLoadedFolder, Path.GetFileName(xmlFilePath));
                    if (File.Exists(systemXmlFilePath))
                        File.Delete(systemXmlFilePath);

                    if (File.Exists(pdfFilePath))
                        File.Delete(pdfFilePath);
                }
                catch (Exception ex)
                {
                    sayException(user, "PrintDocument", $"błąd usuwania plików tymczasowych: {ex.Message}");
                }
            }

            // Reached only when the PDF appeared just after the polling loop ended. By then the
            // finally block has deleted it, and the method still ends with a not-found fault.
            System.Console.WriteLine("PrintDocument" + System.IO.Directory.GetCurrentDirectory());
            throw new FaultException($"nie znaleziono wygenerowanego pliku: {pdfFilePath}");
        }

        /// <summary>
        /// Lets a client print a PDF it sends as bytes. A new GUID names the temp file, so
        /// concurrent requests never share a file name. The private overload does the printing and
        /// the later cleanup of old temp files.
        /// </summary>
        public int PrintPdf(string user, string password, byte[] fileContent, string printerName)
        {
            try
            {
                say(sayTpyes.odbieram, user, "PrintPdf");

                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "PrintPdf", "błąd logowania");
                    throw new Exception("błąd logowania");
                }

                var requestId = Guid.NewGuid();
                var filePath = EvraTo_AtomStore.Settings.PrintPDFTempFolder.EndsWith("\\") ? EvraTo_AtomStore.Settings.PrintPDFTempFolder + "pdfPrint_" + requestId.ToString() + ".pdf" : EvraTo_AtomStore.Settings.PrintPDFTempFolder + "\\pdfPrint_" + requestId.ToString() + ".pdf";
                saveFile(filePath, fileContent);
                return PrintPdf(filePath, printerName);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Prints by launching an external process in one of two ways. In the first, the shell
        /// "PrintTo" verb runs on the file with the quoted printer name. In the second, a
        /// configured reader executable runs with an argument template. After the print, old
        /// pdfPrint_ files in the same folder are purged.
        /// </summary>
        private int PrintPdf(string filePath, string printerName)
        {
            Process process = null;
            try
            {
                // The printer has to pass the WMI check before any process starts, so an unknown
                // or blank printer name fails fast.
                if (!CheckPrinter(printerName))
                    throw new Exception($"Nie znaleziono aktywnej drukarki '{printerName}'");

                var acroRd32File = SettingsPrinter.Default.AcroRd32FilePath;
                var acroRd32Parameters = SettingsPrinter.Default.AcroRd32Parameters;

                if (!File.Exists(filePath))
                    throw new Exception($"Nie znaleziono wygenerowanego pliku: '{filePath}'");

                if (SettingsPrinter.Default.PrintToMode)
                {
                    process = Process.Start(new ProcessStartInfo(filePath)
                    {
                        Arguments = '"' + printerName + '"',
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        UseShellExecute = true,
                        Verb = "PrintTo"
                    });
                }
                else
                {
                    // Fills the configured argument template. For example, "/t \"{PdfFile}\"
                    // \"{Printer}\"" with "C:\Temp\a.pdf" and "HP1" becomes "/t \"C:\Temp\a.pdf\"
                    // \"HP1\"".
                    acroRd32Parameters = acroRd32Parameters.Replace("{PdfFile}", filePath).Replace("{Printer}", printerName);

                    process = new Process();
                    process.StartInfo.FileName = acroRd32File;
                    process.StartInfo.Arguments = acroRd32Parameters;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;
                    Console.WriteLine("Start process:");
                    Console.WriteLine("{0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments);
                    process.Start();
                }
                // Waits at most 6 seconds for the print process. The method then continues whether
                // or not the process has exited.
                if (process != null && !process.HasExited)
                    process.WaitForExit(6000);

                // Deletes other files in the print folder whose path contains "pdfPrint_" and
                // whose creation time is older than DeletePrintingFilesAfterXHours hours. With 24,
                // only files created more than a day ago go. The file just printed is skipped, and
                // any failed delete is ignored.
                foreach (string file in new List<string>(Directory.GetFiles(Path.GetDirectoryName(filePath))))
                {
                    if (file != filePath && file.Contains("pdfPrint_"))
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        if (fileInfo.CreationTime < DateTime.Now.AddHours(-1 * EvraTo_AtomStore.Settings.DeletePrintingFilesAfterXHours))
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
                return 1;
            }
            catch (Exception ex)
            {
                throw new FaultException($"błąd wydruku: " + ex.Message);
            }
            finally
            {
                // The process handle is released on both success and failure. Disposing the handle
                // does not stop the external process.
                process?.Dispose();
            }
        }

        /// <summary>
        /// Określa prawidłowość nazwy drukarki na podstawie listy aktywnych drukarek
        /// </summary>
        private bool CheckPrinter(string printerName)
        {
            // Null, empty or whitespace-only names fail at once, without a WMI query.
            if (string.IsNullOrWhiteSpace(printerName))
                return false;

            using (var printers = GetPrintersByWmi())
            {
                foreach (var printer in printers)
                {
                    // Compares the WMI "Name" property with ordinal string equality, so the match
                    // is exact and case-sensitive.
                    if (((System.Management.ManagementObject)(printer))["Name"].ToString() == printerName)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Zwraca listę aktywnych drukarek
        /// </summary>
        private System.Management.ManagementObjectCollection GetPrintersByWmi()
        {
            // Queries every printer that WMI's Win32_Printer class reports. CheckPrinter disposes
            // the returned collection.
            using (System.Management.ManagementObjectSearcher objMOS = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
                return objMOS.Get();
        }

        #endregion

        /// <summary>
        /// Packs the options into the task. ObjectTypeId is 1 for FA and 2 for PA. ObjectType2Id is
        /// 0 for neither option, 1 for confirm, and 2 for settlement. Settlement is checked last,
        /// so confirm and settlement together give 2.
        /// </summary>
        public int GenerateFA_PAFromRO(string user, string password, int roId, bool isFA, bool? confirm = false, bool? settlement = false)
        {
            int exitCode;
            var confirmSettlement = 0;
            if (confirm == true) { confirmSettlement = 1; }
            if (settlement == true) { confirmSettlement = 2; }
            try
            {
                var taskJson = JsonConvert.SerializeObject(new FileTask { ObjectId = roId, ObjectTypeId= isFA?1:2, ObjectType2Id = confirmSettlement });
                DoneOnLoaderWorker(user, password, taskJson, "GenerateFA_PAFromRO", out exitCode);
                
                return exitCode;
            }
            catch (Exception ex)
            {
                sayException(user, "GenerateFA_PAFromRO ", ex.ToString());
                throw new FaultException("błąd generowania: " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates with both options false, so the task carries confirmSettlement 0.
        /// </summary>
        public int GenerateFAFromWZ(string user, string password, int wzId)
        {
            return GenerateFAFromWZ2(user, password, wzId, false, false);
        }

        /// <summary>
        /// Unlike GenerateFA_PAFromRO, this places the 0/1/2 confirm-settlement value in
        /// ObjectTypeId. Settlement again overrides confirm when both are set.
        /// </summary>
        public int GenerateFAFromWZ2(string user, string password, int wzId, bool confirm = false, bool settlement = false)
        {
            int exitCode ;
            var confirmSettlement = 0;
            if (confirm) { confirmSettlement = 1; }
            if (settlement) { confirmSettlement = 2; }
            try
            {
                var taskJson = JsonConvert.SerializeObject(new FileTask { ObjectId = wzId, ObjectTypeId=confirmSettlement });
                DoneOnLoaderWorker(user, password, taskJson, "GenerateFAFromWZConfirmSettlement", out exitCode);
                return exitCode;
            }
            catch (Exception ex)
            {
                sayException(user, "GenerateFAFromWZ ", ex.ToString());
                throw new FaultException("błąd generowania: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same 0/1/2 encoding in ObjectTypeId as GenerateFAFromWZ2, under its own worker
        /// task name.
        /// </summary>
        public int GenerateFAFromRO(string user, string password, int roId, bool confirm = false, bool settlement = false)
        {
            int exitCode;
            var confirmSettlement = 0;
            if (confirm) { confirmSettlement = 1; }
            if (settlement) { confirmSettlement = 2; }
            try
            {
                var taskJson = JsonConvert.SerializeObject(new FileTask { ObjectId = roId, ObjectTypeId = confirmSettlement });
                DoneOnLoaderWorker(user, password, taskJson, "GenerateFAFromROConfirmSettlement", out exitCode);
                return exitCode;
            }
            catch (Exception ex)
            {
                sayException(user, "GenerateFAFromRO ", ex.ToString());
                throw new FaultException("błąd generowania: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends only the document id. Everything else depends on the task name the loader worker
        /// receives.
        /// </summary>
        public int GeneratePAFromWZ(string user, string password, int wzId)
        {
            try
            {
                var taskJson = JsonConvert.SerializeObject(new FileTask { ObjectId = wzId });
                DoneOnLoaderWorker(user, password, taskJson, "GeneratePAFromWZ", out int exitCode);
                return exitCode;
            }
            catch (Exception ex)
            {
                sayException(user, "GeneratePAFromWZ ", ex.ToString());
                throw new FaultException("błąd generowania: " + ex.Message);
            }
        }

        public int GenerateWZFromRO(string user, string password, int roId)
        {
            try
            {
                var taskJson = JsonConvert.SerializeObject(new FileTask { ObjectId = roId });
                DoneOnLoaderWorker(user, password, taskJson, "GenerateWZFromRO", out int exitCode);
                return exitCode;
            }
            catch (Exception ex)
            {
                sayException(user, "GenerateWZFromRO ", ex.ToString());
                throw new FaultException("błąd generowania: " + ex.Message);
            }
        }

        #region Settings and Config

        /// <summary>
        /// Returns the version hash held by the store settings, so a client can tell whether its
        /// copy of the configuration is current before fetching it again.
        /// </summary>
        public string GetConfigurationVersionHash(string user, string password)
        {
            string versionHash = string.Empty;
            try
            {
                say(sayTpyes.odbieram, user, "GetConfigurationVersionHash");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "GetConfigurationVersionHash", "błąd logowania");
                    throw new FaultException("błąd logowania");
                }
                versionHash = EvraTo_AtomStore.Settings.VersionHash;
            }
            catch (Exception ex)
            {
                sayException(user, "GetConfigurationVersionHash", ex);
                throw new FaultException(ex.Message);
            }
            say(sayTpyes.zwracam, user, "GetConfigurationVersionHash");
            return versionHash;
        }

        /// <summary>
        /// Returns the same settings object as GetConfiguration, but serialized to a JSON string by
        /// Newtonsoft.Json.
        /// </summary>
        public string GetConfigurationJSON(string user, string password)
        {
            string settingsJSON = string.Empty;
            try
            {
                say(sayTpyes.odbieram, user, "GetConfigurationJSON");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "GetConfigurationJSON", "błąd logowania");
                    throw new FaultException("błąd logowania");
                }
                settingsJSON = JsonConvert.SerializeObject(EvraTo_AtomStore.Settings.getSettingsSOAP());
            }
            catch (Exception ex)
            {
                sayException(user, "GetConfigurationJSON", ex);
                throw new FaultException(ex.Message);
            }
            say(sayTpyes.zwracam, user, "GetConfigurationJSON");
            return settingsJSON;
        }

        public SettingsSOAP GetConfiguration(string user, string password)
        {
            SettingsSOAP settings = null;
            try
            {
                say(sayTpyes.odbieram, user, "GetConfiguration");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "GetConfiguration", "błąd logowania");
                    throw new FaultException("błąd logowania");
                }
                settings = EvraTo_AtomStore.Settings.getSettingsSOAP();
            }
            catch (Exception ex)
            {
                sayException(user, "GetConfiguration", ex);
                throw new FaultException(ex.Message);
            }
            say(sayTpyes.zwracam, user, "GetConfiguration");
            return settings;
        }

        /// <summary>
        /// Returns -3 and changes nothing for a null or empty string. Returns 1 after the
        /// deserialized settings are applied. Every other failure becomes a FaultException.
        /// </summary>
        public int SetConfigurationJSON(string user, string password, string settingsJSON)
        {
            try
            {
                say(sayTpyes.odbieram, user, "SetConfigurationJSON");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "SetConfigurationJSON", "błąd logowania");
                    throw new FaultException("błąd logowania");
                }
                if (settingsJSON == null || settingsJSON == "") return -3;

                EvraTo_AtomStore.Settings.setSettings(JsonConvert.DeserializeObject<SettingsSOAP>(settingsJSON));
            }
            catch (Exception ex)
            {
                string mess = ex.Message;
                // Exceptions raised inside Newtonsoft.Json get a "JSON deserialization error"
                // prefix, so the client can tell malformed input apart from failures while
                // applying the settings.
                if (ex.Source == "Newtonsoft.Json")
                {
                    mess = "błąd deserializacji JSON: " + ex.Message;
                }
                sayException(user, "SetConfigurationJSON", mess);
                throw new FaultException(mess);
            }
            say(sayTpyes.przetwarzam, user, "SetConfigurationJSON");
            return 1;
        }

        /// <summary>
        /// Applies a settings object passed directly over SOAP and returns 1 on success.
        /// </summary>
        public int SetConfiguration(string user, string password, SettingsSOAP settingsSOAP)
        {
            try
            {
                say(sayTpyes.odbieram, user, "SetConfiguration");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "SetConfiguration", "błąd logowania");
                    throw new FaultException("błąd logowania");
                }
                EvraTo_AtomStore.Settings.setSettings(settingsSOAP);
            }
            catch (Exception ex)
            {
                sayException(user, "SetConfiguration", ex);
                throw new FaultException(ex.Message);
            }
            say(sayTpyes.przetwarzam, user, "SetConfiguration");
            return 1;
        }

        #endregion

        #region Settlements

        /// <summary>
        /// Passes no customer id, so getCustomerSettlements receives null.
        /// </summary>
        public string GetSettlementsFullList(string user, string password)
        {
            return GetSettlementsBy(user, password, "GetSettlementsFullList");
        }

        /// <summary>
        /// Reports problems through string codes instead of faults: "-2" for a failed login and
        /// "-1" for any exception. On success it returns the XML declaration, a newline, and then
        /// the settlements document built from the query result.
        /// </summary>
        private string GetSettlementsBy(string user, string password, string method, int? customerId = null)
        {
            say(sayTpyes.odbieram, user, method);
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, method, "błąd logowania");
                return "-2";
            }
            try
            {
                DataTable dt = atom.getCustomerSettlements(customerId);
                XDocument xSettlementsList = atom.dataTableToSettlementsListXml(dt);
                // The logged value is the number of settlement rows returned by the query.
                say(sayTpyes.zwracam, user, method, dt.Rows.Count.ToString());
                return xSettlementsList.Declaration.ToString() + Environment.NewLine + xSettlementsList.ToString();
            }
            catch (Exception ex)
            {
                sayException(user, method, ex);
            }
            say(sayTpyes.zwracam, user, method, "-1 Błąd funkcji");
            return "-1";
        }

        #endregion

        public string GetSpecificConfigurationSetting(string user, string password, string settingName)
        {
            string res = string.Empty;
            try
            {
                say(sayTpyes.odbieram, user, "GetSpecificConfigurationSetting");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "GetSpecificConfigurationSetting", "błąd logowania");
                    throw new FaultException("błąd logowania");
                }
                res = EvraTo_AtomStore.Settings.getSpecificSetting(settingName);
            }
            catch (Exception ex)
            {
                sayException(user, "GetSpecificConfigurationSetting", ex);
                throw new FaultException(ex.Message);
            }
            say(sayTpyes.zwracam, user, "GetSpecificConfigurationSetting");
            return res;
        }

        /// <summary>
        /// Failures here are rethrown as FaultException without being logged through sayException.
        /// </summary>
        public int SetSpecificConfigurationSetting(string user, string password, string settingName, string settingValue)
        {
            try
            {
                say(sayTpyes.odbieram, user, "SetSpecificConfigurationSetting");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "SetSpecificConfigurationSetting", "błąd logowania");
                    throw new FaultException("błąd logowania");
                }
                EvraTo_AtomStore.Settings.setSpecificSetting(settingName, settingValue);
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.Message);
            }
            say(sayTpyes.przetwarzam, user, "SetSpecificConfigurationSetting");
            return 1;
        }

        /// <summary>
        /// Returns -2 for a failed login and -1 for any exception. Otherwise it returns whatever
        /// the store's AddTask returns.
        /// </summary>
        public int AddTask(string user, string password, Task task)
        {
            try
            {
                say(sayTpyes.odbieram, user, "AddTask");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "AddTask", "błąd logowania");
                    return -2;
                }
                return atom.AddTask(task);
            }
            catch (Exception ex)
            {
                sayException(user, "AddTask", ex);
                return -1;
            }
        }

        /// <summary>
        /// Uses the same result codes as AddTask: -2 for a failed login, -1 for an exception,
        /// otherwise the store's own result.
        /// </summary>
        public int AddPrinting(string user, string password, Printing printing)
        {
            try
            {
                say(sayTpyes.odbieram, user, "AddPrinting");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "AddPrinting", "błąd logowania");
                    return -2;
                }
                return atom.AddPrinting(printing);
            }
            catch (Exception ex)
            {
                sayException(user, "AddPrinting", ex);
                return -1;
            }
        }

        #endregion

        #region Article

        /// <summary>
        /// There is one static thread reference per package kind, so an IsAlive check made on any
        /// service instance sees a generator started by another.
        /// </summary>
        static public System.Threading.Thread articlePackageGenerator;
        static public System.Threading.Thread articleQuantityPackageGenerator;
        static public System.Threading.Thread articlePriceListGenerator;

        /// <summary>
        /// Returns the number of price-list packages and starts generating them on a background
        /// thread. While an earlier generation is still running, it returns the last stored count
        /// and leaves lastSyncDate unchanged. Returns -2 for a failed login and -1 on error.
        /// </summary>
        public int GetArticlePriceDiffListCount(string user, string password, ref DateTime? lastSyncDate)
        {
            say(sayTpyes.odbieram, user, "GetArticlePriceDiffListCount");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticlePriceDiffListCount", "błąd logowania");
                return -2;
            }
            var count = -1;
            try
            {
                var currencyCode = "";

                if (articlePriceListGenerator == null || !articlePriceListGenerator.IsAlive)
                {
                    // A ref parameter cannot be used inside the anonymous delegate below, so the
                    // incoming sync date is copied to a local that the thread captures.
                    DateTime? date = lastSyncDate;
                    // The database server's current time is read before counting. The new sync
                    // date is based on this time rather than on the local clock.
                    var sqlDate = atom.GetDateTimeSql();

                    var priceTypeDic = GetPriceTypeDic();
                    count = atom.GetArticlePriceListCount(currencyCode, SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup, priceTypeDic, date);
                    if (count > 0 && SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount > 0)
                    {
                        // Converts the item count into a package count. For example, 2500 items
                        // with at most 1000 per XML file give ceiling(2.5) = 3 packages. A limit
                        // of 0 or less leaves the item count as it is.
                        count = Convert.ToInt32(Math.Ceiling((decimal)count / SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount));
                    }
                    if (count < 0)
                    {
                        count = -1;
                    }
                    else
                    {
                        // A count of zero also takes this branch: the count is stored, old files
                        // are removed, and a generator is started with count 0.
                        lastArticlePriceListPackageCout = count;
                        string[] files = System.IO.Directory.GetFiles(SettingsMain.Default.ArticlePackageTempFolder);

                        for (var i = 0; i < files.Length; i++)
                        {
                            string fileName = files[i];
                            // Removes the previous run's articlePriceListPackage XML files first,
                            // so files from an earlier run cannot mix with the new ones.
                            if (Path.GetExtension(fileName).ToUpper() == ".XML" && Path.GetFileName(fileName).StartsWith("articlePriceListPackage"))
                                File.Delete(fileName);
                        }
                        // The returned sync date is set 3 minutes behind the server time. For
                        // example, 12:00:00 becomes 11:57:00, so the next call's date window
                        // overlaps this one.
                        lastSyncDate = sqlDate.AddMinutes(-3);

                        // The thread receives the base path "articlePriceListPackage.xml" together
                        // with the package count and the per-file limit. The method returns as
                        // soon as the thread starts, without waiting for it.
                        articlePriceListGenerator = new System.Threading.Thread(delegate ()
                                                                                            {
                                                                                                atom.generateArticlePriceListXML(SettingsMain.Default.ArticlePackageTempFolder + "\\articlePriceListPackage.xml",
                                                                                                            count,
                                                                                                            currencyCode,
                                                                                                            SettingsMain.Default.articleGroupName,
                                                                                                            SettingsMain.Default.articleSubGroup,
                                                                                                            SettingsMain.Default.ArticlesPriceListXmlMaxItemsCount,
                                                                                                            SettingsMain.Default.ArticleQuantityIsZeroWithoutAttributeCode,
                                                                                                            priceTypeDic,
                                                                                                            date);
                                                                                            });
                        articlePriceListGenerator.Start();
                    }
                }
                else return lastArticlePriceListPackageCout;
            }
            catch (Exception ex)
            {
                sayException(user, "GetArticlePriceDiffListCount", ex);
                count = -1;
            }
            say(sayTpyes.zwracam, user, "GetArticlePriceDiffListCount", count.ToString());
            return count;
        }

        #endregion

        #region Customers

        /// <summary>
        /// Static like the article generator fields, so any service instance sees the same thread
        /// reference and stored count.
        /// </summary>
        public static System.Threading.Thread customerPackageGenerator;
        public static int lastCustomerPackageCount = 0;

        #endregion

        public int? CurrentOperatorId;

        public int? CurrentStanowiskoId;

        public static string loaderFullPath;

        #region Promotion

        static public Thread PromotionListGenerator;

        #endregion

        #endregion
    }
}
