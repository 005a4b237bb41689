/*
 * Declares the WCF SOAP contract that clients call. Every operation takes a user name and a
 * password as its first two arguments. Many requests and replies carry plain strings or byte
 * arrays, while others use typed objects from EvraTo_AtomStore.Custom_Objects such as ADocument,
 * AResponse and SettingsSOAP. Several data sets are paged: one operation returns a package count
 * and a companion operation fetches a single package by its number. The difference variants of
 * those counts exchange a last synchronization date by reference.
 */
using EvraTo_AtomStore.Custom_Objects;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace QuataRel.Services
{
    /// <summary>
    /// The Namespace value sets the XML namespace of every message and of the generated WSDL. It is
    /// part of the wire contract, so changing it stops existing clients from matching their
    /// requests to these operations.
    /// </summary>
    [ServiceContract(Namespace = "http://EvraToAtomStore.Server.Services")]
    public interface ISOAPService
    {

        //--------------------------------------------------------------ADDs--------------------------------------------------------------
        [OperationContract]
        string AddArticle(string user, string password, byte[] message);

        /// <summary>
        /// Takes the attribute code before its value, the reverse of AddAttributeToOrder, so
        /// callers passing arguments by position must keep each order as declared.
        /// </summary>
        [OperationContract]
        string AddAttributeToDocument(string user, string password, int invoiceId, string atrCode, string atrValue);

        [OperationContract]
        string AddOrEditCustomerBankAccount(string user, string password, byte[] message);

        /// <summary>
        /// Declared void without IsOneWay, so the call is still request-reply: the client waits for
        /// the reply, and a failure on the server comes back as a fault.
        /// </summary>
        [OperationContract]
        void AddPhotoToProForma(string user, string password, int documentId, string filename, byte[] photoData);

        /// <summary>
        /// The whole photo batch travels as one ODBPhoto array in a single message, so its size
        /// counts against the binding's message size limits.
        /// </summary>
        [OperationContract]
        void AddPhotoListToProForma(string user, string password, ODBPhoto[] photoList);

        [OperationContract]
        int AddTask(string user, string password, Task task);

        [OperationContract]
        int AddPrinting(string user, string password, Printing printing);

        //----------------------------------------------------------------------------------------------------------------------------------

        //------------------------------------------------------------Articles------------------------------------------------------------
        [OperationContract]
        string EditArticle(string user, string password, byte[] message);
        //----------------------------------------------------------------------------------------------------------------------------------

        //-----------------------------------------------------------Invoices-------------------------------------------------------------
        [OperationContract]
        string AddInvoice(string user, string password, byte[] message);

        [OperationContract]
        string AddInvoiceToVatRegistry(string user, string password, byte[] message);

        [OperationContract]
        int GetExternalRelaseIdByOrderId(string user, string password, int orderId);

        /// <summary>
        /// The C# defaults on confirm and settlement apply only to code compiled against this
        /// interface, and the WSDL carries no default. Because both parameters are bool?, null is a
        /// legal value on the wire and is distinct from false.
        /// </summary>
        [OperationContract]
        int GenerateFA_PAFromRO(string user, string password, int roId, bool isFA, bool? confirm = false, bool? settlement = false);

        [OperationContract]
        int ConfirmDocument(string user, string password, int docId);

        /// <summary>
        /// Identifies the document through the same nullable id, identifier and nullable type
        /// triple that GetDocumentHeader, GetDocumentAttributeList and GetDocumentPDF take.
        /// </summary>
        [OperationContract]
        int PrintDocument(string user, string password, int? documentId, string identifier, ADocumentTypes? documentType, string printer);

        /// <summary>
        /// The PDF is sent as raw bytes, encoded as base64 in the SOAP body, so the entire file has
        /// to fit in one message.
        /// </summary>
        [OperationContract]
        int PrintPdf(string user, string password, byte[] fileContent, string printerName);

        //----------------------------------------------------------------------------------------------------------------------------------

        //-------------------------------------------------------------Paths--------------------------------------------------------------
        [OperationContract]
        int GenerateFAFromWZ(string user, string password, int wzId);

        /// <summary>
        /// WCF requires operation names within a contract to be unique, so this variant, which adds
        /// flags, has its own name instead of overloading GenerateFAFromWZ. Its flags are plain
        /// bool, so unlike GenerateFA_PAFromRO it cannot receive null.
        /// </summary>
        [OperationContract]
        int GenerateFAFromWZ2(string user, string password, int wzId, bool confirm = false, bool settlement = false);

        [OperationContract]
        int GenerateFAFromRO(string user, string password, int roId, bool confirm = false, bool settlement = false);

        [OperationContract]
        int GeneratePAFromWZ(string user, string password, int wzId);

        [OperationContract]
        int GenerateWZFromRO(string user, string password, int roId);
        //----------------------------------------------------------------------------------------------------------------------------------

        //-----------------------------------------------------Personalization------------------------------------------------------------

        [OperationContract]
        string GetConfigurationJSON(string user, string password);

        [OperationContract]
        SettingsSOAP GetConfiguration(string user, string password);

        /// <summary>
        /// Takes the same byte-array message shape as AddArticle and EditArticle, although it is
        /// declared among the configuration operations.
        /// </summary>
        [OperationContract]
        string SaveArticle(string user, string password, byte[] message);

        [OperationContract]
        int SetConfigurationJSON(string user, string password, string settingsJSON);

        [OperationContract]
        int SetConfiguration(string user, string password, SettingsSOAP settingsSOAP);

        /// <summary>
        /// The setting is selected by a free-form string; the contract itself does not restrict
        /// which names are valid.
        /// </summary>
        [OperationContract]
        string GetSpecificConfigurationSetting(string user, string password, string settingName);

        [OperationContract]
        int SetSpecificConfigurationSetting(string user, string password, string settingName, string settingValue);

        //----------------------------------------------------------------------------------------------------------------------------------

        ////------------------------------------------------------Article history-----------------------------------------------------------
        //By package number

        [OperationContract]
        int GetArticlePackageCount(string user, string password);

        /// <summary>
        /// Because lastSyncDate is passed by ref, the client sends it in the request and reads it
        /// back from the response, possibly changed. GetArticlePackage takes no date, so this count
        /// call is the only one that carries the date.
        /// </summary>
        [OperationContract]
        int GetArticlePackageDiffCount(string user, string password, ref DateTime? lastSyncDate);

        [OperationContract]
        int GetArticlePackageFullCount(string user, string password);

        /// <summary>
        /// The contract gives packageNumber no range of its own. The count operations' return
        /// values are the only bound it offers to a caller.
        /// </summary>
        [OperationContract]
        string GetArticlePackage(string user, string password, int packageNumber);

        ////----------------------------------------------------------------------------------------------------------------------------------

        //---------------------------------------------------------------File-------------------------------------------------------------
        [OperationContract]
        byte[] GetFile(string user, string password, string fileName);

        /// <summary>
        /// Here the order id is a long, while GetExternalRelaseIdByOrderId takes an int, so a
        /// client must send each id with exactly the declared type. The attribute value also comes
        /// before its code here.
        /// </summary>
        [OperationContract]
        string AddAttributeToOrder(string user, string password, long OrderId, string attributeValue, string attributeCode);

        [OperationContract]
        string SetWaybillOnOrder(string user, string password, long OrderId, string Waybill, string AttributeCode);

       
        /// <summary>
        /// GidNumer is a long and is the only key this operation accepts.
        /// </summary>
        [OperationContract]
        string GetWaybillFromDocument(string user, string password, long GidNumer);

        

        /// <summary>
        /// Looks a file up by a numeric id, whereas GetFile takes a file name string. Both return
        /// the content as a byte array.
        /// </summary>
        [OperationContract]
        byte[] GetFileById(string user, string password, int fileId);


        //----------------------------------------------------------------------------------------------------------------------------------

        //-------------------------------------------------Atom Store's Marta API services--------------------------------------------------
        [OperationContract]
        AResponse AddDocument(string user, string password, ADocument document);

        /// <summary>
        /// documentType is a nullable enum, so a request may omit the type and send only the
        /// identifier.
        /// </summary>
        [OperationContract]
        AResponse GetDocumentStatus(string user, string password, string identifier, ADocumentTypes? documentType);

        [OperationContract]
        ADocumentHeader GetDocumentHeader(string user, string password, int? documentId, string identifier, ADocumentTypes? documentType);

        [OperationContract]
        List<AAttribute> GetDocumentAttributeList(string user, string password, int? documentId, string identifier, ADocumentTypes? documentType);

        [OperationContract]
        byte[] GetDocumentPDF(string user, string password, int? documentId, string identifier, ADocumentTypes? documentType);

        [OperationContract]
        AResponse GenerateExternalReleaseOnWholeWarehouse(string user, string password, ADocument document);

        [OperationContract]
        AResponse GetExternalReleaseStatus(string user, string password, string identifier);

        /// <summary>
        /// Both this operation and GetExternalReleaseStatus take a single string identifier, so the
        /// contract cannot detect a caller who passes the wrong kind of identifier.
        /// </summary>
        [OperationContract]
        AResponse GetExternalReleaseStatusByOrderIdentifier(string user, string password, string identifier);

        [OperationContract]
        ADocumentHeader GetExternalReleaseHeader(string user, string password, int? documentId, string identifier);

        [OperationContract]
        byte[] GetExternalReleasePDF(string user, string password, int? documentId, string identifier);
        //----------------------------------------------------------------------------------------------------------------------------------

        //---------------------------------------------------------Marta API-------------------------------------------------------------
        [OperationContract]
        string SendXML(string user, string password, byte[] message);
        //--------------------------------------------------------------------------------------------------------------------------------

        //Quantity
        [OperationContract]
        string GetArticleQuantityPackage(string user, string password, int packageNumber);

        [OperationContract]
        int GetArticleQuantityPackageCount(string user, string password);

        [OperationContract]
        string GetArticleQuantityOnWarehousePackageDiff(string user, string password, int packageNumber);

        /// <summary>
        /// lastSyncDate is a non-nullable ref DateTime, so the client must always supply a date.
        /// This differs from the nullable ref dates on the article, price, customer and promotion
        /// difference counts. warehouseCodes is one string, and its format is not fixed by the
        /// contract.
        /// </summary>
        [OperationContract]
        int GetArticleQuantityOnWarehousePackageDiffCount(string user, string password, string warehouseCodes, ref DateTime lastSyncDate);

        [OperationContract]
        int GetArticleQuantityPackageDiffCount(string user, string password, ref DateTime lastSyncDate);

        [OperationContract]
        string GetArticleQuantityPackageDiff(string user, string password, int packageNumber);

        [OperationContract]
        string GetArticleQuantityOnWarehousePackage(string user, string password, int packageNumber);

        /// <summary>
        /// The false default on quantityFromLastTwoDays exists only for compiled callers, so SOAP
        /// clients have to send the flag themselves.
        /// </summary>
        [OperationContract]
        int GetArticleQuantityOnWarehousePackageCount(string user, string password, string warehouseCodes, bool quantityFromLastTwoDays = false);

        [OperationContract]
        string GetSalesOrderStatus(string user, string password, string identifier);
        [OperationContract]
        string GetInvoiceStatus(string user, string password, string identifier);

        [OperationContract]
        string GetPromotions(string user, string password);

        //----------------------------------------------------------------------------------------------------------------------------------
        //By package number
        [OperationContract]
        int GetArticlePriceListCount(string user, string password);

        /// <summary>
        /// This follows the same exchange as the article difference count: the nullable date goes
        /// out and comes back by ref, and GetArticlePriceListPackage then takes only a package
        /// number.
        /// </summary>
        [OperationContract]
        int GetArticlePriceDiffListCount(string user, string password, ref DateTime? lastSyncDate);

        [OperationContract]
        string GetArticlePriceListPackage(string user, string password, int packageNumber);

        //-----------------------------------------------------------PDF----------------------------------------------------------------
        [OperationContract]
        byte[] GetSalesInvoicePDF(string user, string password, int documentId, int? printId, bool? isPrintDefault);

        //----------------------------------------------------------------------------------------------------------------------------------

        //---------------------------------------------------------Document----------------------------------------------------------------

        ////Get ProForma
        [OperationContract]
        string GetSalesInvoiceXml(string user, string password, int documentId);

        /// <summary>
        /// dateFrom and dateTo are strings rather than DateTime values, so the serializer does not
        /// enforce any date format. status and condition are bare integers with no enum in the
        /// contract.
        /// </summary>
        [OperationContract]
        string GetProFormaInvoiceList(string user, string password, string dateFrom, string dateTo, int status, int condition);
        [OperationContract]
        string GetAttachIdFromProForma(string user, string password, int documentFpfId);
        /// <summary>
        /// The list of article codes arrives as a byte array holding XML, not as a typed
        /// collection.
        /// </summary>
        [OperationContract]
        string GetArticleRelationship(string user, string password, byte[] articleCodeListXML);
        //----------------------------------------------------------------------------------------------------------------------------------

        //----------------------------------------------------------Customer--------------------------------------------------------------

        //--Get Customer By code
        [OperationContract]
        string GetCustomerByCode(string user, string password, string code);

        //--Get customer id based on identifiers
        [OperationContract]
        AResponse GetCustomerId(string user, string password, int? customerId, string code, string vatNumber);

        //--Get customer id based on identifiers in order in parameter
        [OperationContract]
        AResponse GetCustomerIdentifiersByParametersInOrder(string user, string password, string code, string nip, string email, List<string> parameterNamesOrderedList);

        //--Get CustomerList
        [OperationContract]
        string GetCustomerList(string user, string password, string groupString, DateTime? updateDate);
        
        /// <summary>
        /// This operation adds a nullable isArchive flag to GetCustomerList's parameters, and WCF's
        /// unique-name rule is why it carries a new name.
        /// </summary>
        [OperationContract]
        string GetCustomerList2(string user, string password, string groupString, DateTime? updateDate, bool? isArchive);
        
        /// <summary>
        /// lastSyncDate is a nullable ref date, returned in the response the same way as in the
        /// article and price difference counts.
        /// </summary>
        [OperationContract]
        int GetCustomerListDiffPackageCount(string user, string password, ref DateTime? lastSyncDate);

        //By package number
        [OperationContract]
        string GetCustomerPackage(string user, string password, int packageNumber);
        //----------------------------------------------------------------------------------------------------------------------------------

        //------------------------------------------------------------Employee------------------------------------------------------------
        [OperationContract]
        Employee[] GetEmployeesList(string user, string password, bool all);
        //----------------------------------------------------------------------------------------------------------------------------------

        [OperationContract]
        string SetSalesOrderPayment(string user, string password, int? documentId, string guid, int paymentFormId, decimal value, string currency);

        /// <summary>
        /// The guid travels as a plain string, so the serializer does not check its format.
        /// </summary>
        [OperationContract]
        int GetInvoiceIdBySalesOrderGuid(string user, string password, string guid);

        /// <summary>
        /// Returns int?, so a client must be prepared for a null result as well as an id.
        /// </summary>
        [OperationContract]
        int? AddWarehouse(string user, string password, int? typeId, string code, string name, string description);

        [OperationContract]
        string AddDocumentKB(string user, string password, byte[] message);

        [OperationContract]
        DateTime? GetServerTimestamp(string user, string password);

        [OperationContract]
        string GetSalesOrderHeaderList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc);

        [OperationContract]
        string GetSalesInvoiceHeaderList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc);

        [OperationContract]
        string GetSettlementsFullList(string user, string password);

        [OperationContract]
        string GetReceiptsHeaderList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc);

        [OperationContract]
        string GetSalesOrderList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc);

        /// <summary>
        /// Returns a generic List, which WCF serializes as a sequence. Generated client proxies
        /// therefore see an array unless they are configured to use a list.
        /// </summary>
        [OperationContract]
        List<ADocument> GetSalesOrderList2(string user, string password, int? top, bool excludeAtomStore, DateTime? dateFrom, bool withAttribute);

        [OperationContract]
        List<Correction> GetCorrections(string user, string password, int? top, DateTime? dateFrom);

        [OperationContract]
        string GetSalesInvoiceList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc);

        [OperationContract]
        string GetReceiptsList(string user, string password, int? top, int? customerId, DateTime? date, string sortBy, bool desc);

        [OperationContract]
        string GetCustomerHistory(string user, string password, int customerId, DateTime? date, bool withOrders);

        [OperationContract]
        string GetCustomerHistoryWithBalance(string user, string password, int customerId, DateTime? date, bool withOrders);

        /// <summary>
        /// CourierType is a non-nullable enum. A value the serializer does not know fails
        /// deserialization before the operation runs.
        /// </summary>
        [OperationContract]
        ADocumentHeader GetSalesDocumentByWaybill(string user, string password, string waybill, CourierType courierType);


        //1.0.7.0

        [OperationContract]
        string GetVersion(string user, string password);

        /// <summary>
        /// error is an out parameter: it is returned in the response alongside the string result,
        /// and the client sends nothing for it.
        /// </summary>
        [OperationContract]
        string GetGroupCurrentVersion(string user, string password, out string error);

        /// <summary>
        /// This operation returns its error text through the same out parameter as
        /// GetGroupCurrentVersion, with the group list as the return value.
        /// </summary>
        [OperationContract]
        List<AGroup> GetGroup(string user, string password, out string error);

        [OperationContract]
        string SaveCustomer(string user, string password, byte[] message);

        /// <summary>
        /// The file arrives as a single byte array together with uninstallOldBefore, so the entire
        /// update has to fit in one message.
        /// </summary>
        [OperationContract]
        AResponse UpdateWebservice(string user, string password, byte[] fileContent, bool uninstallOldBefore);

        /// <summary>
        /// The nullable last sync date goes out and comes back by ref, as in the other difference
        /// counts.
        /// </summary>
        [OperationContract]
        int GetPromotionListDiffCount(string user, string password, ref DateTime? lastSyncDate);
                
        /// <summary>
        /// Takes only the package number. The date used to derive the count travels solely through
        /// GetPromotionListDiffCount.
        /// </summary>
        [OperationContract]
        string GetPromotionPackage(string user, string password, int packageNumber);
    }
}
