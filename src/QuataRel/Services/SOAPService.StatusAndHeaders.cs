/*
 * Answers SOAP queries about documents and invoices, accepts uploaded XML, and builds
 * sales-invoice XML through an Optima session. Each public method checks the user and password
 * before any database or file work and returns null when they fail. The three status methods turn
 * a database return code and status into a response. When the document is not found they look for
 * the file in the loaded, bad and received folders, and start the XML loader if the file is still
 * waiting. GetSalesInvoiceXml serializes Optima logins through a named system mutex and retries on
 * a few known errors. The header and attribute methods first resolve a file identifier into a
 * document id, then read rows for that id.
 */
using Logger;
using Logger.WCFRequestListner.Attributes;
using EvraTo_AtomStore;
using EvraTo_AtomStore.Custom_Objects;
using FuturitiOptimaConnect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using System.Data;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;

namespace QuataRel.Services
{
    partial class SOAPService : ISOAPService
    {
        /// <summary>
        /// Reports the state of an external release, looked up by its order sales file name. A
        /// found document yields a success response carrying rc and the document id. Otherwise a
        /// negative code from -2 to -7 explains why there is no status.
        /// </summary>
        public AResponse GetExternalReleaseStatusByOrderIdentifier(string user, string password, string identifier)
        {
            say(sayTpyes.odbieram, user, "GetExternalReleaseStatus");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetExternalReleaseStatus", "błąd logowania");
                return null;
            }

            string message = string.Empty;
            int status = 0; string statusStr = string.Empty;
            int documentId = 0;

            string errMsg;
            // rc decides the branch: 1 means the status and documentId outputs are valid, -2 or
            // lower means the procedure failed with errMsg, and -1 means no document matched. Any
            // other value, such as 0 or 2, falls through to the -6 reply at the end.
            int rc = atom.getWZStatusByOrderSalesFileName(identifier, out status, out documentId, out errMsg);
            if (rc == 1)//status OK
            {
                // Maps the numeric status to a message and a separate code that is only logged.
                // For example, status 0 gives message "zatwierdzony" and logged code "3", and
                // status -1 gives "anulowany" and "35". An unlisted status keeps statusStr empty,
                // so the log line carries an empty code.
                switch (status)
                {
                    case 1:
                        message = "bufor";
                        statusStr = "2";
                        break;
                    case 0:
                        message = "zatwierdzony";
                        statusStr = "3";
                        break;
                    case -1:
                        message = "anulowany";
                        statusStr = "35";
                        break;
                    case 2:
                        message = "w realizacji";
                        statusStr = "5";
                        break;
                    case 3://zrealizowany
                        message = "zrealizowano";
                        statusStr = "21";
                        break;
                    case 4:
                        message = "zamknięto";
                        statusStr = "45";
                        break;
                    default:
                        message = "uknown";
                        break;
                }
                say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", statusStr);
                // The response code sent back is rc, which is always 1 here, not statusStr, so
                // callers read the state from the message text.
                return EvraTo_AtomStoreService.getRespose(true, message, rc, documentId);

            }
            else if (rc <= -2)
            {
                // Any rc of -2 or below is folded into the single code -2, and the lower-level
                // error text is appended to the message.
                message = "Błąd wewnętrzny wykonania procedury: " + errMsg;
                say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-2");
                return EvraTo_AtomStoreService.getRespose(false, message, -2, documentId);
            }
            else if (rc == -1)
            {
                // With no database match, the folders are checked in a fixed order and the first
                // hit wins: loaded folder (-3), error XML in the bad folder (-7), the file itself
                // in the bad folder (-4), then the received folder (-5). A file found in the
                // loaded folder therefore reports -3 even if copies exist elsewhere.
                if (FileExistsInFolder(SettingsMain.Default.RecivedLoadedFolder, identifier))
                {
                    message = "Plik został wczytany, a następnie usunięty z O!";
                    say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-3");
                    return EvraTo_AtomStoreService.getRespose(false, message, -3, documentId);
                }
                else
                {
                    // The error file name drops any directory part and the extension of the
                    // identifier; for example "order15.xml" becomes "order15_errMsg.xml".
                    string _errMsgXMLfileName = Path.GetFileNameWithoutExtension(identifier) + "_errMsg.xml";
                    if (File.Exists(SettingsMain.Default.RecivedBadFolder + "\\" + _errMsgXMLfileName))
                    {
                        XmlDocument errMsgXml = new XmlDocument();
                        errMsgXml.Load(SettingsMain.Default.RecivedBadFolder + "\\" + _errMsgXMLfileName);
                        // The raw XML of the error file is passed back as the message text with
                        // code -7, so its content reaches the caller unchanged.
                        return EvraTo_AtomStoreService.getRespose(false, errMsgXml.InnerXml, -7, documentId);
                    }
                    else if (FileExistsInFolder(SettingsMain.Default.RecivedBadFolder, identifier))
                    {
                        message = "Plik niezostał poprawnie wczytany";
                        say(sayTpyes.zwracam, user, "GetInvoiceStatus", "-4");
                        return EvraTo_AtomStoreService.getRespose(false, message, -4, documentId);
                    }
                    else if (FileExistsInFolder(SettingsMain.Default.RecivedFolder, identifier))
                    {
                        // The file is still waiting in the received folder, so the loader is
                        // started before answering -5, and a later status call can then find the
                        // document.
                        startWelbelioXlAtomStoreXmlLoader();

                        message = "Plik niezostał jeszcze przetworznoy";
                        say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-5");
                        return EvraTo_AtomStoreService.getRespose(false, message, -5, documentId);
                    }

                }
            }
            // Reached when rc is 0, 2 or higher, or when rc is -1 and the file is in none of the
            // checked folders. This overload of getRespose receives no document id.
            message = "Brak informacji o dokumencie";
            say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-6");
            return EvraTo_AtomStoreService.getRespose(false, message, -6);
        }

        /// <summary>
        /// Same flow and codes as GetExternalReleaseStatusByOrderIdentifier. The only difference is
        /// that the document is looked up by file name, restricted to the WZ_zewnętrzne document
        /// type.
        /// </summary>
        public  AResponse GetExternalReleaseStatus(string user, string password, string identifier)
        {
            say(sayTpyes.odbieram, user, "GetExternalReleaseStatus");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetExternalReleaseStatus", "błąd logowania");
                return null;
            }
            
            string message = string.Empty;
            int status = 0; string statusStr = string.Empty;
            int documentId = 0;

            string errMsg;
            // The document type is passed as its integer value, which restricts the file name
            // lookup to that type.
            int rc = atom.getTraNagStatusByFileName(identifier, (int)ADocumentTypes.WZ_zewnętrzne, out status, out documentId, out errMsg);
            if (rc == 1)//status OK
            {
                switch (status)
                {
                    case 1:
                        message = "bufor";
                        statusStr = "2";
                        break;
                    case 0:
                        message = "zatwierdzony";
                        statusStr = "3";
                        break;
                    case -1:
                        message = "anulowany";
                        statusStr = "35";
                        break;
                    case 2:
                        message = "w realizacji";
                        statusStr = "5";
                        break;
                    case 3://zrealizowany
                        message = "zrealizowano";
                        statusStr = "21";
                        break;
                    case 4:
                        message = "zamknięto";
                        statusStr = "45";
                        break;
                    default:
                        message = "uknown";
                        break;
                }
                // Only the mapped statusStr is logged; the response below still returns rc and
                // documentId.
                say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", statusStr);
                return EvraTo_AtomStoreService.getRespose(true, message, rc, documentId);

            }
            else if (rc <= -2)
            {
                message = "Błąd wewnętrzny wykonania procedury: " + errMsg;
                say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-2");
                return EvraTo_AtomStoreService.getRespose(false, message, -2, documentId);
            }
            else if (rc == -1)
            {
                // Same folder order as the other status methods: loaded, error XML, bad, received.
                if (FileExistsInFolder(SettingsMain.Default.RecivedLoadedFolder, identifier))
                {
                    message = "Plik został wczytany, a następnie usunięty z O!";
                    say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-3");
                    return EvraTo_AtomStoreService.getRespose(false, message, -3, documentId);
                }
                else
                {
                    string _errMsgXMLfileName = Path.GetFileNameWithoutExtension(identifier) + "_errMsg.xml";
                    if (File.Exists(SettingsMain.Default.RecivedBadFolder + "\\" + _errMsgXMLfileName))
                    {
                        XmlDocument errMsgXml = new XmlDocument();
                        errMsgXml.Load(SettingsMain.Default.RecivedBadFolder + "\\" + _errMsgXMLfileName);
                        // Error XML content is returned with code -7, as in the order-identifier
                        // variant.
                        return EvraTo_AtomStoreService.getRespose(false, errMsgXml.InnerXml, -7, documentId);
                    }
                    else if (FileExistsInFolder(SettingsMain.Default.RecivedBadFolder, identifier))
                    {
                        message = "Plik niezostał poprawnie wczytany";
                        say(sayTpyes.zwracam, user, "GetInvoiceStatus", "-4");
                        return EvraTo_AtomStoreService.getRespose(false, message, -4, documentId);
                    }
                    else if (FileExistsInFolder(SettingsMain.Default.RecivedFolder, identifier))
                    {
                        // Starts the loader for a file still in the received folder, then reports
                        // -5.
                        startWelbelioXlAtomStoreXmlLoader();

                        message = "Plik niezostał jeszcze przetworznoy";
                        say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-5");
                        return EvraTo_AtomStoreService.getRespose(false, message, -5, documentId);
                    }

                }
            }
            message = "Brak informacji o dokumencie";
            say(sayTpyes.zwracam, user, "GetExternalReleaseStatus", "-6");
            return EvraTo_AtomStoreService.getRespose(false, message, -6);
        }

        /// <summary>
        /// Invoice counterpart of the release status methods, returning an XML string built by
        /// getReturnXML instead of an AResponse. The customer id from the lookup is embedded in
        /// each reply except the final -6 one.
        /// </summary>
        public string GetInvoiceStatus(string user, string password, string xmlFileName)
        {
            say(sayTpyes.odbieram, user, "GetInvoiceStatus");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetInvoiceStatus", "błąd logowania");
                return null;
            }
            string message = string.Empty;

            int status = 0; string statusStr = string.Empty;
            int customerId = 0;

            string errMsg;
            // customerId stays 0 unless the lookup sets it, so replies on the error branches carry
            // whatever value the call left there.
            int rc = atom.getInvoiceStatusByFileName(xmlFileName, out status, out customerId, out errMsg);
            if (rc == 1)//status OK
            {

                switch (status)
                {
                    case 1:
                        message = "bufor";
                        statusStr = "2";
                        break;
                    case 0:
                        message = "zatwierdzony";
                        statusStr = "3";
                        break;
                    case -1:
                        message = "anulowany";
                        statusStr = "35";
                        break;
                    case 2:
                        message = "w realizacji";
                        statusStr = "5";
                        break;
                    case 3://zrealizowany
                        message = "zrealizowano";
                        statusStr = "21";
                        break;
                    case 4:
                        message = "zamknięto";
                        statusStr = "45";
                        break;
                    default:
                        message = "uknown";
                        break;
                }
                say(sayTpyes.zwracam, user, "GetInvoiceStatus", statusStr);
                // Success replies include customerId, the status message and rc, which is 1.
                return EvraTo_AtomStoreService.getReturnXML(customerId, true, message, rc);

            }
            else if (rc <= -2)
            {
                message = "Błąd wewnętrzny wykonania procedury: " + errMsg;
                say(sayTpyes.zwracam, user, "GetInvoiceStatus", "-2");
                return EvraTo_AtomStoreService.getReturnXML(customerId, false, message, -2);
            }
            else if (rc == -1)
            {
                if (FileExistsInFolder(SettingsMain.Default.RecivedLoadedFolder, xmlFileName))
                {
                    message = "Plik został wczytany, a następnie usunięty z O!";
                    say(sayTpyes.zwracam, user, "GetInvoiceStatus", "-3");
                    return EvraTo_AtomStoreService.getReturnXML(customerId, false, message, -3);
                }
                else
                {
                    string _errMsgXMLfileName = Path.GetFileNameWithoutExtension(xmlFileName) + "_errMsg.xml";
                    if (File.Exists(SettingsMain.Default.RecivedBadFolder + "\\" + _errMsgXMLfileName))
                    {
                        XmlDocument errMsgXml = new XmlDocument();
                        errMsgXml.Load(SettingsMain.Default.RecivedBadFolder + "\\" + _errMsgXMLfileName);
                        // Unlike the other branches, the error file XML is returned as the whole
                        // reply string, not wrapped by getReturnXML, and nothing is logged for it.
                        return errMsgXml.InnerXml;
                    }
                    else if (FileExistsInFolder(SettingsMain.Default.RecivedBadFolder, xmlFileName))
                    {
                        message = "Plik niezostał poprawnie wczytany";
                        say(sayTpyes.zwracam, user, "GetInvoiceStatus", "-4");
                        return EvraTo_AtomStoreService.getReturnXML(customerId, false, message, -4);
                    }
                    else if (FileExistsInFolder(SettingsMain.Default.RecivedFolder, xmlFileName))
                    {
                        // A file still in the received folder triggers the loader before the -5
                        // reply.
                        startWelbelioXlAtomStoreXmlLoader();

                        message = "Plik niezostał jeszcze przetworznoy";
                        say(sayTpyes.zwracam, user, "GetInvoiceStatus", "-5");
                        return EvraTo_AtomStoreService.getReturnXML(customerId, false, message, -5);
                    }

                }
            }
            message = "Brak informacji o fakturze";
            say(sayTpyes.zwracam, user, "GetInvoiceStatus", "-6");
            // This overload of getReturnXML is called without a customer id, for any rc outside
            // the handled values or an unmatched -1.
            return EvraTo_AtomStoreService.getReturnXML(false, message, -6);
        }
        
        /// <summary>
        /// Generates sales invoice XML for a document id through an Optima session. Only one
        /// process or thread at a time works inside the named mutex section. Known transient Optima
        /// errors are retried, up to 100 attempts in total. Other errors become a FaultException,
        /// and an unknown document id returns null.
        /// </summary>
        public string GetSalesInvoiceXml(string user, string password, int documentId)
        {
            Console.WriteLine("GetSalesInvoiceXml" + Directory.GetCurrentDirectory());
            Console.WriteLine("documentId " + documentId);

            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetSalesInvoiceXml", "błąd logowania");
                return null;
            }
            // proba counts retried failures. replay is reset at the start of each pass and set
            // only by the retry branch of the catch.
            int proba = 0;
            bool replay;
            string ret = null;
            do
            {
                replay = false;
                FuturitiOptimaConnectService optimaConnectService = null;
                Mutex loginMutex = null;
                try
                {
                    bool createdNew;
                    // Create a security object that grants no access.  
                    MutexSecurity mSec = new MutexSecurity();

                    // Allow everyone to synchronize on and modify the mutex:
                    MutexAccessRule rule = new MutexAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        MutexRights.Synchronize | MutexRights.Modify,
                        AccessControlType.Allow);
                    // The rule gives the Everyone SID (WorldSid) synchronize and modify rights, so
                    // processes under other accounts can open and wait on the same named mutex.
                    mSec.AddAccessRule(rule);
                    // Now create the mutex.  
                    loginMutex = new Mutex(false, OptimaLoginMutex, out createdNew, mSec);
                    try
                    {
                        // Blocks with no timeout until the mutex is free. An
                        // AbandonedMutexException still means this thread now owns the mutex, so
                        // it is swallowed and work continues.
                        loginMutex.WaitOne();

                    }
                    catch (AbandonedMutexException) { }
                    // A new connection service and login are made on every attempt. The finally
                    // block logs it out, so no session survives between retries.
                    optimaConnectService = new FuturitiOptimaConnectService();
                    OptimaLogin(optimaConnectService);

                    // Returning from inside the try still runs the finally block, so the session
                    // is logged out and the mutex released.
                    if (!atom.invoiceExists(documentId))
                    {
                        sayException(user, "GetSalesInvoiceXml", "brak dokumentu o podanym Id");
                        return null;
                    }

                    string invoiceXmlPath = SettingsMain.Default.invoiceXmlPath;

                    DataTable elements = atom.getDocumentElementsbyId(documentId);
                    Dictionary<int, string> _Towary = new Dictionary<int, string>();
                    // Numbers the document lines in row order, keyed by line id. For example, rows
                    // with TrE_TrEID 57 and 58 become {57:"1", 58:"2"}. A repeated id makes Add
                    // throw, which goes to the catch below.
                    int i = 1;
                    foreach (DataRow dr in elements.Rows)
                    {
                        _Towary.Add(dr.Field<int>("TrE_TrEID"), i.ToString());
                        i++;
                    }

                    Dictionary<string, string> _mappedUnits = new Dictionary<string, string>();
                    // Parses the unit mapping setting as "from-to" pairs separated by semicolons;
                    // for example "szt-PCS; kg - KG" gives {"szt":"PCS","kg":"KG"}. Entries
                    // without exactly one dash, including empty ones, are skipped. A repeated
                    // source unit makes Add throw.
                    foreach (var unitPair in SettingsMain.Default.UnitsOfMeasureMapping.Split(';'))
                    {
                        var unitsMapping = unitPair.Split('-');
                        if (unitsMapping.Count() == 2)
                        {
                            _mappedUnits.Add(unitsMapping[0].Trim(), unitsMapping[1].Trim());
                        }
                    }
                    // The result of this call is the only value returned when the loop ends
                    // without a retry. It is generated from the document id, line map, unit map
                    // and the configured invoiceXmlPath.
                    ret = optimaConnectService.GenerateXMLFromXMLAndSalesInvoiceMain(
                        IdSerii: documentId,
                        xmlFileName: "",
                        xmlBasePath: "",
                        _Towary,
                        _mappedUnits,
                        nr: "",
                        sciezkaPlikuIdo: invoiceXmlPath,
                        adres: null,
                        pslugaSprzedazy: null,
                        terminPlatnosci: null,
                        canDeleteTransactions: true,
                        printerName: null
                        , paramsBy_Id_Kod_ : null
                        );
                    
                }
                catch (Exception ex)
                {
                    // Errors whose message contains one of these three member names are treated as
                    // retryable. The loop runs again after the finally block. Any other error is
                    // logged and rethrown as a FaultException with the same message.
                    if (ex.Message.Contains("ICollection_get_Item") || ex.Message.Contains("get_Podmiot") || ex.Message.Contains("get_Elementy"))
                    {
                        proba++;
                        replay = true;
                        Console.WriteLine("Próba {0} ", proba);
                    }
                    else
                    {
                        sayException(user, "GetSalesInvoiceXml", ex);
                        throw new FaultException(ex.Message);
                    }
                }
                finally
                {
                    // Logout failures are only logged, so they never hide the outcome of the
                    // attempt or stop the mutex from being released.
                    try
                    {
                        if (optimaConnectService != null) optimaConnectService.Logout();
                    }
                    catch (Exception ex)
                    {
                        sayException(user, "GetSalesInvoiceXml", string.Format("błąd wylogowania sesji Optimy: {0}", ex.Message));

                    }
                    // Releasing and disposing the mutex on each pass lets other callers in between
                    // retries. The next pass creates and waits on the mutex again.
                    if (loginMutex != null) { loginMutex.ReleaseMutex(); loginMutex.Dispose(); }
                }

                // Stops retrying after the 100th retryable failure. ret is then still null and the
                // method returns null.
                if (proba == 100)
                    replay = false;

            } while (replay);

            Console.WriteLine("GetSalesInvoiceXml" + Directory.GetCurrentDirectory());
            return ret;
        }
        
        /// <summary>
        /// Accepts an XML upload as bytes, stores it, and starts the loader. Storage or other
        /// errors in the outer block are returned as a failure reply, not thrown. A failed login
        /// still returns null.
        /// </summary>
        public string SendXML(string user, string password, byte[] message)
        {
            try
            {
                say(sayTpyes.odbieram, user, "SendXML");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "SendXML", "błąd logowania");
                    sayException(user, "SendXML", "błąd logowania");
                    return null;
                }

                // outputXML is what SaveRecivedXmlFile returns for the stored bytes, and it is
                // echoed in the success reply.
                string outputXML = SaveRecivedXmlFile(message, null);
                // A loader start failure is only logged, and the upload is still reported as
                // successful because the file has already been saved.
                try
                {
                    startWelbelioXlAtomStoreXmlLoader();
                }
                catch (Exception ex)
                {
                    sayException(user, "startEvraTo!AtomStoreXmlLoader", ex);
                }
                say(sayTpyes.zwracam, user, "SendXML", outputXML);
                return EvraTo_AtomStoreService.getReturnXML(true, outputXML);
            }
            catch (Exception ex)
            {
                // Errors are logged and their message is returned inside a false reply, so callers
                // never receive a SOAP fault from this method.
                sayException(user, "SendXML", ex);
                return EvraTo_AtomStoreService.getReturnXML(false, ex.Message);
            }
        }

        /// <summary>
        /// Returns the header of one document, found by id or by identifier plus an optional
        /// document type. Every failure becomes a FaultException, except a failed login, which
        /// returns null.
        /// </summary>
        public ADocumentHeader GetDocumentHeader(string user, string password, int? documentId, string identifier, ADocumentTypes? documentType)
        {
            Console.WriteLine("GetDocumentHeader" + Directory.GetCurrentDirectory());
            Console.WriteLine("documentId " + documentId);

            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetDocumentHeader", "błąd logowania");
                return null;
            }

            ADocumentHeader d = null;
            try
            {
                // At least one lookup key is required. The exception is caught below and rethrown
                // as a FaultException with this message.
                if (!documentId.HasValue && string.IsNullOrWhiteSpace(identifier))
                {
                    throw new Exception("Brak wymaganych parametrów documentId/identifier");
                }

                // An explicit documentId wins over the identifier. The identifier is used only
                // when no id is given, and documentType may be null here and is passed to the
                // lookup as a nullable int.
                if (!documentId.HasValue)
                {
                    int status;
                    string errMsg;
                    int resultDocumentId = 0;
                    // The resolved id is adopted only when the lookup returns 1. Any other code
                    // leaves documentId null, which ends in the "Brak dokumentu" fault.
                    if (atom.getTraNagStatusByFileName(identifier, (int?)documentType, out status, out resultDocumentId, out errMsg) == 1)
                    {
                        documentId = resultDocumentId;
                    }
                }
                if (documentId.HasValue)
                {
                    var r = atom.GetDocument(documentId.Value);
                    if (r != null && r.Rows.Count > 0)
                    {
                        // Only the first row is used. Columns are read as nullable types, so
                        // database NULLs become null properties.
                        d = r.AsEnumerable().Select(dr => new ADocumentHeader()
                        {
                            CustomerCode = dr.Field<string>("CustomerCode"),
                            CustomerId = dr.Field<int?>("CustomerId"),
                            DateCreated = dr.Field<DateTime?>("DateCreated"),
                            DateOperation = dr.Field<DateTime?>("DateOperation"),
                            DateIssue = dr.Field<DateTime?>("DateIssue"),
                            DocumentId = dr.Field<int?>("DocumentId"),
                            DocumentNumber = dr.Field<string>("DocumentNumber"),
                            DocumentTypeId = dr.Field<int?>("DocumentTypeId"),
                            GrossValue = dr.Field<decimal?>("GrossValue"),
                            NetValue = dr.Field<decimal?>("NetValue")
                        }).FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception in the block, including the missing-parameter one, is logged and
                // rethrown with only its message.
                sayException(user, "GetDocumentHeader", ex);
                throw new FaultException(ex.Message);
            }
            Console.WriteLine("GetDocumentHeader" + Directory.GetCurrentDirectory());
            // No document for the id, or an identifier that did not resolve, yields this fault
            // instead of a null header.
            if (d == null)
            {
                throw new FaultException("Brak dokumentu");
            }
            return d;
        }

        /// <summary>
        /// Same as GetDocumentHeader, but the identifier lookup is restricted to the WZ_zewnętrzne
        /// type. There is no up-front check that a key is present.
        /// </summary>
        public ADocumentHeader GetExternalReleaseHeader(string user, string password, int? documentId, string identifier)
        {
            Console.WriteLine("GetExternalReleaseHeader" + Directory.GetCurrentDirectory());
            Console.WriteLine("documentId " + documentId);

            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetExternalReleaseHeader", "błąd logowania");
                return null;
            }

            ADocumentHeader d = null;
            try
            {
                // With no id, the identifier is looked up directly. A missing identifier is passed
                // to the lookup as is, and if it does not return 1 the method ends in the "Brak
                // dokumentu" fault.
                if (!documentId.HasValue)
                {
                    int status;
                    string errMsg;
                    int resultDocumentId = 0;

                    // The document type is fixed here, unlike GetDocumentHeader, which takes it
                    // from the caller.
                    if (atom.getTraNagStatusByFileName(identifier, (int)ADocumentTypes.WZ_zewnętrzne, out status, out resultDocumentId, out errMsg) == 1)
                    {
                        documentId = resultDocumentId;
                    }
                }

                if (documentId.HasValue)
                {
                    var r = atom.GetDocument(documentId.Value);
                    if (r != null && r.Rows.Count > 0)
                    {
                        d = r.AsEnumerable().Select(dr => new ADocumentHeader()
                        {
                            CustomerCode = dr.Field<string>("CustomerCode"),
                            CustomerId = dr.Field<int?>("CustomerId"),
                            DateCreated = dr.Field<DateTime?>("DateCreated"),
                            DateOperation = dr.Field<DateTime?>("DateOperation"),
                            DateIssue = dr.Field<DateTime?>("DateIssue"),
                            DocumentId = dr.Field<int?>("DocumentId"),
                            DocumentNumber = dr.Field<string>("DocumentNumber"),
                            DocumentTypeId = dr.Field<int?>("DocumentTypeId"),
                            GrossValue = dr.Field<decimal?>("GrossValue"),
                            NetValue = dr.Field<decimal?>("NetValue")
                        }).FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                sayException(user, "GetExternalReleaseHeader", ex);
                throw new FaultException(ex.Message);
            }
            Console.WriteLine("GetExternalReleaseHeader" + Directory.GetCurrentDirectory());
            if (d == null)
            {
                throw new FaultException("Brak dokumentu");
            }
            return d;
        }

        /// <summary>
        /// Returns the code/value attributes of a document resolved by id or identifier. A document
        /// with no attributes gives an empty list. A login failure gives null, and other failures
        /// give a FaultException.
        /// </summary>
        public List<AAttribute> GetDocumentAttributeList(string user, string password, int? documentId, string identifier, ADocumentTypes? documentType)
        {

            Console.WriteLine("GetDocumentAttributeList");
            Console.WriteLine("documentId " + documentId);
            Console.WriteLine("identifier " + identifier);

            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetDocumentAttributeList", "błąd logowania");
                return null;
            }

            List<AAttribute> l = null;
            try
            {
                int resultDocumentId = 0;
                if (!documentId.HasValue && string.IsNullOrWhiteSpace(identifier))
                {
                    throw new Exception("Brak wymaganych parametrów documentId/identifier");
                }

                if (!documentId.HasValue)
                {
                    int status;
                    string errMsg;
                    // The return code of the lookup is ignored. Any positive document id it writes
                    // is accepted, which differs from the header methods, which require a return
                    // code of 1.
                    atom.getTraNagStatusByFileName(identifier, (int?)documentType, out status, out resultDocumentId, out errMsg);

                    if (resultDocumentId > 0)
                    {
                        documentId = resultDocumentId;
                    }
                }

                if (documentId.HasValue)
                {
                    var r = atom.GetDocumentAttributeList(documentId.Value);

                    if (r != null && r.Rows.Count > 0)
                    {
                        // Each row maps its Code and Value columns to one attribute, and row order
                        // is kept.
                        l = r.AsEnumerable().Select(x => new AAttribute()
                        {
                            AttributeCode = x.Field<string>("Code"),
                            AttributeValue = x.Field<string>("Value")
                        }).ToList();
                    }
                }
                else
                {
                    // This FaultException is itself caught by the catch below, logged, and
                    // rethrown as a new FaultException with the same message.
                    throw new FaultException(string.Format("Nie znaleziono dokumentu na podstawie parametrów: documentId {0}, identifier {1}", documentId, identifier));
                }
            }
            catch (Exception ex)
            {
                sayException(user, "GetDocumentAttributeList", ex);
                throw new FaultException(ex.Message);
            }
            // An empty or missing result becomes an empty list, so a resolved document never
            // yields null.
            if (l == null)
            {
                l = new List<AAttribute>();
            }
            return l;
        }

        /// <summary>
        /// Tells whether fileName exists directly or below folder without escaping it. A name that
        /// resolves outside the folder, such as one starting with "..\", gives false.
        /// </summary>
        private static bool FileExistsInFolder(string folder, string fileName)
        {
            try
            {
                // The trailing separator makes the prefix check match whole folder names.
                // Otherwise "C:\in" would also accept a path under "C:\inbox".
                string basePath = Path.GetFullPath(folder + "\\");
                string fullPath = Path.GetFullPath(folder + "\\" + fileName);
                // The comparison ignores case, matching Windows path rules, and the existence
                // check runs only once the path is known to stay inside the folder.
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && File.Exists(fullPath);
            }
            catch (Exception)
            {
                // Invalid path characters, null arguments or any other resolution error are
                // reported as "not found", not thrown.
                return false;
            }
        }


    }
}
