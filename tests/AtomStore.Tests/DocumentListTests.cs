/*
 * Tests the document list endpoints: sales orders, invoices, receipts, corrections, pro forma
 * invoices and stored files. The constructor clears every table these tests write. Dated creates a
 * document through the fixture's Document helper, then sets its date, gross total and a full
 * number built from its id. The asserts show that the list calls take a limit, a customer, a date,
 * a sort field and a descending flag, and that header lists leave out item lines.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using QuataRel.Services;
using Xunit;
using static AtomStore.Tests.ServiceFixture;

namespace AtomStore.Tests
{
    [Collection("service")]
    public class DocumentListTests
    {
        readonly ISOAPService client;

        public DocumentListTests(ServiceFixture service)
        {
            client = service.Client;
            foreach (var table in new[] { "TraNag", "TraElem", "TrEAtrybuty", "DokAtrybuty", "TraNagRelacje", "DokNag", "DokRelacje", "DaneBinarne", "DokZalaczniki" })
                Sql("DELETE FROM " + table);
        }

        static int Dated(int type, int customer, string date, decimal total = 0)
        {
            // The UPDATE uses @p0 both as the row id and inside the full number, so document 17
            // becomes "DOK/17".
            int id = Document(type, customerId: customer);
            Sql("UPDATE TraNag SET TrN_DataDok = @p1, TrN_RazemBrutto = @p2, TrN_NumerPelny = CONCAT('DOK/', @p0) WHERE TrN_TrNID = @p0", id, date, total);
            return id;
        }

        /// <summary>
        /// Reads DocumentId from each Document element in reply order, as strings.
        /// </summary>
        static string[] Ids(string xml) => XDocument.Parse(xml).Root.Elements("Document").Select(d => d.Element("DocumentId").Value).ToArray();

        [Fact]
        public void DocumentListsByKind()
        {
            int customer = Sql("INSERT INTO Kontrahenci (Knt_Kod) VALUES ('LISTA')");
            // Three orders dated a month apart, with totals of 10, 30 and 20.
            int ro1 = Dated(308, customer, "2026-01-01", 10), ro2 = Dated(308, customer, "2026-02-01", 30), ro3 = Dated(308, customer, "2026-03-01", 20);
            Sql("INSERT INTO DokAtrybuty (DAt_TrNID, DAt_Kod, DAt_WartoscTxt) VALUES (@p0, 'KURIER', 'DPD')", ro2);
            int item = Sql("INSERT INTO TraElem (TrE_TrNId, TrE_Lp, TrE_TwrKod, TrE_IloscJM, TrE_Jm, TrE_WartoscNettoWal, TrE_Stawka) VALUES (@p0, 1, 'KAWA', 2, 'szt', 25, 23)", ro2);
            int item2 = Sql("INSERT INTO TraElem (TrE_TrNId, TrE_Lp, TrE_TwrKod, TrE_IloscJM, TrE_Jm, TrE_WartoscNettoWal, TrE_Stawka) VALUES (@p0, 2, 'MLEKO', 1, 'szt', 4, 5)", ro2);
            Sql("INSERT INTO TrEAtrybuty (TrA_TrEId, TrA_Kod, TrA_Wartosc) VALUES (@p0, 'KOLOR', 'czarny'), (@p1, 'KOLOR', 'biały')", item, item2);
            int invoice = Dated(302, customer, "2026-03-05"), receipt = Dated(305, customer, "2026-03-06");
            Sql("INSERT INTO TraNagRelacje (TrR_TrNId, TrR_RelTrNId) VALUES (@p0, @p1)", ro1, invoice);

            // With no sort field, the list is ordered by date, newest first when the flag is true.
            Assert.Equal(new[] { ro3, ro2, ro1 }.Select(i => i.ToString()), Ids(client.GetSalesOrderHeaderList(User, Password, null, customer, null, null, true)));
            // A limit of 2 sorted by TotalAmount descending keeps ro2 (30) and ro3 (20).
            var byAmount = XDocument.Parse(client.GetSalesOrderList(User, Password, 2, customer, null, "TotalAmount", true)).Root.Elements("Document").ToList();
            Assert.Equal(new[] { ro2, ro3 }.Select(i => i.ToString()), byAmount.Select(d => d.Element("DocumentId").Value));
            Assert.Equal("DPD", byAmount[0].Element("Attributes").Element("Attribute").Element("Value").Value);
            var line = byAmount[0].Element("Items").Element("Item");
            // Each line carries its article code, quantity, price formatted with two decimals, and
            // its own attribute.
            Assert.Equal(("KAWA", "2", "25.00", "czarny"), (line.Element("ArticleCode").Value, line.Element("Quantity").Value, line.Element("Price").Value, line.Element("Attributes").Element("Attribute").Element("Value").Value));
            Assert.Equal("biały", byAmount[0].Element("Items").Elements("Item").Last().Element("Attributes").Element("Attribute").Element("Value").Value);
            // Sorted by Date ascending with a date given, the oldest order ro1 comes first.
            Assert.Equal(new[] { ro1.ToString() }, Ids(client.GetSalesOrderList(User, Password, null, customer, new DateTime(2025, 1, 1), "Date", false)).Take(1));
            // Header lists leave out the Items element entirely.
            Assert.Null(XDocument.Parse(client.GetSalesOrderHeaderList(User, Password, null, customer, null, null, true)).Root.Element("Document").Element("Items"));

            var invoiceRow = XDocument.Parse(client.GetSalesInvoiceHeaderList(User, Password, null, customer, null, null, true)).Root.Element("Document");
            // OrderNo is the full number of the order linked to the invoice through the relation
            // row.
            Assert.Equal((invoice.ToString(), "DOK/" + ro1), (invoiceRow.Element("DocumentId").Value, invoiceRow.Element("OrderNo").Value));
            Assert.Equal(new[] { invoice.ToString() }, Ids(client.GetSalesInvoiceList(User, Password, null, customer, null, null, true)));
            Assert.Equal(new[] { receipt.ToString() }, Ids(client.GetReceiptsHeaderList(User, Password, null, customer, null, null, true)));
            // With a limit of 5 and sorting by NumberString, the receipt list still holds the one
            // receipt.
            Assert.Equal(new[] { receipt.ToString() }, Ids(client.GetReceiptsList(User, Password, 5, customer, null, "NumberString", false)));
            // An unknown customer returns the bare string "-3".
            Assert.Equal("-3", client.GetReceiptsList(User, Password, null, 999999, null, null, true));
        }

        [Fact]
        public void SalesOrdersAsObjects()
        {
            int customer = Sql("INSERT INTO Kontrahenci (Knt_Kod, Knt_Nazwa1) VALUES ('NABYWCA', 'Nabywca sp. z o.o.')"), recipient = Sql("INSERT INTO Kontrahenci (Knt_Kod) VALUES ('ODBIORCA')");
            // Only the first order is created with a file name.
            int fromShop = Document(308, file: "zam_sklep.xml", customerId: customer), fromOptima = Document(308, customerId: customer);
            Sql("UPDATE TraNag SET TrN_OdbID = @p1 WHERE TrN_TrNID = @p0", fromOptima, recipient);
            Sql("INSERT INTO TraElem (TrE_TrNId, TrE_Lp, TrE_TwrKod, TrE_TwrNazwa, TrE_IloscJM, TrE_Cena) VALUES (@p0, 1, 'KAWA', 'Kawa', 3, 12.5), (@p0, 2, 'HERBATA', 'Herbata', 1, 8)", fromOptima);

            // The flag in the fourth argument keeps only the order created without a file. Its
            // customer and recipient objects are filled from the customer rows.
            var optimaOnly = client.GetSalesOrderList2(User, Password, null, true, null, false).Single();
            Assert.Equal((fromOptima, "NABYWCA", "ODBIORCA", true), (optimaOnly.DocumentId, optimaOnly.Customer.CustomerCode, optimaOnly.CustomerRecipient.CustomerCode, optimaOnly.Customer.BusinessEntity));
            Assert.Equal(new[] { "KAWA:3", "HERBATA:1" }, optimaOnly.DocumentItems.Select(i => i.ArticleCode + ":" + (int)i.Quantity));
            Assert.False(optimaOnly.DocumentFromNet);

            var all = client.GetSalesOrderList2(User, Password, null, false, DateTime.Now.AddHours(-1), true);
            // With that flag off, both orders are returned: the one without a file first, then the
            // one with a file.
            Assert.Equal(new[] { fromOptima, fromShop }, all.Select(d => d.DocumentId.Value));
            Assert.True(all[1].DocumentFromNet);
            // The order created with a file is flagged as coming from the net, and its one
            // attribute holds the file name.
            Assert.Equal("zam_sklep.xml", all[1].AttributeList.Single().AttributeValue);
            // A since value in the future returns an empty list.
            Assert.Empty(client.GetSalesOrderList2(User, Password, null, false, DateTime.Now.AddDays(1), true));
        }

        [Fact]
        public void CorrectionsSinceADate()
        {
            string guid = Guid.NewGuid().ToString();
            int invoice = Document(302, guid: guid), correction = Document(302), oldCorrection = Document(302);
            // Both corrections point at the invoice. The second one is then back-dated below the
            // cutoff.
            Sql("UPDATE TraNag SET TrN_ZwrId = @p0 WHERE TrN_TrNID IN (@p1, @p2)", invoice, correction, oldCorrection);
            Sql("UPDATE TraNag SET TrN_TS_Mod = '2020-01-01' WHERE TrN_TrNID = @p0", oldCorrection);

            var corrections = client.GetCorrections(User, Password, null, new DateTime(2024, 1, 1));
            // The correction reports the guid of the invoice it corrects.
            Assert.Equal((correction, guid), corrections.Select(c => (c.DocumentId.Value, c.FGUID)).Single());
            // Without a date, both corrections are returned.
            Assert.Equal(2, client.GetCorrections(User, Password, null, null).Count);
        }

        [Fact]
        public void ProFormaInvoicesAndTheirAttachments()
        {
            int customer = Sql("INSERT INTO Kontrahenci (Knt_Kod) VALUES ('PROFORMA')");
            // Two pro forma invoices fall inside the range queried below, and the third lies
            // outside it.
            int inBuffer = Dated(320, customer, "2026-05-10"), confirmed = Dated(320, customer, "2026-05-20");
            Dated(320, customer, "2025-05-20");
            // Only the confirmed invoice has its buffer flag cleared, and status 1 returns just
            // the other one.
            Sql("UPDATE TraNag SET TrN_Bufor = 0 WHERE TrN_TrNID = @p0", confirmed);
            Sql("INSERT INTO DokAtrybuty (DAt_TrNID, DAt_Kod, DAt_WartoscTxt) VALUES (@p0, 'UWAGI', 'pilne')", inBuffer);
            int obd = Sql("INSERT INTO DokNag (DoN_NumerPelny) VALUES ('OBD/7')");
            // The document OBD/7 is linked to the confirmed invoice and carries one attachment.
            Sql("INSERT INTO DokRelacje (DoR_DoNID, DoR_TrNID) VALUES (@p0, @p1)", obd, confirmed);
            int photo = Sql("INSERT INTO DaneBinarne (DAB_Nazwa, DAB_Wartosc) VALUES ('przod.jpg', 'x')");
            Sql("INSERT INTO DokZalaczniki (DoZ_DoNID, DoZ_DABID) VALUES (@p0, @p1)", obd, photo);

            var list = XDocument.Parse(client.GetProFormaInvoiceList(User, Password, "2026-05-01", "2026-05-31", 0, 0)).Root.Elements("Document").ToList();
            Assert.Equal(new[] { inBuffer, confirmed }.Select(i => i.ToString()), list.Select(d => d.Element("DocumentId").Value));
            Assert.Equal("pilne", list[0].Element("Attributes").Element("Attribute").Element("AttributeValue").Value);
            Assert.Equal(new[] { inBuffer.ToString() }, Ids(client.GetProFormaInvoiceList(User, Password, "2026-05-01", "2026-05-31", 1, 0)));
            // Condition 3 returns only the confirmed invoice.
            Assert.Equal(new[] { confirmed.ToString() }, Ids(client.GetProFormaInvoiceList(User, Password, "2026-05-01", "2026-05-31", 0, 3)));
            // A status of 3 or a condition of 4 is rejected with the messages shown.
            Assert.Equal("Nieprawidłowa wartość w polu status", Message(client.GetProFormaInvoiceList(User, Password, "2026-05-01", "2026-05-31", 3, 0)));
            Assert.Equal("Nieprawidłowa wartość w polu condition", Message(client.GetProFormaInvoiceList(User, Password, "2026-05-01", "2026-05-31", 0, 4)));
            // A date that does not parse is rejected with a message starting with the text shown.
            Assert.StartsWith("Nieprawidłowy format daty", Message(client.GetProFormaInvoiceList(User, Password, "wczoraj", "2026-05-31", 0, 0)));

            // The attachment is found through the document linked to the invoice, and the reply
            // gives the file id and file name.
            var attachment = XDocument.Parse(client.GetAttachIdFromProForma(User, Password, confirmed)).Root.Element("Attachment");
            Assert.Equal((photo.ToString(), "przod.jpg"), (attachment.Element("FileId").Value, attachment.Element("FileName").Value));
            // An invoice with no linked document gets its own message, distinct from the one for
            // an unknown invoice id.
            Assert.Equal("Brak dokumentu OBD powiązanego z fakturą", Message(client.GetAttachIdFromProForma(User, Password, inBuffer)));
            Assert.Equal("Brak faktury FPF o podanym Id", Message(client.GetAttachIdFromProForma(User, Password, 999999)));
        }

        [Fact]
        public void StoredFiles()
        {
            int file = Sql("INSERT INTO DaneBinarne (DAB_Nazwa, DAB_Wartosc) VALUES ('umowa.pdf', @p0)", new byte[] { 37, 80, 68, 70 });

            // The same four stored bytes come back whether the file is looked up by id or by name.
            Assert.Equal(new byte[] { 37, 80, 68, 70 }, client.GetFileById(User, Password, file));
            Assert.Equal(new byte[] { 37, 80, 68, 70 }, client.GetFile(User, Password, "umowa.pdf"));
            // An unknown id, an id of 0, an unknown name or a whitespace name all return null.
            Assert.Null(client.GetFileById(User, Password, file + 1));
            Assert.Null(client.GetFile(User, Password, "brak.pdf"));
            Assert.Null(client.GetFileById(User, Password, 0));
            Assert.Null(client.GetFile(User, Password, " "));
        }
    }
}
