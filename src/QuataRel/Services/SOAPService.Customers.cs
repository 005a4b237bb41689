/*
 * Handles the SOAP operations for pro forma invoices, photo uploads, customer lookups and lists,
 * customer package generation, article relationships and document header lists. Most operations
 * check credentials with UserAndPasswordIsOk first, query through the shared atom object, and
 * return either an XML string or an AResponse. Failures are logged with sayException or say and
 * reported as error XML, with MessageId -2 for login, -3 for no data and -1 for an exception where
 * those codes are used. Photo uploads write files to a configured folder and drop an XML manifest
 * into RecivedFolder. The package-count operation starts a background thread and keeps
 * customerPackageGenerator and lastCustomerPackageCount across calls.
 */
using QuataRel;
using WelbelioWorkflow;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using EvraTo_AtomStore;
using EvraTo_AtomStore.Custom_Objects;

namespace QuataRel.Services
{
    partial class SOAPService : ISOAPService
    {
        /// <summary>
        /// Validates status, condition and both dates, then builds a Documents XML with one
        /// Document per invoice row. A login failure returns null rather than error XML, while
        /// validation and query failures return atom.xmlErrorMsg output.
        /// </summary>
        public string GetProFormaInvoiceList(string user, string password, string dateFrom, string dateTo, int status, int condition)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetProFormaInvoiceList", "błąd logowania", null);
                return null;
            }
            // Only the listed codes are accepted here; status takes 0 to 2 and condition takes 0
            // to 3, and both are passed unchanged to atom.GetProFormaInvoices.
            if (!new int[] { 0, 1, 2 }.Contains(status))
            {
                sayException(user, "GetProFormaInvoiceList", "Nieprawidłowa wartość w polu status", null);
                return atom.xmlErrorMsg("Nieprawidłowa wartość w polu status");
            }
            if (!new int[] { 0, 1, 2, 3 }.Contains(condition))
            {
                sayException(user, "GetProFormaInvoiceList", "Nieprawidłowa wartość w polu condition", null);
                return atom.xmlErrorMsg("Nieprawidłowa wartość w polu condition");
            }

            // These initial values are never used for the query, because a parse failure returns
            // from the catch block before the query runs.
            DateTime dateFromValue = DateTime.Now;
            DateTime dateToValue = DateTime.Now;
            try
            {
                // DateTime.Parse follows the current culture, and .Date drops the time, so an
                // input carrying a time of day still filters from midnight of that day.
                dateFromValue = DateTime.Parse(dateFrom).Date;
                dateToValue = DateTime.Parse(dateTo).Date;
            }
            catch (Exception ex)
            {
                sayException(user, "GetProFormaInvoiceList", string.Format("Nieprawidłowy format daty: {0}", ex.Message), null);
                return atom.xmlErrorMsg(string.Format("Nieprawidłowy format daty: {0}", ex.Message));
            }

            try
            {
                // One header query runs first, then one attribute query per invoice row inside the
                // loop, so the number of database calls grows with the number of invoices.
                DataTable invoices = atom.GetProFormaInvoices(dateFromValue, dateToValue, status, condition);
                XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", null));
                XElement documents = new XElement("Documents");
                doc.Add(documents);
                foreach (DataRow invoice in invoices.Rows)
                {
                    // The id column is unboxed with an int cast, so a different column type throws
                    // here; the outer catch turns that into an error XML.
                    DataTable attributes = atom.GetProFormaInvoicesAtr((int)invoice["TrN_TrNID"]);
                    XElement document = new XElement("Document");
                    // Values are written with ToString, so a DBNull becomes an empty element and
                    // dates and decimals follow the current culture's format.
                    document.Add(new XElement("DocumentId", invoice["TrN_TrNID"].ToString()));
                    document.Add(new XElement("DocumentNumber", invoice["TrN_NumerPelny"].ToString()));
                    document.Add(new XElement("DocumentStatus", invoice["TrN_Bufor"].ToString()));
                    document.Add(new XElement("DocumentDate", invoice["Trn_DataDok"].ToString()));
                    document.Add(new XElement("CustomerCode", invoice["Knt_Kod"].ToString()));
                    document.Add(new XElement("CustomerName", invoice["knt_nazwa1"].ToString()));
                    document.Add(new XElement("DocumentNetValue", invoice["Trn_RazemNetto"].ToString()));
                    // The Attributes element is left out entirely when an invoice has no attribute
                    // rows, rather than written empty.
                    if (attributes.Rows.Count > 0)
                    {
                        XElement attributesElement = new XElement("Attributes");
                        document.Add(attributesElement);
                        foreach (DataRow attribute in attributes.Rows)
                        {
                            XElement attributeElement = new XElement("Attribute");
                            // Attribute name and value are read by column position (0 and 1), so
                            // the column order of the attribute query must stay fixed.
                            attributeElement.Add(new XElement("AttributeName", attribute[0].ToString()));
                            attributeElement.Add(new XElement("AttributeValue", attribute[1].ToString()));
                            attributesElement.Add(attributeElement);
                        }
                    }
                    documents.Add(document);
                }
                // XDocument.ToString omits the declaration, so it is prepended by hand with a
                // newline.
                return doc.Declaration.ToString() + Environment.NewLine + doc.ToString();
            }
            catch (Exception ex)
            {
                sayException(user, "GetProFormaInvoiceList", string.Format("Błąd podczas generowania pliku: {0}", ex.Message), null);
                return atom.xmlErrorMsg(string.Format("Błąd podczas generowania pliku: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Wraps a single photo into a one-item list for the private overload; that overload's XML
        /// result is discarded, so the caller gets no status.
        /// </summary>
        public void AddPhotoToProForma(string user, string password, int documentId, string filename, byte[] photoData)
        {
            AddPhotoToProForma(user, password, new List<ODBPhoto>
            {
                new ODBPhoto { DocumentId = documentId, FileName = filename, PhotoData = photoData }
            });
        }

        /// <summary>
        /// A null array returns quietly. An empty array reaches photos[0] in the overload, which
        /// throws there and is caught and reported in XML that this void method discards.
        /// </summary>
        public void AddPhotoListToProForma(string user, string password, ODBPhoto[] photoList)
        {
            if (photoList == null)
                return;
            AddPhotoToProForma(user, password, photoList.ToList());
        }

        /// <summary>
        /// File.WriteAllBytes creates the file or overwrites an existing one with the same path.
        /// </summary>
        private void saveFile(string pathWithFileName, byte[] fileBytes)
        {
            File.WriteAllBytes(pathWithFileName, fileBytes);
        }

        /// <summary>
        /// Steps run in a fixed order: credentials, invoice lookup, folder check, saving each
        /// photo, then writing the manifest. The manifest is written only after every photo has
        /// been saved.
        /// </summary>
        private string AddPhotoToProForma(string user, string password, List<ODBPhoto> photos)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "AddPhotoToProForma", "błąd logowania", null);
                return null;
            }
            try
            {
                int? obdId;
                string customer, fullName;
                // Only the first photo's DocumentId is looked up and written to the manifest, so
                // every photo in the list is attached to that one invoice.
                atom.checkRelationProFormaObd(photos[0].DocumentId, out obdId, out customer, out fullName);
                // The invoice counts as missing only when all three outputs are empty; an invoice
                // found without a linked OBD still continues and is recorded with IdOBD -1.
                if (!obdId.HasValue && string.IsNullOrWhiteSpace(customer) && string.IsNullOrWhiteSpace(fullName))
                {
                    sayException(user, "AddPhotoToProForma", "Brak faktury FPF o podanym Id", null);
                    return null;
                }

                Dictionary<string, string> savedFiles = new Dictionary<string, string>();
                string photoFolder = SettingsMain.Default.photoFilePath;
                // A trailing backslash is ensured because the file path below is built by plain
                // string concatenation.
                if (!photoFolder.EndsWith("\\"))
                    photoFolder += "\\";
                if (!Directory.Exists(photoFolder))
                {
                    sayException(user, "AddPhotoToProForma", "Podana ścieżka do plików jest nieprawidłowa", null);
                    return null;
                }

                // Photos are saved one by one; if one fails, the method returns at once, files
                // already written stay on disk and no manifest is produced.
                foreach (ODBPhoto photo in photos)
                {
                    try
                    {
                        // Backslashes become '/' before Path.GetFileName, so any directory part is
                        // stripped from the client-supplied name. For example, "C:\pics\a.jpg" is
                        // saved as the folder plus "<guid>_a.jpg". The GUID also keeps savedFiles
                        // keys unique when two photos share a name.
                        string filePath = string.Format("{0}{1}_{2}", photoFolder, Guid.NewGuid(), Path.GetFileName(photo.FileName.Replace('\\', '/')));
                        saveFile(filePath, photo.PhotoData);
                        // The dictionary maps the saved full path to the client's original file
                        // name, which becomes the FileName attribute of each Path element.
                        savedFiles.Add(filePath, photo.FileName);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Błąd podczas zapisywania pliku {0}, {1}", photo.FileName, ex.Message);
                        return EvraTo_AtomStoreService.getReturnXML(false, string.Format("Błąd podczas zapisywania pliku {0}, {1}", photo.FileName, ex.Message), null);
                    }
                }

                // A -1 in IdOBD marks an invoice with no linked OBD document.
                int? idObd = obdId.HasValue ? obdId : -1;
                XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("Document",
                        new XElement("IdDoc", photos[0].DocumentId),
                        new XElement("IdOBD", idObd),
                        new XElement("FullName", fullName),
                        new XElement("Customer", customer),
                        new XElement("Photos", savedFiles.Select(element =>
                            new XElement("Path", element.Key, new XAttribute("FileName", element.Value))))));

                // The manifest is named "addPhotoToProForma_<guid>.xml" and placed in
                // RecivedFolder; only this file name is returned inside the success XML.
                string fileName = Guid.NewGuid().ToString() + ".xml";
                fileName = string.Format("{0}_{1}", "addPhotoToProForma", fileName);
                string filePathXml = SettingsMain.Default.RecivedFolder + "\\" + fileName;
                doc.Save(filePathXml);
                say(SOAPService.sayTpyes.zwracam, user, "AddPhotoToProForma", fileName);
                return EvraTo_AtomStoreService.getReturnXML(true, fileName, null);
            }
            catch (Exception ex)
            {
                sayException(user, "AddPhotoToProForma", ex);
                return EvraTo_AtomStoreService.getReturnXML(false, ex.Message, null);
            }
        }

        /// <summary>
        /// Returns the attachments of the OBD document linked to a pro forma invoice. It tells
        /// apart "no invoice" from "invoice without an OBD", and both cases return error XML.
        /// </summary>
        public string GetAttachIdFromProForma(string user, string password, int documentFpfId)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetAtchIdFromProForma", "błąd logowania", null);
                return atom.xmlErrorMsg("błąd logowania");
            }
            int? obdId;
            string customer, fullName;
            atom.checkRelationProFormaObd(documentFpfId, out obdId, out customer, out fullName);
            if (!obdId.HasValue && string.IsNullOrWhiteSpace(customer) && string.IsNullOrWhiteSpace(fullName))
            {
                sayException(user, "GetAtchIdFromProForma", "Brak faktury FPF o podanym Id", null);
                return atom.xmlErrorMsg("Brak faktury FPF o podanym Id");
            }
            // Reached when the invoice exists but no OBD is linked, so there is nothing to read
            // attachments from.
            if (!obdId.HasValue)
            {
                sayException(user, "GetAtchIdFromProForma", "Brak dokumentu OBD powiązanego z fakturą", null);
                return atom.xmlErrorMsg("Brak dokumentu OBD powiązanego z fakturą");
            }

            // Attachment rows are read by position: column 0 is the file id and column 1 is the
            // file name.
            DataTable attachments = atom.getAttachIDFromFPF(obdId);
            XDeclaration declaration = new XDeclaration("1.0", "utf-8", "yes");
            // The declaration is held separately and prepended, since XDocument.ToString would not
            // print it.
            XDocument doc = new XDocument(
                new XElement("Attachments", attachments.AsEnumerable().Select(dr =>
                    new XElement("Attachment",
                        new XElement("FileId", dr[0].ToString()),
                        new XElement("FileName", dr[1].ToString())))));
            return declaration.ToString() + Environment.NewLine + doc.ToString();
        }

        /// <summary>
        /// Looks up a customer id by up to three keys, each queried only when supplied. A later
        /// lookup wins when it returns a value: vatNumber over code over customerId. For example,
        /// if the id lookup gives 5, the code gives 7 and the VAT number gives null, the result is
        /// 7.
        /// </summary>
        public AResponse GetCustomerId(string user, string password, int? customerId, string code, string vatNumber)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetCustomerId", "błąd logowania", null);
                return new AResponse { OK = false, Message = "błąd logowania", MessageId = -2 };
            }
            try
            {
                int? foundId = null;
                if (customerId.HasValue)
                    foundId = atom.getCustomerId(null, null, customerId);
                if (!string.IsNullOrWhiteSpace(code))
                    foundId = atom.getCustomerId(null, code, null) ?? foundId;
                if (!string.IsNullOrWhiteSpace(vatNumber))
                    foundId = atom.getCustomerId(vatNumber, null, null) ?? foundId;

                // A result of 0 is treated the same as no match and answered with MessageId -3.
                if (!foundId.HasValue || foundId == 0)
                {
                    say(SOAPService.sayTpyes.zwracam, user, "GetCustomerId", "-3 Brak danych");
                    return new AResponse { OK = false, Message = "Brak danych", MessageId = -3 };
                }
                say(SOAPService.sayTpyes.zwracam, user, "GetCustomerId", foundId.ToString());
                return new AResponse { OK = true, MessageId = foundId };
            }
            catch (Exception ex)
            {
                // After logging, the exception falls through to the shared -1 response below.
                sayException(user, "GetCustomerId", ex);
            }
            say(SOAPService.sayTpyes.zwracam, user, "GetCustomerId", "-1 Błąd funkcji");
            return new AResponse { OK = false, Message = "Błąd funkcji", MessageId = -1 };
        }

        /// <summary>
        /// Exposes only the code lookup of GetCustomerBy; nip and id stay null.
        /// </summary>
        public string GetCustomerByCode(string user, string password, string code)
        {
            return GetCustomerBy(user, password, null, code, null);
        }

        /// <summary>
        /// Returns customer XML built by atom.DataTableToCustomerXml. Attributes and accounts are
        /// fetched only for the first row's id (column 0 cast to int), while the log reports the
        /// full row count.
        /// </summary>
        private string GetCustomerBy(string user, string password, string nip, string code, int? id)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetCustomerBy", "błąd logowania", null);
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "błąd logowania", -2).ToString();
            }
            try
            {
                DataTable customers = atom.getCustomerList(nip, code, id, null);
                if (customers == null || customers.Rows.Count == 0)
                {
                    say(SOAPService.sayTpyes.zwracam, user, "GetCustomerBy", "-3 Brak danych");
                    return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Brak danych", -3).ToString();
                }
                DataTable attributes = atom.getCustomerAttributes((int)customers.Rows[0][0]);
                DataTable accounts = atom.getCustomerAccounts((int)customers.Rows[0][0]);
                XDocument doc = atom.DataTableToCustomerXml(customers, attributes, accounts);
                say(SOAPService.sayTpyes.zwracam, user, "GetCustomerBy", customers.Rows.Count.ToString());
                return doc.Declaration.ToString() + Environment.NewLine + doc.ToString();
            }
            catch (Exception ex)
            {
                sayException(user, "GetCustomerBy", ex);
            }
            say(SOAPService.sayTpyes.zwracam, user, "GetCustomerBy", "-1 Błąd funkcji");
            return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Błąd funkcji", -1).ToString();
        }

        /// <summary>
        /// Sets an attribute on a document through atom.AddAtrToDoc, which returns -2 for an
        /// unknown attribute and -1 for an unknown document. Every non-exception response carries
        /// MessageId -2, including success, so callers must read the success flag.
        /// </summary>
        public string AddAttributeToDocument(string user, string password, int documentId, string atrCode, string atrValue)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "AddAttributeToDocument", "błąd logowania", null);
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "błąd logowania", -2).ToString();
            }
            // Empty codes or values are rejected before any database call.
            if (string.IsNullOrEmpty(atrCode) || string.IsNullOrEmpty(atrValue))
            {
                sayException(user, "AddAttributeToDocument", "błędne dane", null);
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "błędne dane", -2).ToString();
            }
            int result;
            try
            {
                result = atom.AddAtrToDoc(documentId, atrCode, atrValue);
            }
            catch (Exception)
            {
                say(SOAPService.sayTpyes.zwracam, user, "AddAttributeToDocument", "-1 Błąd funkcji");
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Błąd funkcji", -1).ToString();
            }
            if (result == -2)
            {
                sayException(user, "AddAttributeToInvoice", "brak atrybutu", null);
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "brak atrybutu", -2).ToString();
            }
            if (result == -1)
            {
                sayException(user, "AddAttributeToInvoice", "brak dokumentu", null);
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "brak dokumentu", -2).ToString();
            }
            return EvraTo_AtomStoreService.getReturnXML_XDocument(true, "dodano lub zmieniono atrybut", -2).ToString();
        }

        /// <summary>
        /// Tries the customer lookups in the caller's order and returns the first hit. On success,
        /// MessageId holds the CustomerId column and Message holds the CustomerCode column.
        /// </summary>
        public AResponse GetCustomerIdentifiersByParametersInOrder(string user, string password, string code, string nip, string email, List<string> parameterNamesOrderedList)
        {
            AResponse response = new AResponse();
            response.OK = false;
            try
            {
                say(SOAPService.sayTpyes.odbieram, user, "GetCustomerIdentifiersByParametersInOrder", "");
                if (!UserAndPasswordIsOk(user, password))
                {
                    sayException(user, "GetCustomerIdentifiersByParametersInOrder", "błąd logowania", null);
                    response.Message = "błąd logowania";
                    response.MessageId = -2;
                    return response;
                }

                // The normalised list always has at least one name (see
                // PrepareParameterNamesOrderedList), so the loop always runs.
                List<string> parameterNames = PrepareParameterNamesOrderedList(parameterNamesOrderedList);
                DataTable customers = new DataTable();
                foreach (string parameterName in parameterNames)
                {
                    switch (parameterName)
                    {
                        case "code":
                            if (!string.IsNullOrEmpty(code))
                                customers = atom.getCustomerList(null, code, null, null);
                            break;
                        case "nip":
                            // The check looks at the digits-only form of nip, so a value with no
                            // digits is skipped, but the lookup itself receives nip unchanged.
                            if (!string.IsNullOrEmpty(atom.getOnlyNumbers(nip)))
                                customers = atom.getCustomerList(nip, null, null, null);
                            break;
                        case "email":
                            if (!string.IsNullOrEmpty(email))
                                customers = atom.getCustomerList(null, null, null, email);
                            break;
                    }
                    // Any lookup that returns rows ends the search at once, so later parameter
                    // names are never queried.
                    if (customers.Rows.Count > 0)
                    {
                        DataRow customer = customers.Rows[0];
                        response.MessageId = Convert.ToInt32(customer["CustomerId"]);
                        response.Message = customer["CustomerCode"].ToString();
                        response.OK = true;
                        return response;
                    }
                }

                // Reached only when no lookup returned rows, including when every key was empty.
                if (customers == null || customers.Rows.Count == 0)
                {
                    say(SOAPService.sayTpyes.zwracam, user, "GetCustomerIdentifiersByParametersInOrder", "-3 Brak danych");
                    response.Message = "brak danych";
                    response.MessageId = -3;
                }
                return response;
            }
            catch (Exception ex)
            {
                sayException(user, "GetCustomerIdentifiersByParametersInOrder", ex);
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Normalises the requested lookup order: names are trimmed and lower-cased, duplicates are
        /// dropped and unknown names are ignored. For example, [" NIP", "Code", "nip", "phone"]
        /// becomes ["nip", "code"]. A null, empty or all-unknown list falls back to code, nip,
        /// email.
        /// </summary>
        private List<string> PrepareParameterNamesOrderedList(List<string> parameterNamesOrderedList)
        {
            List<string> result = new List<string>();
            if (parameterNamesOrderedList != null && parameterNamesOrderedList.Count > 0)
            {
                foreach (string parameterName in parameterNamesOrderedList)
                {
                    switch (parameterName.ToLower().Trim())
                    {
                        case "code":
                            if (!result.Contains("code"))
                                result.Add("code");
                            break;
                        case "nip":
                            if (!result.Contains("nip"))
                                result.Add("nip");
                            break;
                        case "email":
                            if (!result.Contains("email"))
                                result.Add("email");
                            break;
                    }
                }
            }
            if (result.Count <= 0)
            {
                result.Add("code");
                result.Add("nip");
                result.Add("email");
            }
            return result;
        }

        /// <summary>
        /// Passes the archive filter through; GetCustomerList below passes null for it.
        /// </summary>
        public string GetCustomerList2(string user, string password, string group, DateTime? updateDate, bool? isArchive)
        {
            return GetCustomersList(user, password, group, updateDate, isArchive);
        }

        public string GetCustomerList(string user, string password, string group, DateTime? updateDate)
        {
            return GetCustomersList(user, password, group, updateDate, null);
        }

        /// <summary>
        /// Returns customer list XML from atom.GetCustomers. An exception is logged with say rather
        /// than sayException and ends in the -1 error XML.
        /// </summary>
        private string GetCustomersList(string user, string password, string group, DateTime? updateDate, bool? isArchive)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetCustomersList", "błąd logowania", null);
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "błąd logowania", -2).ToString();
            }
            try
            {
                DataTable customers = atom.GetCustomers(group, updateDate, isArchive);
                if (customers == null || customers.Rows.Count == 0)
                {
                    say(SOAPService.sayTpyes.zwracam, user, "GetCustomersList", "-3 Brak danych");
                    return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Brak danych", -3).ToString();
                }
                XDocument doc = atom.DataTableToCustomerListXml(customers);
                say(SOAPService.sayTpyes.zwracam, user, "GetCustomersList", customers.Rows.Count.ToString());
                return doc.Declaration.ToString() + Environment.NewLine + doc.ToString();
            }
            catch (Exception ex)
            {
                say(SOAPService.sayTpyes.zwracam, user, "GetCustomersList", "-1:" + ex.Message);
            }
            return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Błąd funkcji", -1).ToString();
        }

        /// <summary>
        /// Counts the customer packages changed since lastSyncDate and starts a background thread
        /// that writes them. The result is -2 for a login failure, -3 for an exception, 0 when
        /// nothing changed, and otherwise the package count. While a previous generator thread is
        /// still alive, lastCustomerPackageCount is returned and lastSyncDate is left unchanged.
        /// </summary>
        public int GetCustomerListDiffPackageCount(string user, string password, ref DateTime? lastSyncDate)
        {
            say(SOAPService.sayTpyes.odbieram, user, "GetCustomerListDiffCount", "");
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetCustomerListDiffCount", "błąd logowania", null);
                return -2;
            }
            int packageCount = -1;
            // The new sync mark is read from the database clock before counting and set three
            // minutes back, so the next call's window overlaps this one by that margin.
            DateTime newSyncDate = atom.GetDateTimeSql().AddMinutes(-3d);
            try
            {
                // Only one generator thread runs at a time; the field persists across calls on
                // this service instance.
                if (customerPackageGenerator == null || !customerPackageGenerator.IsAlive)
                {
                    // The count uses the configured group and excludes archived customers
                    // (isArchive false), which must match what generateCustomerListXML writes.
                    int customerCount = atom.GetCustomers(SettingsMain.Default.articleGroupName_GetCustomerListByNIP, lastSyncDate, false).Rows.Count;
                    if (customerCount > 0)
                    {
                        // Old package files (".xml" files whose name starts with
                        // "customerPackage") are removed so that leftovers from a previous run are
                        // not read as current packages.
                        foreach (string file in Directory.GetFiles(SettingsMain.Default.CustomerPackageTempFolder))
                        {
                            if (Path.GetExtension(file).ToUpper() == ".XML" && Path.GetFileName(file).StartsWith("customerPackage"))
                                File.Delete(file);
                        }
                        // The count is rounded up. For example, 2501 customers with a maximum of
                        // 1000 per file gives 3. A non-positive maximum means one package.
                        if (SettingsMain.Default.CustomerXmlMaxItemsCount > 0)
                            packageCount = Convert.ToInt32(Math.Ceiling((decimal)customerCount / SettingsMain.Default.CustomerXmlMaxItemsCount));
                        else
                            packageCount = 1;
                        lastCustomerPackageCount = packageCount;
                        // A ref parameter cannot be captured by a lambda, so the value is copied
                        // into a local that the thread reads.
                        DateTime? lastSyncDateTemp = lastSyncDate;
                        customerPackageGenerator = new Thread(() =>
                        {
                            atom.generateCustomerListXML(SettingsMain.Default.CustomerPackageTempFolder + "\\customerPackage.xml", lastSyncDateTemp, SettingsMain.Default.articleGroupName_GetCustomerListByNIP, SettingsMain.Default.CustomerSubGroup, SettingsMain.Default.CustomerXmlMaxItemsCount);
                        });
                        // The thread is started and not awaited; the count returns at once while
                        // the files are still being written.
                        customerPackageGenerator.Start();
                    }
                    else
                    {
                        packageCount = 0;
                    }
                }
                else
                {
                    return lastCustomerPackageCount;
                }
            }
            catch (Exception ex)
            {
                sayException(user, "GetCustomerListDiffCount", ex);
                return -3;
            }
            // The caller's lastSyncDate moves forward only here, that is, when there were no
            // changes or a new generation was started.
            lastSyncDate = newSyncDate;
            return packageCount;
        }

        /// <summary>
        /// Reads ArticleCode elements from the uploaded XML bytes and returns, per article, its
        /// related article codes. The codes are joined into a quoted, comma-separated list with
        /// single quotes doubled, so the codes A1 and O'K become 'A1','O''K'.
        /// </summary>
        public string GetArticleRelationship(string user, string password, byte[] articleCodeListXML)
        {
            if (!UserAndPasswordIsOk(user, password))
            {
                sayException(user, "GetArticleRelationship", "błąd logowania", null);
                return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "błąd logowania", -2).ToString();
            }
            try
            {
                XDocument request = XDocument.Load(new MemoryStream(articleCodeListXML));
                StringBuilder codeList = new StringBuilder();
                int index = 0;
                var codes = request.Descendants("ArticleCode").Select(lv1 => new { value = lv1.Value });
                foreach (var articleCode in codes)
                {
                    codeList.AppendFormat("'{0}'", articleCode.value.Replace("'", "''"));
                    // A comma is added after every code except the last; codes is a deferred
                    // query, so Count() re-enumerates it.
                    if (codes.Count() > 1 && index + 1 < codes.Count())
                        codeList.Append(",");
                    index++;
                    // The anonymous object prints in the form "{ value = ... }".
                    Console.WriteLine("GetArticleRelationship code: {0}", articleCode);
                }

                DataTable relationships = atom.GetArticleRelationship(codeList.ToString(), SettingsMain.Default.articleGroupName, SettingsMain.Default.articleSubGroup);
                XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", null));
                doc.Add(new XElement("ArticleRelationships"));
                // Rows are grouped by kod. The first row of a code creates its ArticleRelationship
                // element, and later rows append their related codes to it. A row with an empty
                // kod_r creates an element with no children.
                foreach (DataRow row in relationships.Rows)
                {
                    string articleCodeTmp = row["kod"].ToString();
                    string relatedCode = row["kod_r"].ToString();
                    XElement relationship = doc.Descendants("ArticleRelationship")
                        .Where(item => item.Attribute("ArticleCode").Value == articleCodeTmp)
                        .FirstOrDefault();
                    if (relationship != null)
                    {
                        if (!string.IsNullOrWhiteSpace(relatedCode))
                            relationship.Add(new XElement("RelatedArticleCode", relatedCode));
                    }
                    else if (relatedCode.Length > 0)
                    {
                        doc.Root.Add(new XElement("ArticleRelationship",
                            new XAttribute("ArticleCode", articleCodeTmp),
                            new XElement("RelatedArticleCode", relatedCode)));
                    }
                    else
                    {
                        doc.Root.Add(new XElement("ArticleRelationship",
                            new XAttribute("ArticleCode", articleCodeTmp)));
                    }
                }
                say(SOAPService.sayTpyes.zwracam, user, "GetArticleRelationship", "");
                return doc.Declaration.ToString() + Environment.NewLine + doc.ToString();
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the message text and fall through to the -1 error XML
                // below.
                say(SOAPService.sayTpyes.zwracam, user, "GetArticleRelationship", "-1:" + ex.Message);
            }
            return EvraTo_AtomStoreService.getReturnXML_XDocument(false, "Błąd funkcji", -1).ToString();
        }

        /// <summary>
        /// Each list method forwards to GetDocumentList with its own method name; only
        /// GetSalesOrderList passes true as the last argument.
        /// </summary>
        public string GetSalesOrderHeaderList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc)
        {
            return GetDocumentList(user, password, top, customerId, date, sortBy, desc, "GetSalesOrderHeaderList", false);
        }

        public string GetSalesInvoiceHeaderList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc)
        {
            return GetDocumentList(user, password, top, customerId, date, sortBy, desc, "GetSalesInvoiceHeaderList", false);
        }

        public string GetReceiptsHeaderList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc)
        {
            return GetDocumentList(user, password, top, customerId, date, sortBy, desc, "GetReceiptsHeaderList", false);
        }

        public string GetSalesOrderList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc)
        {
            return GetDocumentList(user, password, top, customerId, date, sortBy, desc, "GetSalesOrderList", true);
        }
    }
}
