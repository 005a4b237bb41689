/*
 * Drives the status, header, attribute and waybill operations through the shared client against
 * rows seeded straight into the company database and files dropped into the received folders. Each
 * test seeds data with the fixture's Sql and Document helpers, calls the client, and compares the
 * answer with what it wrote. Those rows must be committed before the call that reads them. File
 * names come from Unique, so tests sharing the collection never see one another's files or
 * attribute values.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using EvraTo_AtomStore.Custom_Objects;
using QuataRel;
using QuataRel.Services;
using Xunit;
using static AtomStore.Tests.ServiceFixture;

namespace AtomStore.Tests
{
    /// <summary>
    /// Joining the "service" collection gives this class the single ServiceFixture shared by that
    /// collection. xUnit runs the classes of one collection one after another, so these tests share
    /// the databases and folders with the other classes without running at the same time.
    /// </summary>
    [Collection("service")]
    public class DocumentTests
    {
        readonly ISOAPService client;
        /// <summary>
        /// xUnit creates a new DocumentTests for each test but passes it the same fixture, so every
        /// test uses one Client.
        /// </summary>
        public DocumentTests(ServiceFixture service) { client = service.Client; }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so Unique("fs_") returns "fs_" plus
        /// 32 hex digits plus ".xml", a name that is new on every call.
        /// </summary>
        static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N") + ".xml";

        /// <summary>
        /// Links the first document id to the second. The lookups that start from an order or
        /// follow order, release and invoice need this row, so Relate must run before those calls.
        /// </summary>
        static void Relate(int from, int to) => Sql("INSERT INTO TraNagRelacje (TrR_TrNId, TrR_RelTrNId) VALUES (@p0, @p1)", from, to);

        [Fact]
        public void StatusComesFromTheDatabaseThenFromTheFolders()
        {
            string order = Unique("zam_"), invoice = Unique("fs_"), receipt = Unique("pa_"), release = Unique("wz_");
            // The order starts with bufor 1 and must report "bufor".
            int orderId = Document(308, bufor: 1, file: order);
            Assert.Equal("bufor", Message(client.GetSalesOrderStatus(User, Password, order)));
            // After its state is set to 3, the same call must report "zrealizowano", so each call
            // reads the row as it is now.
            Sql("UPDATE TraNag SET TrN_Stan = 3 WHERE TrN_TrNID = @p0", orderId);
            Assert.Equal("zrealizowano", Message(client.GetSalesOrderStatus(User, Password, order)));

            // Sql returns the new customer's id, which the invoice status answer must echo back in
            // customerId.
            int customer = Sql("INSERT INTO Kontrahenci (Knt_Kod) VALUES ('STATUS')");
            Document(302, bufor: 0, file: invoice, customerId: customer);
            var invoiceStatus = XDocument.Parse(client.GetInvoiceStatus(User, Password, invoice)).Root;
            Assert.Equal("zatwierdzony", invoiceStatus.Element("message").Value);
            Assert.Equal(customer.ToString(), invoiceStatus.Element("customerId").Value);

            // A receipt with bufor -1 must come back as "anulowany", with MessageId holding the
            // receipt's own id.
            int receiptId = Document(305, bufor: -1, file: receipt);
            var receiptStatus = client.GetDocumentStatus(User, Password, receipt, ADocumentTypes.Paragon);
            Assert.Equal(("anulowany", receiptId), (receiptStatus.Message, receiptStatus.MessageId));
            // The same file asked for under another document type gives -6, the code used below
            // for a name found nowhere.
            Assert.Equal(-6, client.GetDocumentStatus(User, Password, receipt, ADocumentTypes.WZ_zewnętrzne).MessageId);

            // Document's default bufor of 1 applies here; the status is driven by the state
            // updates that follow.
            int releaseId = Document(306, file: release);
            Sql("UPDATE TraNag SET TrN_Stan = 2 WHERE TrN_TrNID = @p0", releaseId);
            Assert.Equal("w realizacji", client.GetExternalReleaseStatus(User, Password, release).Message);
            // Only after the relation row and state 4 is the release reachable from the order's
            // file name, and the answer carries the release id, not the order id.
            Relate(orderId, releaseId);
            Sql("UPDATE TraNag SET TrN_Stan = 4 WHERE TrN_TrNID = @p0", releaseId);
            var byOrder = client.GetExternalReleaseStatusByOrderIdentifier(User, Password, order);
            Assert.Equal(("zamknięto", releaseId), (byOrder.Message, byOrder.MessageId));

            // These names have no database row, so the status is taken from the folders instead. A
            // file in the loaded folder gives -3, and a matching _errMsg file in the bad folder
            // gives its message. A file in the bad folder gives -4, a file still in the received
            // folder gives -5, and no file at all gives -6.
            string loaded = Unique("zam_"), failed = Unique("zam_"), bad = Unique("zam_"), waiting = Unique("zam_");
            File.WriteAllText(Path.Combine(SettingsMain.Default.RecivedLoadedFolder, loaded), "<a/>");
            // The error file name is the order name without its extension plus "_errMsg.xml", so
            // "zam_<hex>.xml" becomes "zam_<hex>_errMsg.xml"; the failed order file itself is
            // never written.
            File.WriteAllText(Path.Combine(SettingsMain.Default.RecivedBadFolder, Path.GetFileNameWithoutExtension(failed) + "_errMsg.xml"), "<return><message>zły kontrahent</message></return>");
            File.WriteAllText(Path.Combine(SettingsMain.Default.RecivedBadFolder, bad), "<a/>");
            File.WriteAllText(Path.Combine(SettingsMain.Default.RecivedFolder, waiting), "<a/>");
            Assert.Equal("-3", Code(client.GetSalesOrderStatus(User, Password, loaded)));
            Assert.Equal("zły kontrahent", Message(client.GetSalesOrderStatus(User, Password, failed)));
            Assert.Equal("-4", Code(client.GetSalesOrderStatus(User, Password, bad)));
            Assert.Equal("-5", Code(client.GetSalesOrderStatus(User, Password, waiting)));
            Assert.Equal("-6", Code(client.GetSalesOrderStatus(User, Password, Unique("zam_"))));
            // The release status reads the bad folder the same way but returns -4 as an integer
            // MessageId instead of text.
            Assert.Equal(-4, client.GetExternalReleaseStatus(User, Password, bad).MessageId);
        }

        [Fact]
        public void HeadersAttributesAndWaybillsReadTheRows()
        {
            // The guid is stored on the order only, so GetInvoiceIdBySalesOrderGuid has to reach
            // the invoice through the order to release to invoice relation rows added below.
            string invoiceFile = Unique("fs_"), releaseFile = Unique("wz_"), guid = Guid.NewGuid().ToString();
            int customer = Sql("INSERT INTO Kontrahenci (Knt_Kod) VALUES ('NAGLOWEK')");
            int order = Document(308, guid: guid), release = Document(306, file: releaseFile), invoice = Document(302, file: invoiceFile, customerId: customer);
            // Net 100 and gross 123 let the header test tell the gross value apart. The waybill is
            // "WB-" plus the invoice id, e.g. "WB-42" for id 42.
            Sql("UPDATE TraNag SET TrN_RazemNetto = 100, TrN_RazemBrutto = 123, TrN_ListPrzewozowy = @p1 WHERE TrN_TrNID = @p0", invoice, "WB-" + invoice);
            Relate(order, release);
            Relate(release, invoice);

            // The header is found either by file name plus type or by id alone.
            var header = client.GetDocumentHeader(User, Password, null, invoiceFile, ADocumentTypes.Faktura_sprzedaży);
            Assert.Equal((invoice, "NAGLOWEK", 123m), (header.DocumentId, header.CustomerCode, header.GrossValue));
            Assert.Equal(invoice, client.GetDocumentHeader(User, Password, invoice, null, null).DocumentId);
            // An unknown file name must raise a FaultException whose message is exactly "Brak
            // dokumentu".
            Assert.Equal("Brak dokumentu", Assert.ThrowsAny<FaultException>(() => client.GetDocumentHeader(User, Password, null, Unique("fs_"), null)).Message);
            Assert.Equal(release, client.GetExternalReleaseHeader(User, Password, null, releaseFile).DocumentId);
            // The ATOM_PLIK attribute written by Document is listed back with the file name as its
            // value; Single also proves it appears once.
            Assert.Equal(invoiceFile, client.GetDocumentAttributeList(User, Password, null, invoiceFile, null).Single(a => a.AttributeCode == "ATOM_PLIK").AttributeValue);

            Assert.Equal(invoice, client.GetSalesDocumentByWaybill(User, Password, "WB-" + invoice, CourierType.DPD).DocumentId);
            // An unknown waybill yields null, not a fault.
            Assert.Null(client.GetSalesDocumentByWaybill(User, Password, "WB-nieznany", CourierType.DPD));
            Assert.Equal("WB-" + invoice, client.GetWaybillFromDocument(User, Password, invoice));

            Assert.Equal(release, client.GetExternalRelaseIdByOrderId(User, Password, order));
            // The invoice is only the target of a relation row, never its source, so no release is
            // found from it and the call faults with "Brak dokumentu WZ".
            Assert.Contains("Brak dokumentu WZ", Assert.ThrowsAny<FaultException>(() => client.GetExternalRelaseIdByOrderId(User, Password, invoice)).Message);
            Assert.Equal(invoice, client.GetInvoiceIdBySalesOrderGuid(User, Password, guid));
            // -4 marks a GUID with no order at all, and -5 (below) an order that exists but has no
            // related invoice.
            Assert.Equal(-4, client.GetInvoiceIdBySalesOrderGuid(User, Password, Guid.NewGuid().ToString()));
            string noInvoice = Guid.NewGuid().ToString();
            Document(308, guid: noInvoice);
            Assert.Equal(-5, client.GetInvoiceIdBySalesOrderGuid(User, Password, noInvoice));
        }

        [Fact]
        public void AttributesAndWaybillsAreWritten()
        {
            // Defines the KURIER and LIST codes; as the NIEMA calls show, codes without a
            // definition are refused.
            Sql("INSERT INTO DefAtrybuty (DeA_Kod, DeA_Nazwa) VALUES ('KURIER', 'Kurier'), ('LIST', 'List przewozowy')");
            int order = Document(308), release = Document(306);
            Relate(order, release);

            Assert.Equal("OK", XDocument.Parse(client.AddAttributeToDocument(User, Password, order, "KURIER", "DPD")).Root.Element("result").Value);
            // Adding KURIER a second time must leave one attribute holding "GLS", because Single
            // would throw on two.
            client.AddAttributeToDocument(User, Password, order, "KURIER", "GLS");
            Assert.Equal("GLS", client.GetDocumentAttributeList(User, Password, order, null, null).Single(a => a.AttributeCode == "KURIER").AttributeValue);
            // These refusals come back as answers in the message form, not as faults. An unknown
            // id, an undefined code and an empty value each get their own message.
            Assert.Equal("brak dokumentu", Message(client.AddAttributeToDocument(User, Password, 999999, "KURIER", "DPD")));
            Assert.Equal("brak atrybutu", Message(client.AddAttributeToDocument(User, Password, order, "NIEMA", "DPD")));
            Assert.Equal("błędne dane", Message(client.AddAttributeToDocument(User, Password, order, "KURIER", "")));

            // SetWaybillOnOrder stores the waybill under the LIST code. GetWaybillFromDocument
            // returns it both for the order and for the release related to it.
            Assert.Equal("ok", client.AddAttributeToOrder(User, Password, order, "InPost", "KURIER"));
            Assert.Equal("ok", client.SetWaybillOnOrder(User, Password, order, "WB-77", "LIST"));
            Assert.Equal("WB-77", client.GetWaybillFromDocument(User, Password, order));
            Assert.Equal("WB-77", client.GetWaybillFromDocument(User, Password, release));
            // An undefined code is reported inside the returned string, not as a fault.
            Assert.Contains("Brak atrybutu", client.SetWaybillOnOrder(User, Password, order, "WB-78", "NIEMA"));
        }
    }
}
