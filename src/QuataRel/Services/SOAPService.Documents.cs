/*
 * Exposes the SOAP service's document operations. Each public call checks the caller's credentials
 * and, for submissions, writes the payload to a file with a type prefix and calls
 * startWelbelioXlAtomStoreXmlLoader. Most submission calls return at once with the saved file
 * name. DoneOnLoaderWorker and AddDocumentKB instead poll a loaded folder for a response file and
 * a bad folder for an error file, and give up after a timeout. The status queries first ask `atom`
 * by file name, then fall back to checking which folder holds the file or its error files. The
 * folder locations come from EvraTo_AtomStore.Settings or SettingsMain.Default.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using System.Net.Mail;
using Logger.WCFRequestListner.Attributes;
using EvraTo_AtomStore.Custom_Objects;
using System.Data;
using Newtonsoft.Json;

namespace QuataRel.Services
{
    partial class SOAPService : ISOAPService
    {
        /// <summary>
        /// Saves the raw bytes under the "invoice" prefix, triggers the loader and answers with a
        /// success XML carrying the saved file name, without waiting for the file to be processed.
        /// A failed credential check returns null rather than a failure XML. Any other exception is
        /// logged and turned into a failure XML holding its message.
        /// </summary>
        public string AddInvoice(string user, string password, byte[] message)
        {
            try
            {
                say(sayTpyes.odbieram, user, "AddInvoice", "");

                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "AddInvoice", "błąd logowania");
                    return null;
                }

                string filename = SaveRecivedXmlFile(message, "invoice");
                // The loader call has its own try, so a failure to start it is only logged: the
                // file is already saved, and the request is still reported as accepted.
                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception eee)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", eee);
                }
                say(sayTpyes.zwracam, user, "AddInvoice", filename);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(true, filename);
            }
            catch (Exception e)
            {
                sayException(user, "AddInvoice", e);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, e.Message);
            }

        }

        /// <summary>
        /// Blocking variant of a submission: saves the JSON, starts the loader, then polls for
        /// either a response file or an error file for that name. It returns "ok" and sets ResultId
        /// from the response. It throws on bad credentials, on an error file, on repeated read
        /// failures or after 240 s without either file. Unlike the public methods, an exception
        /// from starting the loader is not caught here.
        /// </summary>
        private string DoneOnLoaderWorker(string user, string password, string json, string filePrefix, out int ResultId)
        {
            string path = null;
            say(sayTpyes.odbieram, user, "DoneOnLoaderWorker " + filePrefix, "");

            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "DoneOnLoaderWorker " + filePrefix, "błąd logowania");
                // Throws instead of returning null, so callers must handle the exception.
                throw new Exception("błąd logowania");
            }

            string filename = SaveRecivedXmlFileJson(json, filePrefix);
            startWelbelioXlAtomStoreXmlLoader();

            // Both paths derive from the saved file's name without its extension. Example: a saved
            // "C:\in\abc.json" gives "response_abc.xml" in the loaded folder and "abc_errMsg.xml"
            // in the bad folder.
            path = $"{EvraTo_AtomStore.Settings.recivedLoadedFolder}\\response_{Path.GetFileNameWithoutExtension(filename)}.xml";
            string pathBad = $"{EvraTo_AtomStore.Settings.recivedBadFolder}\\{Path.GetFileNameWithoutExtension(filename)}_errMsg.xml";

            Console.WriteLine("DoneOnLoaderWorker pathBad " + pathBad);
            Console.WriteLine("DoneOnLoaderWorker path " + path);
            Stopwatch stopwatch = new Stopwatch();

            stopwatch.Start();

            // Each pass sleeps 500 ms before checking, so the folders are checked roughly twice a
            // second until the stopwatch passes 240 s.
            do
            {
                Thread.Sleep(500);
                if (File.Exists(path))
                {
                    // After the response file appears, there is one extra pause and then up to six
                    // read attempts 1 s apart, so a file that cannot be loaded yet is retried
                    // instead of failing at once.
                    Thread.Sleep(500);
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                             // TryParse always assigns ResultId, setting 0 when the text is not an
                             // integer. A missing Document or ResultId element throws
                             // NullReferenceException, which counts as a failed attempt.
                             int.TryParse(XDocument.Load(path).Element("Document").Element("ResultId").Value, out ResultId);

                            return "ok";
                        }
                        catch (Exception ee)
                        {
                            say(sayTpyes.zwracam, user, "GetDocumentStatus", ee.Message + string.Format("\nPróba dostępu do pliku {0} z 3", i + 1));
                            // Attempts i = 0..4 wait 1 s and retry; the failure at i = 5 rethrows,
                            // so retries last about five seconds in all.
                            if (i < 5)
                            {
                                Thread.Sleep(1000);
                                continue;
                            }
                            else
                                throw ee;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("File.Exists(pathBad) pathBad" + pathBad);
                    // The error file is only checked on passes where no response file was found.
                    if (File.Exists(pathBad))
                    {
                        Console.WriteLine("File.Exists(pathBad)");
                        Thread.Sleep(500);
                        for (int i = 0; i < 6; i++)
                        {
                            Console.WriteLine("File.Exists(pathBad) i " + i.ToString());
                            try
                            {                            
                                // The throw lands in the catch just below. Each attempt therefore
                                // logs the error file's return/message text, and after six
                                // attempts (about 5 s) an exception carrying that text reaches the
                                // caller. If those elements are missing, a NullReferenceException
                                // goes out instead.
                                throw new Exception(XDocument.Load(pathBad).Element("return").Element("message").Value);
                            }
                            catch (Exception ee)
                            {
                                say(sayTpyes.zwracam, user, "GetDocumentStatus", ee.Message + string.Format("\nPróba dostępu do pliku {0} z 3", i + 1));
                                if (i < 5)
                                {
                                    Thread.Sleep(1000);
                                    continue;
                                }
                                else
                                    throw ee;
                            }
                        }

                    }
                }

            } while (stopwatch.Elapsed.TotalSeconds < 240);
            // Reached only when neither file appeared within 240 s.
            throw new Exception(string.Format("Ządanie nie zostalo przetworzone przez loadera", null));
        }
        /// <summary>
        /// Synchronous submission that answers with XML. It saves under the "kb" prefix, then waits
        /// for a response file with Documents/KbNo and Documents/Error elements or for an error
        /// file. The wait is limited by Settings.GetSalesInvoicePDFTimeOut seconds. The response
        /// file is deleted on every exit path.
        /// </summary>
        public string AddDocumentKB(string user, string password, byte[] message)
        {
            // Declared outside the try so the finally block can see it. It stays null if login
            // fails or saving throws, and File.Exists(null) is false, so nothing is deleted then.
            string path = null;

            try
            {
                say(sayTpyes.odbieram, user, "AddDocumentKB", "");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "AddDocumentKB", "błąd logowania");
                    return null;
                }

                string filename = SaveRecivedXmlFile(message, "kb");
                try { startWelbelioXlAtomStoreXmlLoader(); } catch (Exception exception) { sayException(user, "AddDocumentKB", exception); }

                path = $"{EvraTo_AtomStore.Settings.recivedLoadedFolder}\\response_{Path.GetFileNameWithoutExtension(filename)}.xml";
                // Unlike DoneOnLoaderWorker, the error name keeps the saved file's own extension.
                // Example: "a.xml" gives "a_errMsg.xml" in the bad folder.
                string pathBad = Path.Combine(EvraTo_AtomStore.Settings.recivedBadFolder, Path.GetFileNameWithoutExtension(filename) + "_errMsg" + Path.GetExtension(filename));

                Stopwatch stopwatch = new Stopwatch();

                stopwatch.Start();

                // The loop ends early as soon as the error file exists, or when the configured
                // timeout elapses. A response found inside the loop returns directly.
                do
                {
                     Thread.Sleep(500);
                    if (File.Exists(path))
                    {
                        XDocument xdocument = null;
                        Thread.Sleep(500);
                        // Three load attempts 1 s apart. The third failure rethrows with a bare
                        // throw, and the outer catch turns it into a failure XML.
                        for (int i = 0; i < 3; i++)
                        {
                            try
                            {
                                xdocument = XDocument.Load(path);
                                break;
                            }
                            catch (Exception ee)
                            {
                                say(sayTpyes.zwracam, user, "GetDocumentStatus", ee.Message + string.Format("\nPróba dostępu do pliku {0} z 3", i + 1));
                                if (i < 2)
                                    Thread.Sleep(1000);
                                else
                                    throw;
                            }
                        }
                        // A missing Documents, KbNo or Error element throws here and also ends in
                        // the outer catch's failure XML.
                        string KbNo = xdocument.Element("Documents").Element("KbNo").Value;
                        string Error = xdocument.Element("Documents").Element("Error").Value;

                        // A non-blank Error takes precedence over KbNo: the error text goes out
                        // with code -1, otherwise KbNo goes out with code 1.
                        if (!String.IsNullOrWhiteSpace(Error))
                            return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML_XDocument(false, Error, -1).ToString();
                        else
                            return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML_XDocument(true, $"{KbNo}", 1).ToString();
                    }

                } while (!File.Exists(pathBad) && stopwatch.Elapsed.TotalSeconds < EvraTo_AtomStore.Settings.GetSalesInvoicePDFTimeOut);

                // The error file's text is returned verbatim, not wrapped in the usual return XML.
                if (File.Exists(pathBad))
                {
                    string err = File.ReadAllText(pathBad);
                    sayException(user, "AddDocumentKB", err);
                    return err;
                }
                // Timeout case: the message states the configured seconds and the response path
                // that was expected.
                if (!File.Exists(path))
                {
                    string err = $"Nie znaleziono pliku z odpowiedzią w określonym czasie ({EvraTo_AtomStore.Settings.GetSalesInvoicePDFTimeOut}s): '{path}'";
                    sayException(user, "AddDocumentKB", err);
                    return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML_XDocument(false, err, -1).ToString();
                }

                // Reached when the response file appeared after the loop's last check but before
                // the checks above. It is reported as a generic failure, and the finally block
                // then deletes it.
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Błąd funkcji", -1).ToString();
            }
            catch (Exception ex)
            {
                sayException(user, "AddDocumentKB", ex);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, ex.Message);
            }
            finally
            {
                // The response file is removed after every outcome, including success; the error
                // file is left in place.
                if (File.Exists(path))
                    File.Delete(path);
            }
        }
        /// <summary>
        /// Shares SetAttributeOnOrder with SetWaybillOnOrder. The two differ only in the name used
        /// for logging and in passing false for setWaybillOnDocument.
        /// </summary>
        public string AddAttributeToOrder(string user, string password, Int64 OrderId, string attributeValue, string attributeCode)
        {
            return SetAttributeOnOrder(user, password, OrderId, attributeValue, attributeCode, "AddAttributeToOrder", false);
        }

        public string SetWaybillOnOrder(string user, string password, Int64 OrderId, string Waybill, string AttributeCode)
        {
            return SetAttributeOnOrder(user, password, OrderId, Waybill, AttributeCode, "SetWaybillOnOrder", true);
        }

        /// <summary>
        /// Returns "ok", the login-failure text, or the full exception string (type, message and
        /// stack trace) from atom.SetWaybillOnOrder. Only the login failure is logged.
        /// </summary>
        private string SetAttributeOnOrder(string user, string password, Int64 OrderId, string Waybill, string AttributeCode, string method,bool setWaybillOnDocument)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, method, "błąd logowania");
                return "błąd logowania";
            }

            try
            {
                atom.SetWaybillOnOrder(OrderId, Waybill, AttributeCode, setWaybillOnDocument);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }

            return "ok";
        }


        /// <summary>
        /// Same flow as AddInvoice, with the "registryInvoice" prefix on the saved file.
        /// </summary>
        public string AddInvoiceToVatRegistry(string user, string password, byte[] message)
        {
            try
            {
                say(sayTpyes.odbieram, user, "AddInvoiceToVatRegistry", "");

                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "AddInvoiceToVatRegistry", "błąd logowania");
                    return null;
                }

                string filename = SaveRecivedXmlFile(message, "registryInvoice");
                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception eee)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", eee);
                }
                say(sayTpyes.zwracam, user, "AddInvoiceToVatRegistry", filename);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(true, filename);
            }
            catch (Exception e)
            {
                sayException(user, "AddInvoiceToVatRegistry", e);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, e.Message);
            }
        }


        #region ADocument
        /// <summary>
        /// Stores the ADocument object through SaveRecivedObjectToFile under the "DOC" prefix and
        /// answers with an AResponse instead of XML text. A null document throws inside the try, so
        /// the caller gets a failure response carrying that message.
        /// </summary>
        public EvraTo_AtomStore.Custom_Objects.AResponse AddDocument(string user, string password, ADocument document)
        {
            try
            {
                say(sayTpyes.odbieram, user, "AddDocument", "");

                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "AddDocument", "błąd logowania");
                    return null;
                }

                if (document == null)
                    throw new Exception("Brak wymaganego parametru 'document'");                

                string filename = SaveRecivedObjectToFile(document, "DOC");
                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception eee)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", eee);
                }
                say(sayTpyes.zwracam, user, "AddDocument", filename);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(true, filename);
            }
            catch (Exception e)
            {
                sayException(user, "AddDocument", e);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(false, e.Message);
            }
        }

        /// <summary>
        /// Turns any ADocument into a whole-warehouse WZ_zewnętrzne request before it is saved
        /// under the "WZMAG" prefix. Caller values for those two fields are overwritten.
        /// </summary>
        public EvraTo_AtomStore.Custom_Objects.AResponse GenerateExternalReleaseOnWholeWarehouse(string user, string password, ADocument document)
        {
            try
            {
                say(sayTpyes.odbieram, user, "GenerateExternalReleaseOnWholeWarehouse", "");

                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "GenerateExternalReleaseOnWholeWarehouse", "błąd logowania");
                    return null;
                }

                if (document == null)
                    throw new Exception("Brak wymaganego parametru 'document'");

                // Only null is rejected; an empty WarehouseCode passes this check.
                if (document.WarehouseCode == null)
                    throw new Exception("Brak wymaganego parametru 'document.WarehouseCode'");

                document.DocumentItems_WholeWarehouse = true;
                document.DocumentType = ADocumentTypes.WZ_zewnętrzne;

                string filename = SaveRecivedObjectToFile(document, "WZMAG");
                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception eee)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", eee);
                }
                say(sayTpyes.zwracam, user, "GenerateExternalReleaseOnWholeWarehouse", filename);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(true, filename);
            }
            catch (Exception e)
            {
                sayException(user, "GenerateExternalReleaseOnWholeWarehouse", e);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(false, e.Message);
            }
        }
        #endregion



        /// <summary>
        /// Same flow as AddInvoice, with the "customer" prefix on the saved file.
        /// </summary>
        public string SaveCustomer(string user, string password, byte[] message)
        {
            try
            {
                say(sayTpyes.odbieram, user, "SaveCustomer", "");

                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "SaveCustomer", "błąd logowania");
                    return null;
                }

                string filename = SaveRecivedXmlFile(message, "customer");
                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception eee)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", eee);
                }
                say(sayTpyes.zwracam, user, "SaveCustomer", filename);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(true, filename);
            }
            catch (Exception e)
            {
                sayException(user, "SaveCustomer", e);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, e.Message);
            }
        }

        /// <summary>
        /// Moves a directory with all of its content to a new location.
        /// </summary>
        /// <param name="strSourceDir">Directory to move</param>
        /// <param name="strDestDir">Destination Folder</param>
        /// <param name="bDelSource">Delete source. Needed when MoveDirectory is used to simulate a rename</param>
        public static void MoveDirectory(string strSourceDir, string strDestDir, Boolean bDelSource)
        {
            // Test to see if we are actually trying to move a directory before we run the routine
            if (Directory.Exists(strSourceDir))
            {
                // Try to move the directory the easy way first, but only if moving local
                // this version does not work acrossLAN/WAN. Further down we handle LAN/WAN moves
                if (Directory.GetDirectoryRoot(strSourceDir) == Directory.GetDirectoryRoot(strDestDir))
                {
                    // This branch returns without looking at bDelSource, so on the same root the
                    // source is always moved away. Directory.Move throws if the destination
                    // already exists.
                    Directory.Move(strSourceDir, strDestDir);
                    return;
                }

                // Across roots, the tree is copied and the source is removed only when bDelSource
                // is true. If the source does not exist, the method does nothing.
                try
                {
                    //copy the directory and all of its content, including sub-directories
                    SOAPService.CopyDirectory(new DirectoryInfo(strSourceDir), new DirectoryInfo(strDestDir));
                    // if we got here, save all permissions, subdirectories, files, ect, then
                    // if Flagged to do so, delete the source directory, files, ect
                    // Note that this function deletes ALL files, NO MATTER WHAT! Be sure
                    // you know what your doing when you use this function call!
                    if (bDelSource)
                    {
                        Directory.Delete(strSourceDir, true);
                    }
                }
                catch (System.Exception ex)
                {
                    throw (ex);
                }
            }
        }


        /// <summary>
        /// Maps each row of atom.getEmployees(all) into an Employee. A failed credential check
        /// returns null without logging. A null or empty table logs "-3" and returns null, and any
        /// exception is logged and also yields null.
        /// </summary>
        public EvraTo_AtomStore.Custom_Objects.Employee[] GetEmployeesList(string user, string password, bool all)
        {

            try
            {
                say(sayTpyes.odbieram, user, "GetEmployeesList", "");

                if (!UserAndPasswordIsOk(user, password))
                    return null;

                DataTable dt = atom.getEmployees(all);
                if (dt != null && dt.Rows.Count > 0)
                {
                    List<EvraTo_AtomStore.Custom_Objects.Employee> listaEmp = new List<EvraTo_AtomStore.Custom_Objects.Employee>();
                    foreach (DataRow row in dt.Rows)
                    {
                        Employee emp = new Employee();

                        // Field<int> and Field<byte> throw on DBNull or on a column of another
                        // type, which ends the whole call with null. Field<string> returns null
                        // for DBNull.
                        emp.IdPracownika = row.Field<int>("PRE_PraId");
                        emp.Kod = row.Field<string>("PRE_Kod");
                        emp.Imie = row.Field<string>("PRE_Imie1");
                        emp.Nazwisko = row.Field<string>("PRE_Nazwisko");
                        emp.Status = row.Field<byte>("PRE_Filtr");
                        emp.Funkcja = row.Field<string>("DKM_Nazwa");

                        listaEmp.Add(emp);
                    }
                    return listaEmp.ToArray();
                }
                else
                {
                    sayException(user, "GetEmployeesList", "-3");
                    return null;
                }

            }
            catch (Exception e)
            {
                sayException(user, "GetEmployeesList", e);
                return null;
            }
        }


        #region Status
        /// <summary>
        /// Recursive, depth-first copy: it creates the destination, copies this level's files, then
        /// descends into each subdirectory. CopyTo is called without overwrite, so a file that
        /// already exists at the destination makes it throw.
        /// </summary>
        private static void CopyDirectory(DirectoryInfo diSourceDir, DirectoryInfo diDestDir)
        {
            // re-create the top most directory
            if (!diDestDir.Exists)
                diDestDir.Create();
            // copy the files first
            foreach (FileInfo fi in diSourceDir.GetFiles())
                fi.CopyTo(Path.Combine(diDestDir.FullName, fi.Name));
            // and finally the directories
            foreach (DirectoryInfo dir in diSourceDir.GetDirectories())
                CopyDirectory(dir, new DirectoryInfo(Path.Combine(diDestDir.FullName, dir.Name)));
        }

        /// <summary>
        /// Looks up the order by file name through atom. Result 1 maps the document state to a
        /// text. A result of -2 or lower reports an internal error with code -2. A result of -1
        /// with a plain file name checks the folders in a fixed order, and everything else ends
        /// with code -6.
        /// </summary>
        public string GetSalesOrderStatus(string user, string password, string xmlFileName)
        {
            say(sayTpyes.odbieram, user, "GetSalesOrderStatus", "");

            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetSalesOrderStatus", "błąd logowania");
                sayException(user, "GetSalesOrderStatus", "błąd logowania");
                return null;
            }

            string retMsg = string.Empty;

            int status = 0;
            string retVal = string.Empty;
            string error = string.Empty;
            int getDocumentStatus = atom.getDocumentStatusByFileName(xmlFileName, out status, out error);

            if (getDocumentStatus == 1)
            {
                // Same mapping as getDocumentStatusRet. Only the text goes into the reply, with
                // code 1; retVal is only logged. Example: state 2 gives "w realizacji" and logs
                // "5".
                switch (status)
                {
                    case 1:
                        retMsg = "bufor";
                        retVal = "2";
                        break;
                    case 0:
                        retMsg = "zatwierdzony";
                        retVal = "3";
                        break;
                    case -1:
                        retMsg = "anulowany";
                        retVal = "35";
                        break;
                    case 2:
                        retMsg = "w realizacji";
                        retVal = "5";
                        break;
                    case 3:
                        retMsg = "zrealizowano";
                        retVal = "21";
                        break;
                    case 4:
                        retMsg = "zamknięto";
                        retVal = "45";
                        break;
                    // An unmapped state still returns success, and an empty retVal is logged.
                    default:
                        retMsg = "uknown";
                        break;

                }
                say(sayTpyes.zwracam, user, "GetSalesOrderStatus", retVal);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(true, retMsg, getDocumentStatus);
            }
            else if (getDocumentStatus <= -2)
            {
                retMsg = "Błąd wewnętrzny wykonania procedury: " + error;
                say(sayTpyes.zwracam, user, "GetSalesOrderStatus", "-2");
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, retMsg, -2);
            }
            else if (getDocumentStatus == -1 && IsPlainFileName(xmlFileName))
            {
                // Order matters: the loaded folder is checked first, so a file present there while
                // the lookup finds nothing gives -3.
                if (File.Exists(SettingsMain.Default.RecivedLoadedFolder + "\\" + xmlFileName))
                {
                    retMsg = "Plik został wczytany, a następnie usunięty z O!";
                    say(sayTpyes.zwracam, user, "GetSalesOrderStatus", "-3");
                    return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, retMsg, -3);
                }
                // Example: "abc.xml" gives "abc_errMsg.xml". When it exists, its XML is returned
                // as-is instead of the usual return XML.
                string path = Path.GetFileNameWithoutExtension(xmlFileName) + @"_errMsg.xml";
                if (File.Exists(SettingsMain.Default.RecivedBadFolder + "\\" + path))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(SettingsMain.Default.RecivedBadFolder + "\\" + path);
                    return xmlDoc.InnerXml;
                }
                else if (File.Exists(SettingsMain.Default.RecivedBadFolder + "\\" + xmlFileName))
                {
                    retMsg = "Plik niezostał poprawnie wczytany";
                    say(sayTpyes.zwracam, user, "GetSalesOrderStatus", "-4");
                    return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, retMsg, -4);
                }
                else if (File.Exists(SettingsMain.Default.RecivedFolder + "\\" + xmlFileName))
                {
                    // A file still waiting in the received folder starts the loader again and
                    // reports -5.
                    startWelbelioXlAtomStoreXmlLoader();
                    retMsg = "Plik niezostał jeszcze przetworznoy";
                    say(sayTpyes.zwracam, user, "GetSalesOrderStatus", "-5");
                    return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, retMsg, -5);
                }

            }

            // Covers a lookup result of 0 or other values not handled above, -1 with a non-plain
            // name, and -1 where no file was found.
            retMsg = "Brak informacji o zamówieniu";


            say(sayTpyes.zwracam, user, "GetSalesOrderStatus", "-6");
            return EvraTo_AtomStore.EvraTo_AtomStoreService.getReturnXML(false, retMsg, -6);
        }



        /// <summary>
        /// True only for a non-empty name with no character from Path.GetInvalidFileNameChars that
        /// is neither "." nor "..".
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name != "."
                && name != "..";
        }

        /// <summary>
        /// Maps a document state (1, 0, -1, 2, 3, 4) to a text through retMessage and returns a
        /// code string. retMessage is assigned in every branch; for any other state it becomes
        /// "uknown" and the return value is empty.
        /// </summary>
        private string getDocumentStatusRet(int statusDok, out string retMessage)
        {

            #region statusy
            string retVal = string.Empty;
            switch (statusDok)
            {
                case 1:
                    retMessage = "bufor";
                    retVal = "2";
                    break;
                case 0:
                    retMessage = "zatwierdzony";
                    retVal = "3";
                    break;
                case -1:
                    retMessage = "anulowany";
                    retVal = "35";
                    break;
                case 2:
                    retMessage = "w realizacji";
                    retVal = "5";
                    break;
                case 3:
                    retMessage = "zrealizowano";
                    retVal = "21";
                    break;
                case 4:
                    retMessage = "zamknięto";
                    retVal = "45";
                    break;
                default:
                    retMessage = "uknown";
                    break;
            }
            #endregion
            return retVal;
        }

        #region GetDocumentStatus
        /// <summary>
        /// AResponse counterpart of GetSalesOrderStatus. It can filter by an optional document
        /// type, carries idTraNag in its replies and also checks a JSON error file. It has no
        /// try/catch, so read or parse exceptions reach the caller.
        /// </summary>
        public EvraTo_AtomStore.Custom_Objects.AResponse GetDocumentStatus(string user, string password, string identifier, ADocumentTypes? documentType)
        {
            say(sayTpyes.odbieram, user, "GetDocumentStatus", "");

            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetDocumentStatus", "błąd logowania");
                return null;
            }

            string retMessage = string.Empty;

            int statusDok = 0;
            string retVal = string.Empty;
            int idTraNag = 0;
            string error = string.Empty;

            // Casting the nullable enum to int? keeps null when no document type was given.
            int getDocumentStatus = atom.getTraNagStatusByFileName(identifier, (int?)documentType, out statusDok, out idTraNag, out error);

            if (getDocumentStatus == 1)
            {
                retVal = getDocumentStatusRet(statusDok, out retMessage);
                say(sayTpyes.zwracam, user, "GetDocumentStatus", retVal);
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(true, retMessage, getDocumentStatus, idTraNag);
            }
            else if (getDocumentStatus <= -2)
            {
                retMessage = "Błąd wewnętrzny wykonania procedury: " + error;
                say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-2");
                return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(false, retMessage, -2, idTraNag);
            }
            else if (getDocumentStatus == -1 && IsPlainFileName(identifier))
            {
                // A file in the loaded folder triggers one more lookup. If that now succeeds, the
                // normal success response goes back; otherwise the reply has code -3.
                if (File.Exists(SettingsMain.Default.RecivedLoadedFolder + "\\" + identifier))
                {
                    retMessage = "Plik został wczytany, a następnie usunięty z O!";
                    retVal = "-3";
                    int errorCode = -3;
                    getDocumentStatus = atom.getTraNagStatusByFileName(identifier, (int?)documentType, out statusDok, out idTraNag, out error);
                    if (getDocumentStatus == 1)
                    {
                        retVal = getDocumentStatusRet(statusDok, out retMessage);
                        errorCode = idTraNag;
                        return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(true, retMessage, getDocumentStatus, idTraNag);
                    }
                    else
                    {
                        say(sayTpyes.zwracam, user, "GetDocumentStatus", retVal);
                        return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(false, retMessage, errorCode, idTraNag);
                    }


                }
                string path = Path.GetFileNameWithoutExtension(identifier) + @"_errMsg.xml";
                // Two error files are possible for one name. The JSON "_errMsg2.txt" is checked
                // before the XML "_errMsg.xml" and takes precedence.
                string path2 = Path.GetFileNameWithoutExtension(identifier) + @"_errMsg2.txt";
                if (File.Exists(SettingsMain.Default.RecivedBadFolder + "\\" + path2))
                {
                    // Up to three read-and-deserialize attempts. Attempts 0 and 1 wait 1 s after a
                    // failure; the third failure rethrows out of the method.
                    for (int i = 0; i < 3; i++)
                        try
                        {
                            using (var sr = new StringReader(File.ReadAllText(SettingsMain.Default.RecivedBadFolder + "\\" + path2)))
                            using (JsonReader reader = new JsonTextReader(sr))
                            {
                                var serializer = new JsonSerializer();
                                // The AResponse stored in the file is returned as the whole reply.
                                return serializer.Deserialize<EvraTo_AtomStore.Custom_Objects.AResponse>(reader);
                            }
                        }
                        catch (Exception ee)
                        {
                            say(sayTpyes.zwracam, user, "GetDocumentStatus", ee.Message + string.Format("\nPróba dostępu do pliku {0} z 3", i + 1));
                            if (i < 2)
                            {
                                Thread.Sleep(1000);
                                continue;
                            }
                            else
                                throw ee;
                        }
                }
                else if (File.Exists(SettingsMain.Default.RecivedBadFolder + "\\" + path))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(SettingsMain.Default.RecivedBadFolder + "\\" + path);

                    // The raw XML of the error file becomes the message, with code -7.
                    return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(false, xmlDoc.InnerXml, -7, idTraNag);
                }
                else if (File.Exists(SettingsMain.Default.RecivedBadFolder + "\\" + identifier))
                {
                    retMessage = "Plik niezostał poprawnie wczytany";
                    say(sayTpyes.zwracam, user, "GetDocumentStatus", "-4");
                    return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(false, retMessage, -4, idTraNag);
                }
                else if (File.Exists(SettingsMain.Default.RecivedFolder + "\\" + identifier))
                {
                    startWelbelioXlAtomStoreXmlLoader();
                    retMessage = "Plik niezostał jeszcze przetworznoy";
                    say(sayTpyes.zwracam, user, "GetDocumentStatus", "-5");
                    return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(false, retMessage, -5, idTraNag);
                }

            }

            retMessage = "Brak informacji o dokumencie";


            say(sayTpyes.zwracam, user, "GetDocumentStatus", "-6");
            // Unlike the other failure replies here, this one is built without idTraNag.
            return EvraTo_AtomStore.EvraTo_AtomStoreService.getRespose(false, retMessage, -6);
        }
        #endregion


        #endregion
    }
}
