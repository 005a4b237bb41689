/*
 * Exposes SOAP operations that drive an external XML loader process through the file system. Most
 * operations check credentials, write a request XML into the received folder, launch the loader
 * executable, then poll for a response, PDF or error file until a timeout. Output files are
 * deleted in finally blocks. Shared state includes the atom data-access object, the cached loader
 * path, the cached operator and workstation ids, and the saved console colour used by the logging
 * helpers. sayExceptionAndThrowFaultException always throws, so code after its calls is reached
 * only when it is skipped.
 */
using EvraTo_AtomStore;
using Logger.WCFRequestListner.Attributes;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace QuataRel.Services
{
    internal partial class SOAPService : ISOAPService
    {
        /// <summary>
        /// Resolves the document id, writes a setSalesOrderPayment request and starts the loader.
        /// It then waits for either response_{documentId}.xml in the loaded folder or
        /// {requestName}_errMsg.xml in the bad folder, for up to GetSalesInvoicePDFTimeOut seconds.
        /// The result is an XML string from getReturnXML_XDocument: code 1 with KpNo on success, -2
        /// for login and validation failures, and -1 for loader or processing errors. It returns
        /// null when neither file appears in time.
        /// </summary>
        public string SetSalesOrderPayment(string user, string password, int? documentId, string guid, int paymentFormId, decimal value, string currency)
        {
            // Starts empty so that the finally block's File.Exists check is false when the method
            // leaves before the response path is built.
            string returnPath = String.Empty;

            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "SetSalesOrderPayment", "błąd logowania", null);
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "błąd logowania", -2).ToString();
            }

            try
            {
                // Rejects zero and negative amounts, for example 0 or -5, before any lookup or
                // file is written.
                if (value <= 0)
                {
                    return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Wartość parametru 'value' musi być większa od zera", -2).ToString();
                }
                // A null, zero or negative documentId makes guid the only way to identify the
                // document; if both are missing the call returns -2.
                if (!documentId.HasValue || documentId <= 0)
                {
                    if (string.IsNullOrWhiteSpace(guid))
                    {
                        return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Brak documentId lub guid", -2).ToString();
                    }
                    // Only docId is used from this lookup; the status message is ignored, and any
                    // docId of zero or below counts as not found.
                    atom.getDocumentStatusByFileName(guid, out int docId, true, out string msg);
                    if (docId <= 0)
                    {
                        return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Brak dokumentu w O!", -2).ToString();
                    }
                    documentId = docId;
                }
                // The Value element takes the decimal's current-culture text with commas replaced
                // by dots. For example, 12,50 written under a comma culture becomes 12.50.
                XDocument xDoc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("Documents",
                        new XElement("DocumentId", documentId.Value),
                        new XElement("PaymentFormId", paymentFormId),
                        new XElement("Value", value.ToString().Replace(",", ".")),
                        new XElement("Currency", currency)
                    )
                );
                // SaveRecivedXmlFile parses these bytes again as XML before saving, so the content
                // must stay well-formed.
                byte[] message = Encoding.UTF8.GetBytes(xDoc.ToString());
                // The returned name, such as setSalesOrderPayment_{guid}.xml, is the basis for the
                // error file name built below.
                string fileName = SaveRecivedXmlFile(message, "setSalesOrderPayment");
                try
                {
                    // A failure to start the loader is only logged. Polling still runs, so a
                    // response can arrive if a loader is already working; otherwise the call waits
                    // out the timeout.
                    this.startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception exLoader)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", exLoader);
                }
                // The response file is keyed by document id. For example, documentId 42 gives
                // {recivedLoadedFolder}\response_42.xml.
                returnPath = string.Format("{0}\\response_{1}.xml", Settings.recivedLoadedFolder, documentId);
                // The error file name follows the request name. For example,
                // setSalesOrderPayment_abc.xml gives
                // {recivedBadFolder}\setSalesOrderPayment_abc_errMsg.xml.
                string pathBad = string.Format("{0}\\{1}_errMsg.xml", Settings.recivedBadFolder, System.IO.Path.GetFileNameWithoutExtension(fileName));
                Stopwatch watch = new Stopwatch();
                watch.Start();
                // Checks repeatedly with no pause between checks. The loop ends on a response, on
                // the appearance of the error file, or when the elapsed seconds reach the
                // configured timeout.
                do
                {
                    if (System.IO.File.Exists(returnPath))
                    {
                        // Waits half a second after the file appears, so the writer has time to
                        // finish before the file is parsed.
                        System.Threading.Thread.Sleep(500);
                        XDocument responseDoc = System.Xml.Linq.XDocument.Load(returnPath);
                        // Expects Documents/KpNo and Documents/Error elements. If either is
                        // missing, the NullReferenceException is caught below and the caller gets
                        // the generic "Błąd funkcji" result.
                        string KpNo = responseDoc.Element("Documents").Element("KpNo").Value;
                        // Any non-blank Error text yields a -1 result with the fixed message
                        // "error"; the error text itself is not passed to the caller.
                        if (!string.IsNullOrWhiteSpace(responseDoc.Element("Documents").Element("Error").Value))
                        {
                            return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "error", -1).ToString();
                        }
                        return EvraTo_AtomStoreService.getReturnXML_XDocument(true, string.Format("{0}", KpNo), 1).ToString();
                    }
                } while (!File.Exists(pathBad) && watch.Elapsed.TotalSeconds < Settings.GetSalesInvoicePDFTimeOut);

                if (File.Exists(pathBad))
                {
                    // The loader's own message from return/message in the error file is returned
                    // to the caller with code -1.
                    return EvraTo_AtomStoreService.getReturnXML_XDocument(false, XDocument.Load(pathBad).Element("return").Element("message").Value, -1).ToString();
                }
                if (!File.Exists(returnPath))
                {
                    // Neither file appeared before the timeout. This path logs and returns null
                    // rather than an XML result.
                    SOAPService.sayException(user, "SetSalesOrderPayment", string.Format("Nie znaleziono pliku z odpowiedzią: '{0}'", returnPath));
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Logged exceptions fall through to the generic -1 result after the finally block
                // runs.
                sayException(user, "SetSalesOrderPayment", ex);
            }
            finally
            {
                // Runs on every exit, including the successful return. This keeps a later call for
                // the same documentId from reading a stale response; the request and error files
                // are left in place.
                if (System.IO.File.Exists(returnPath))
                {
                    System.IO.File.Delete(returnPath);
                }
            }
            return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Błąd funkcji", -1).ToString();
        }
        /// <summary>
        /// Creates a warehouse through atom.AddWarehouse and returns its result. Login failures and
        /// any exception give null. The operator and workstation ids are looked up on first use and
        /// cached in CurrentOperatorId and CurrentStanowiskoId for later calls.
        /// </summary>
        public int? AddWarehouse(string user, string password, int? typeId, string code, string name, string description)
        {
            System.Console.WriteLine("AddWarehouse '{0}'", code);
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "AddWarehouse", "błąd logowania", null);
                return null;
            }
            try
            {
                // A configured operator login is required before any lookup; a blank value ends
                // the call with null after logging.
                if (String.IsNullOrWhiteSpace(SettingsMain.Default.OptimaLogin))
                {
                    throw new Exception("Nie podano operatora optimy w konfiguracji (SettingsMain.Default.OptimaLogin)");
                }
                // The operator id is looked up only while the cache is empty. A failed lookup
                // leaves it null, so the next call tries again.
                if (!CurrentOperatorId.HasValue)
                {
                    CurrentOperatorId = atom.GetOperatorIdByCode(SettingsMain.Default.OptimaLogin);
                }
                if (!CurrentOperatorId.HasValue)
                {
                    throw new Exception(string.Format("Brak operatora na bazie konfiguracyjnej '{0}'", SettingsMain.Default.OptimaLogin));
                }
                if (!CurrentStanowiskoId.HasValue)
                {
                    // The workstation is identified by this machine's name and is cached the same
                    // way as the operator id.
                    CurrentStanowiskoId = atom.GetStanowiskoId(System.Environment.MachineName);
                }
                if (!CurrentStanowiskoId.HasValue)
                {
                    throw new Exception(string.Format("Brak stanowiska na bazie konfiguracyjnej '{0}'", System.Environment.MachineName));
                }
                return atom.AddWarehouse(CurrentOperatorId.Value, CurrentStanowiskoId.Value, typeId, code, name, description);
            }
            catch (Exception ex)
            {
                sayException(user, "AddWarehouse", ex);
            }
            // Reached only after an exception has been logged, because every successful path
            // returns from inside the try.
            System.Console.WriteLine("AddWarehouse '{0}'", code);
            return null;
        }
        /// <summary>
        /// Returns the PDF bytes of a document identified either by id or by identifier, optionally
        /// filtered by document type. The loader is asked to print {documentId}.pdf into
        /// PrintPDFTempFolder, and the method polls for that file until the configured timeout.
        /// Fault exceptions reach the client as raised; other exceptions are logged and end in the
        /// final "(II)" fault. Login failure returns null.
        /// </summary>
        public byte[] GetDocumentPDF(string user, string password, int? documentId, string identifier, EvraTo_AtomStore.Custom_Objects.ADocumentTypes? documentType)
        {
            System.Console.WriteLine("GetExternalReleasePDF" + System.IO.Directory.GetCurrentDirectory());
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetExternalReleasePDF", "błąd logowania", null);
                return null;
            }
            var path = string.Empty;
            try
            {
                // At least one of documentId and identifier must be given; this plain exception is
                // logged and ends in the "(II)" fault.
                if (!documentId.HasValue && string.IsNullOrWhiteSpace(identifier))
                {
                    throw new Exception("Brak wymaganych parametrów documentId/identifier");
                }
                if (!documentId.HasValue)
                {
                    int status = 0;
                    var file = string.Empty;
                    int tmp = 0;
                    // The lookup must return 1 and a positive id; any other outcome is reported as
                    // document not found. The document type is passed as a nullable int.
                    if (atom.getTraNagStatusByFileName(identifier, (int?)documentType, out status, out tmp, out file) == 1 && tmp > 0)
                    {
                        documentId = tmp;
                    }
                    else
                    {
                        throw new FaultException($"nie znaleziono dokumentu '{identifier}'");
                    }
                }
                else
                {
                    // When an id is supplied it must exist, with the given type, before any
                    // request file is written.
                    if (!atom.TraNagDocumentExists(documentId.Value, (int?)documentType))
                    {
                        sayException(user, "GetExternalReleasePDF", $"nie znaleziono dokumentu Id '{documentId}'");
                        throw new FaultException($"nie znaleziono dokumentu Id '{documentId}'");
                    }
                }

                // The request carries only the document id; the pdfRequest prefix is what tells
                // the loader what to produce.
                XDocument xDoc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("Documents",
                        new XElement("DocumentId", documentId)
                    )
                );
                byte[] message = Encoding.UTF8.GetBytes(xDoc.ToString());
                SaveRecivedXmlFile(message, "pdfRequest");
                try
                {
                    this.startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception exLoader)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", exLoader);
                }
                // Builds the expected PDF path with exactly one backslash. Both C:\tmp and C:\tmp\
                // give C:\tmp\42.pdf for document 42.
                path = Settings.PrintPDFTempFolder.EndsWith("\\") ? Settings.PrintPDFTempFolder + documentId.ToString() + ".pdf" : Settings.PrintPDFTempFolder + "\\" + documentId.ToString() + ".pdf";
                Stopwatch watch = new Stopwatch();
                watch.Start();
                do
                {
                    // Sleeps before each check, so even a PDF that already exists is returned only
                    // after 1.5 s. The second sleep gives the printer time to finish writing
                    // before the file is read.
                    System.Threading.Thread.Sleep(1500);
                    if (System.IO.File.Exists(path))
                    {
                        System.Threading.Thread.Sleep(1500);
                        return System.IO.File.ReadAllBytes(path);
                    }
                } while (watch.Elapsed.TotalSeconds < Settings.GetSalesInvoicePDFTimeOut);

                // Reached after the timeout; the loop itself exits only by returning or by the
                // time running out.
                if (!File.Exists(path))
                {
                    sayException(user, "GetExternalReleasePDF", $"nie znaleziono wygenerowanego pliku w lokalizacji: '{path}'");
                    throw new FaultException($"nie znaleziono wygenerowanego pliku ");
                }
            }
            catch (FaultException fault)
            {
                // Re-throws faults so they reach the client with their own message instead of
                // being logged and replaced by the general catch.
                throw fault;
            }
            catch (Exception ex)
            {
                sayException(user, "GetExternalReleasePDF", ex);
            }
            finally
            {
                try
                {
                    // Runs after a successful return as well. The bytes have already been read by
                    // then, so deleting the PDF and its "Kopia" copy does not affect the result.
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                    var fileName = System.IO.Path.GetFileName(path);
                    var copyFileName = "Kopia " + fileName;
                    // Derives the copy's path from the file name. For example, C:\tmp\42.pdf gives
                    // C:\tmp\Kopia 42.pdf.
                    var copyPath = path.Replace(fileName, copyFileName);
                    if (System.IO.File.Exists(copyPath))
                    {
                        System.IO.File.Delete(copyPath);
                    }
                }
                catch (Exception exWyloguj)
                {
                    // Cleanup errors are only logged, so they never replace the method's result or
                    // fault.
                    sayException(user, "GetExternalReleasePDF", $"błąd wylogowania sesji Optimy: {exWyloguj.Message}");
                }
            }
            System.Console.WriteLine("GetExternalReleasePDF" + System.IO.Directory.GetCurrentDirectory());
            // Reached only after a non-fault exception was logged in the catch above.
            throw new FaultException($"nie znaleziono wygenerowanego pliku (II)");
        }
        /// <summary>
        /// Works like GetDocumentPDF, but the document type is always WZ_zewnętrzne. A login
        /// failure throws a fault instead of returning null, and there is no up-front check that
        /// documentId or identifier was given.
        /// </summary>
        public byte[] GetExternalReleasePDF(string user, string password, int? documentId, string identifier)
        {
            System.Console.WriteLine("GetExternalReleasePDF" + System.IO.Directory.GetCurrentDirectory());
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetExternalReleasePDF", "błąd logowania", null);
                throw new FaultException($"błąd logowania");
            }
            var path = string.Empty;
            try
            {
                if (!documentId.HasValue)
                {
                    int status = 0;
                    var file = string.Empty;
                    int tmp = 0;
                    // Without an id, the identifier is resolved only among WZ_zewnętrzne
                    // documents; it needs a return value of 1 and a positive id.
                    if (atom.getTraNagStatusByFileName(identifier, (int)EvraTo_AtomStore.Custom_Objects.ADocumentTypes.WZ_zewnętrzne, out status, out tmp, out file) == 1 && tmp > 0)
                    {
                        documentId = tmp;
                    }
                    else
                    {
                        throw new FaultException($"nie znaleziono dokumentu '{identifier}'");
                    }
                }
                else
                {
                    // A supplied id must belong to an existing WZ_zewnętrzne document.
                    if (!atom.TraNagDocumentExists(documentId.Value, (int)EvraTo_AtomStore.Custom_Objects.ADocumentTypes.WZ_zewnętrzne))
                    {
                        sayException(user, "GetExternalReleasePDF", $"nie znaleziono dokumentu Id '{documentId}'");
                        throw new FaultException($"nie znaleziono dokumentu Id '{documentId}'");
                    }
                }

                XDocument xDoc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("Documents",
                        new XElement("DocumentId", documentId)
                    )
                );
                byte[] message = Encoding.UTF8.GetBytes(xDoc.ToString());
                SaveRecivedXmlFile(message, "pdfRequest");
                try
                {
                    this.startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception exLoader)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", exLoader);
                }
                // Same path rule as in GetDocumentPDF: the PDF is named after the document id
                // inside PrintPDFTempFolder.
                path = Settings.PrintPDFTempFolder.EndsWith("\\") ? Settings.PrintPDFTempFolder + documentId.ToString() + ".pdf" : Settings.PrintPDFTempFolder + "\\" + documentId.ToString() + ".pdf";
                Stopwatch watch = new Stopwatch();
                watch.Start();
                do
                {
                    // Polls every 1.5 s and waits another 1.5 s before reading, giving the writer
                    // time to finish.
                    System.Threading.Thread.Sleep(1500);
                    if (System.IO.File.Exists(path))
                    {
                        System.Threading.Thread.Sleep(1500);
                        return System.IO.File.ReadAllBytes(path);
                    }
                } while (watch.Elapsed.TotalSeconds < Settings.GetSalesInvoicePDFTimeOut);

                if (!File.Exists(path))
                {
                    sayException(user, "GetExternalReleasePDF", $"nie znaleziono wygenerowanego pliku w lokalizacji: '{path}'");
                    throw new FaultException($"nie znaleziono wygenerowanego pliku ");
                }
            }
            catch (FaultException fault)
            {
                // Faults pass through unchanged; other exceptions are logged and end in the "(II)"
                // fault below.
                throw fault;
            }
            catch (Exception ex)
            {
                sayException(user, "GetExternalReleasePDF", ex);
            }
            finally
            {
                try
                {
                    // Deletes the PDF and its "Kopia" copy after the bytes have been returned or
                    // the call has failed.
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                    var fileName = System.IO.Path.GetFileName(path);
                    var copyFileName = "Kopia " + fileName;
                    var copyPath = path.Replace(fileName, copyFileName);
                    if (System.IO.File.Exists(copyPath))
                    {
                        System.IO.File.Delete(copyPath);
                    }
                }
                catch (Exception exWyloguj)
                {
                    sayException(user, "GetExternalReleasePDF", $"błąd wylogowania sesji Optimy: {exWyloguj.Message}");
                }
            }
            System.Console.WriteLine("GetExternalReleasePDF" + System.IO.Directory.GetCurrentDirectory());
            // Reached only after a non-fault exception was logged by the general catch.
            throw new FaultException($"nie znaleziono wygenerowanego pliku (II)");
        }
        /// <summary>
        /// Returns the sales invoice or receipt PDF for documentId, which may be an order id or the
        /// invoice or receipt id itself. All failures surface as faults via
        /// sayExceptionAndThrowFaultException. A PDF already present in the temp folder is returned
        /// without a new request. Polling lasts a fixed 15 seconds and also watches the loader's
        /// error file.
        /// </summary>
        public byte[] GetSalesInvoicePDF(string user, string password, int documentId, int? printId, bool? isPrintDefault)
        {
            System.Console.WriteLine("GetSalesInvoicePDF" + System.IO.Directory.GetCurrentDirectory());
            if (!UserAndPasswordIsOk(user, password))
            {
                // This helper always throws, so the return null after it is never reached.
                sayExceptionAndThrowFaultException(user, "GetSalesInvoicePDF", "błąd logowania", null);
                return null;
            }
            var path = string.Empty;
            try
            {
                // Resolution order: invoice via GetFSIdByRO, then GetFSIdByRO2, then documentId as
                // an invoice, then a receipt via GetPAIdByRO, then documentId as a receipt. The
                // first match wins.
                int? FSId = atom.GetFSIdByRO(documentId);
                if(!FSId.HasValue)
                    FSId = atom.GetFSIdByRO2(documentId);
                if (!FSId.HasValue)
                {
                    if (atom.TraNagDocumentExists(documentId, (int)EvraTo_AtomStore.Custom_Objects.ADocumentTypes.Faktura_sprzedaży))
                    {
                        FSId = documentId;
                    }
                    else
                    {
                        if (!FSId.HasValue)
                            FSId = atom.GetPAIdByRO(documentId);
                        if (!FSId.HasValue)
                        {
                            if (atom.TraNagDocumentExists(documentId, (int)EvraTo_AtomStore.Custom_Objects.ADocumentTypes.Paragon))
                            {
                                FSId = documentId;
                            }
                            else
                            {
                                // No invoice or receipt could be matched; the helper throws a
                                // fault that names the id.
                                sayExceptionAndThrowFaultException(user, "GetSalesInvoicePDF", $"nie znaleziono FS / PA powiązanego z RO. Id '{documentId}'");
                                return null;
                            }
                        }
                    }
                }
                // The PDF is named after the resolved invoice or receipt id, not the id passed in.
                // For example, order 5 resolving to invoice 17 gives 17.pdf.
                path = Settings.PrintPDFTempFolder.EndsWith("\\") ? Settings.PrintPDFTempFolder + FSId.Value + ".pdf" : Settings.PrintPDFTempFolder + "\\" + FSId.Value + ".pdf";
                // Stays empty when the PDF already exists. File.Exists("") is false, so the loop
                // then waits only for the PDF.
                string pathBad = "";
                if (!File.Exists(path))
                {
                    // A null printId or isPrintDefault produces an empty element, so the loader
                    // receives the element even without a value.
                    XDocument xDoc = new XDocument(
                        new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Documents",
                            new XElement("DocumentId", FSId.Value),
                            new XElement("PrintId", printId),
                            new XElement("IsPrintDefault", isPrintDefault)
                        )
                    );
                    byte[] message = Encoding.UTF8.GetBytes(xDoc.ToString());
                    // The suffix makes the name deterministic. For example, invoice 17 gives
                    // pdfRequest_17.xml and an error file named pdfRequest_17_errMsg.xml, and
                    // repeated requests for one invoice reuse the same file name.
                    var resultFileName = SaveRecivedXmlFile(message, "pdfRequest", FSId.Value.ToString());
                    pathBad = string.Format("{0}\\{1}_errMsg.xml", Settings.recivedBadFolder, System.IO.Path.GetFileNameWithoutExtension(resultFileName));
                    try
                    {
                        this.startWelbelioXlAtomStoreXmlLoader();
                    }
                    catch (Exception exLoader)
                    {
                        // Unlike the other operations, a loader start failure here ends the call
                        // with a fault.
                        sayExceptionAndThrowFaultException(user, "startEvraTo!AtomStoreXmlLoader", exLoader);
                    }
                }

                Stopwatch watch = new Stopwatch();
                watch.Start();
                // The wait is fixed at 15 seconds here instead of using GetSalesInvoicePDFTimeOut.
                do
                {
                    System.Threading.Thread.Sleep(1500);
                    if (System.IO.File.Exists(path))
                    {
                        System.Threading.Thread.Sleep(1500);
                        return System.IO.File.ReadAllBytes(path);
                    }
                    else if (System.IO.File.Exists(pathBad))
                    {
                        System.Console.WriteLine("File.Exists(pathBad)");
                        System.Threading.Thread.Sleep(500);
                        // Up to three tries to read the error file. A successful read throws a
                        // fault carrying the loader's message. A read failure, for example on a
                        // file still being written, is logged, followed by a 1 s pause; the third
                        // failure is re-thrown and turned into a fault by the outer catch.
                        for (int i = 0; i < 3; i++)
                        {
                            System.Console.WriteLine("File.Exists(pathBad) i " + i);
                            try
                            {
                                throw new FaultException(XDocument.Load(pathBad).Element("return").Element("message").Value);
                            }
                            catch (FaultException faultEx)
                            {
                                throw faultEx;
                            }
                            catch (Exception exLoader)
                            {
                                // Logged under the name GetDocumentStatus with the attempt number,
                                // from 1 to 3.
                                say(sayTpyes.zwracam, user, "GetDocumentStatus", exLoader.Message + string.Format("\nPróba dostępu do pliku {0} z 3", i + 1));
                                if (i < 2) System.Threading.Thread.Sleep(1000);
                                else throw exLoader;
                            }
                        }
                    }
                } while (watch.Elapsed.TotalSeconds < 15);

                if (!File.Exists(path))
                {
                    // After 15 seconds with neither PDF nor readable error, the call fails with a
                    // fault that gives the expected path.
                    sayExceptionAndThrowFaultException(user, "GetSalesInvoicePDF", $"nie znaleziono wygenerowanego pliku w lokalizacji: '{path}'");
                    return null;
                }
            }
            catch (FaultException fault)
            {
                throw fault;
            }
            catch (Exception  ex)
            {
                // Always throws a fault that includes the loader status.
                sayExceptionAndThrowFaultException(user, "GetSalesInvoicePDF", ex);
            }
            finally
            {
                try
                {
                    // Guards against an empty path, because Path.GetFileName("") is empty and
                    // string.Replace throws on an empty old value.
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (System.IO.File.Exists(path))
                        {
                            System.IO.File.Delete(path);
                        }
                        var fileName = System.IO.Path.GetFileName(path);
                        var copyFileName = "Kopia " + fileName;
                        var copyPath = path.Replace(fileName, copyFileName);
                        if (System.IO.File.Exists(copyPath))
                        {
                            System.IO.File.Delete(copyPath);
                        }
                    }
                }
                catch (Exception exWyloguj)
                {
                    // Cleanup failures are logged only and never mask the call's result.
                    sayException(user, "GetSalesInvoicePDF", $"błąd usuwania plików {exWyloguj.Message}");
                }
            }
            System.Console.WriteLine("GetSalesInvoicePDF" + System.IO.Directory.GetCurrentDirectory());
            return null;
        }
        /// <summary>
        /// Returns the invoice id found for a sales order guid, or a negative code: -2 for login
        /// failure, -3 for a blank guid, -1 for an exception. Any other value from atom is returned
        /// as is.
        /// </summary>
        public int GetInvoiceIdBySalesOrderGuid(string user, string password, string guid)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetInvoiceIdBySalesOrderGuid", "błąd logowania", null);
                return -2;
            }
            if (string.IsNullOrWhiteSpace(guid))
            {
                sayException(user, "GetInvoiceIdBySalesOrderGuid", "nie przekazano guid", null);
                return -3;
            }
            try
            {
                var rv = atom.GetInvoiceIdBySalesOrderGuid(guid);
                // Codes -5 (no invoice) and -4 (no order with that guid) are logged but still
                // returned unchanged to the caller.
                if (rv == -5)
                {
                    sayException(user, "GetInvoiceIdBySalesOrderGuid", "nie odnaleziono faktury", null);
                }
                else if (rv == -4)
                {
                    sayException(user, "GetInvoiceIdBySalesOrderGuid", "brak ro o guid " + guid, null);
                }
                return rv;
            }
            catch(Exception ex)
            {
                sayException(user, "GetInvoiceIdBySalesOrderGuid", ex);
            }
            return -1;
        }
        /// <summary>
        /// The login failure is thrown inside the try, so it is logged twice and reaches the client
        /// as a FaultException with the same message.
        /// </summary>
        public string GetWaybillFromDocument(string user, string password, long GidNumer)
        {
            try
            {
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "GetWaybillFromDocument", "błąd logowania", null);
                    throw new Exception($"błąd logowania");
                }
                return atom.GetWaybillFromDocument(GidNumer);
            }
            catch (Exception ex)
            {
                sayException(user, "GetWaybillFromDocument", ex);
                throw new FaultException(ex.Message);
            }
        }
        /// <summary>
        /// Finds a sales document by courier waybill and returns its header from GetDocumentHeader.
        /// It returns null for a login failure, a blank waybill, no matching document, or a "Brak
        /// dokumentu" fault. Other faults propagate, and other exceptions become faults.
        /// </summary>
        public EvraTo_AtomStore.Custom_Objects.ADocumentHeader GetSalesDocumentByWaybill(string user, string password, string waybill, EvraTo_AtomStore.Custom_Objects.CourierType courierType)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetSalesDocumentByWaybill", "błąd logowania", null);
                return null;
            }
            if (string.IsNullOrWhiteSpace(waybill))
            {
                return null;
            }
            try
            {
                var documentId = atom.GetDocumentByWaybill(waybill, courierType);
                if (!documentId.HasValue)
                    return null;

                return GetDocumentHeader(user, password, documentId, null, null);
            }
            catch (FaultException ex)
            {
                // The message must match exactly; any other fault text is re-thrown unchanged.
                if(ex.Message=="Brak dokumentu")
                    return null;
                throw;
            }
            catch (Exception ex)
            {
                sayException(user, "GetSalesDocumentByWaybill", ex);
                throw new FaultException(ex.Message);
            }
        }
        /// <summary>
        /// Looks for the loader executable next to the running assembly, preferring the first name
        /// over the second. The found path is cached in loaderFullPath for later calls. If neither
        /// exists, the path stays empty, the search repeats on the next call, and nothing is
        /// started.
        /// </summary>
        public void startWelbelioXlAtomStoreXmlLoader()
        {
            if (string.IsNullOrWhiteSpace(loaderFullPath))
            {
                var basePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var path = System.IO.Path.Combine(basePath, "EvraTo!AtomStoreXmlLoader.exe");
                System.Console.WriteLine("t1 " + path);
                if (System.IO.File.Exists(path))
                {
                    loaderFullPath = path;
                }
                else
                {
                    var path2 = System.IO.Path.Combine(basePath, "EvraTo!AtomStoreXmlLoader1.exe");
                    System.Console.WriteLine("t2 " + path2);
                    if (System.IO.File.Exists(path2))
                    {
                        loaderFullPath = path2;
                    }
                }
            }
            System.Console.WriteLine("loaderFullPath " + loaderFullPath);
            if (System.IO.File.Exists(loaderFullPath))
            {
                // Starts the loader without waiting for it, which is why callers poll for its
                // output files. Process.Start may return null, hence the null-conditional Dispose.
                System.Diagnostics.Process.Start(loaderFullPath)?.Dispose();
            }
        }
        /// <summary>
        /// Serializes the object as JSON with Json.NET into the received folder. The file is named
        /// {prefix}_{guid}.xml, or {guid}.xml when the prefix is blank, and the name is returned.
        /// </summary>
        private string SaveRecivedObjectToFile(object message, string filePrefix)
        {
            var guid = Guid.NewGuid();
            var fileName = guid.ToString() + ".xml";
            if (!string.IsNullOrWhiteSpace(filePrefix))
            {
                fileName = $"{filePrefix}_{fileName}";
            }
            using (StreamWriter file = File.CreateText(SettingsMain.Default.RecivedFolder + "\\" + fileName))
            {
                Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
                serializer.Serialize(file, message);
            }
            return fileName;
        }
        /// <summary>
        /// Writes the JSON text as given to {prefix}_{guid}.json in the received folder and returns
        /// the file name.
        /// </summary>
        private string SaveRecivedXmlFileJson(string json, string filePrefix)
        {
            var guid = Guid.NewGuid();
            var fileName = guid.ToString() + ".json";
            if (!string.IsNullOrWhiteSpace(filePrefix))
            {
                fileName = $"{filePrefix}_{fileName}";
            }
            File.WriteAllText(SettingsMain.Default.RecivedFolder + "\\" + fileName, json);
            return fileName;
        }
        /// <summary>
        /// Parses the bytes as XML and saves the parsed document, so malformed input throws before
        /// any file is written. Only the file name is returned, not the full path.
        /// </summary>
        private string SaveRecivedXmlFile(byte[] message, string filePrefix, string fileSufix = null)
        {
            var fileName = GetFileName(filePrefix, fileSufix);
            var path = SettingsMain.Default.RecivedFolder + "\\" + fileName;
            using (MemoryStream data = new MemoryStream(message))
            {
                XmlDataDocument doc1 = new XmlDataDocument();
                doc1.Load(data);
                doc1.Save(path);
            }
            return fileName;
        }
        /// <summary>
        /// For example, prefix pdfRequest with no suffix gives pdfRequest_{new guid}.xml, while
        /// suffix "17" gives pdfRequest_17.xml. A blank prefix leaves only the suffix or guid with
        /// .xml.
        /// </summary>
        private static string GetFileName(string filePrefix, string fileSufix)
        {
            var fileName = (fileSufix ?? Guid.NewGuid().ToString()) + ".xml";
            if (!string.IsNullOrWhiteSpace(filePrefix))
            {
                fileName = $"{filePrefix}_{fileName}";
            }

            return fileName;
        }
        /// <summary>
        /// Saves an XDocument under a {prefix}_{guid}.xml name in the received folder and returns
        /// that name.
        /// </summary>
        private string SaveRecivedXmlFile(XDocument xDocument, string filePrefix)
        {
            var guid = Guid.NewGuid();
            var fileName = guid.ToString() + ".xml";
            if (!string.IsNullOrWhiteSpace(filePrefix))
            {
                fileName = $"{filePrefix}_{fileName}";
            }
            var path = SettingsMain.Default.RecivedFolder + "\\" + fileName;
            xDocument.Save(path);
            return fileName;
        }
        public static void sayExceptionAndThrowFaultException(string user, string functionName, Exception ex)
        {
            sayExceptionAndThrowFaultException(user, functionName, ex.Message, ex);
        }
        /// <summary>
        /// Logs, then always throws a FaultException. For example, "GetSalesInvoicePDF: błąd
        /// logowania Loader status: …", with the status text read from the loader's status file.
        /// </summary>
        public static void sayExceptionAndThrowFaultException(string user, string functionName, string exceptionMessage, Exception ex = null)
        {
            sayException(user, functionName, exceptionMessage, ex);
            throw new FaultException(functionName + ": " + exceptionMessage + " Loader status: " + EvraTo_AtomStore.LoaderWorkerFileLogService.LoaderWorkerFileLogService.ReadStatusFromFile().GetMessage());
        }
        /// <summary>
        /// Moves past any partially written console line, prints a timestamped red error line and
        /// restores the colour. It also sends the message and exception to the logger.
        /// </summary>
        public static void sayException(string user, string functionName, string exceptionMessage, Exception ex = null)
        {
            if (Console.CursorLeft > 0) Console.WriteLine();
            StringBuilder message = new StringBuilder();
            message.AppendFormat("{0} ", DateTime.Now);
            message.Append("Błąd        -> ");
            message.AppendFormat("{0}, {1}: {2}", user, functionName, exceptionMessage);

            // The original console colour is captured once, on the first call, and reused for
            // every later restore.
            if (!consoleColorTmp.HasValue)
            {
                consoleColorTmp = Console.ForegroundColor;
            }
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message.ToString());
            Console.ForegroundColor = consoleColorTmp.Value;
            logger.Error(functionName + ": " + exceptionMessage, ex);
        }
        public static void sayException(string user, string functionName, Exception ex)
        {
            sayException(user, functionName, ex.Message, ex);
        }
        /// <summary>
        /// Prints a timestamped console line labelled by sayType. A type without a case gets no
        /// label, and the line takes the saved console colour when one has been captured.
        /// </summary>
        public void say(sayTpyes sayType, string user, string functionName, string message = "")
        {
            if (Console.CursorLeft > 0) Console.WriteLine();
            StringBuilder messageSb = new StringBuilder();
            messageSb.AppendFormat("{0} ", DateTime.Now);
            switch (sayType)
            {
                case sayTpyes.odbieram:
                    messageSb.Append("Odbieram    -> ");
                    break;
                case sayTpyes.przetwarzam:
                    messageSb.Append("Przetwarzam -> ");
                    break;
                case sayTpyes.zwracam:
                    messageSb.Append("Zwracam     -> ");
                    break;
                default:
                    break;
            }
            // The message must not be null because its Length is read; an empty message leaves out
            // the colon and text part.
            if (message.Length > 0)
            {
                messageSb.AppendFormat("{0}, {1}: {2}", user, functionName, message);
            }
            else
            {
                messageSb.AppendFormat("{0}, {1}", user, functionName);
            }
            if (consoleColorTmp.HasValue)
            {
                Console.ForegroundColor = consoleColorTmp.Value;
            }
            Console.WriteLine(messageSb.ToString());
        }
    }
}
