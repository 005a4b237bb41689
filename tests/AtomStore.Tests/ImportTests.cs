/*
 * Checks the import operations, which answer by queuing what they receive as a file; some of them
 * also wait for the import worker to act on it. Most tests post XML bytes or objects through the
 * shared client and read the file name or number from the result XML. Loaded then follows that
 * file into the loaded folder by polling, because the move happens outside the call. Other tests
 * check refusals, the numbers handed back for cash documents and generated documents, and the
 * request and photo files written for a pro forma.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using EvraTo_AtomStore.Custom_Objects;
using Newtonsoft.Json;
using QuataRel;
using QuataRel.Services;
using Xunit;
using static AtomStore.Tests.ServiceFixture;

namespace AtomStore.Tests
{
    [Collection("service")]
    public class ImportTests
    {
        readonly ISOAPService client;
        public ImportTests(ServiceFixture service) { client = service.Client; }

        /// <summary>
        /// The operations take byte arrays; UTF-8 keeps non-ASCII text such as "dużo" intact.
        /// </summary>
        static byte[] Xml(string xml) => Encoding.UTF8.GetBytes(xml);

        /// <summary>
        /// Most answers here are XML with result and message elements under the root, and Return
        /// hands back that root.
        /// </summary>
        static XElement Return(string xml) => XDocument.Parse(xml).Root;

        /// <summary>
        /// Waits until the import worker stand-in has moved the file to the loaded folder.
        /// </summary>
        static string Loaded(string fileName)
        {
            string path = Path.Combine(SettingsMain.Default.RecivedLoadedFolder, fileName);
            // Polls up to 200 times at 100 ms, about 20 seconds, before the assertion fails with
            // the file name.
            for (int i = 0; i < 200 && !File.Exists(path); i++)
                Thread.Sleep(100);
            // The path is returned so callers can read the moved file.
            Assert.True(File.Exists(path), fileName + " not loaded");
            return path;
        }

        [Fact]
        public void QueuedMessagesAreLoadedByTheWorker()
        {
            // Each entry pairs the prefix the returned file name must start with and the call that
            // queues the message. SendXML's empty prefix makes StartsWith accept any name.
            var operations = new (string prefix, Func<byte[], string> call)[]
            {
                ("article_", m => client.AddArticle(User, Password, m)),
                ("editArticle_", m => client.EditArticle(User, Password, m)),
                ("invoice_", m => client.AddInvoice(User, Password, m)),
                ("registryInvoice_", m => client.AddInvoiceToVatRegistry(User, Password, m)),
                ("customer_", m => client.SaveCustomer(User, Password, m)),
                ("addOrEditCustomerBankAccount_", m => client.AddOrEditCustomerBankAccount(User, Password, m)),
                ("", m => client.SendXML(User, Password, m)),
            };
            foreach (var (prefix, call) in operations)
            {
                // The same payload goes through every operation. The message element holds the
                // queued file name, and the file must still contain the Kod element once it
                // reaches the loaded folder.
                var answer = Return(call(Xml("<Dane><Kod>A1</Kod></Dane>")));
                Assert.Equal("OK", answer.Element("result").Value);
                string fileName = answer.Element("message").Value;
                Assert.StartsWith(prefix, fileName);
                Assert.Contains("<Kod>A1</Kod>", File.ReadAllText(Loaded(fileName)));
            }
            // Text that is not XML is refused within the call, and the XML parser's "Data at the
            // root level is invalid" text is carried in the message.
            var refused = Return(client.AddArticle(User, Password, Xml("to nie jest XML")));
            Assert.Equal("ERROR", refused.Element("result").Value);
            Assert.Contains("Data at the root level is invalid", refused.Element("message").Value);
            // A wrong password makes SendXML return null instead of an error answer.
            Assert.Null(client.SendXML(User, "złe", Xml("<a/>")));
        }

        [Fact]
        public void SaveArticleWaitsForTheWorker()
        {
            // SaveArticle returns only once the file is in the loaded folder, so File.Exists is
            // checked once without polling.
            var saved = Return(client.SaveArticle(User, Password, Xml("<Article><Code>T-1</Code></Article>")));
            Assert.Equal("OK", saved.Element("result").Value);
            Assert.True(File.Exists(Path.Combine(SettingsMain.Default.RecivedLoadedFolder, saved.Element("message").Value)));
            var rejected = Return(client.SaveArticle(User, Password, Xml("<Article><Name>bez kodu</Name></Article>")));
            Assert.Equal("Brak kodu towaru (Code)", rejected.Element("message").Value);
        }

        [Fact]
        public void CashDocumentAndPaymentGetTheWorkersNumbers()
        {
            // The message is the number assigned to the cash document, matched as "KB/", digits,
            // "/" and four digits.
            var kb = Return(client.AddDocumentKB(User, Password, Xml("<Documents><Amount>12.50</Amount></Documents>")));
            Assert.Equal("OK", kb.Element("result").Value);
            Assert.Matches(@"^KB/\d+/\d{4}$", kb.Element("message").Value);
            Assert.Equal("Pusty dokument KB", Return(client.AddDocumentKB(User, Password, Xml("<Documents/>"))).Element("message").Value);
            // The invalid amount must be reported within half of GetSalesInvoicePDFTimeOut
            // seconds. That shows the call reacts to the rejection instead of waiting out the
            // timeout.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal("Nieprawidłowa kwota dokumentu KB", Return(client.AddDocumentKB(User, Password, Xml("<Documents><Amount>dużo</Amount></Documents>"))).Element("message").Value);
            Assert.True(watch.Elapsed.TotalSeconds < EvraTo_AtomStore.Settings.GetSalesInvoicePDFTimeOut / 2, "the worker's rejection was only read after the timeout");

            // Paying by order id 91001 needs no seeded row here, and a KP number still comes back.
            Assert.Matches(@"^KP/\d+/\d{4}$", Return(client.SetSalesOrderPayment(User, Password, 91001, null, 1, 10.5m, "PLN")).Element("message").Value);
            string guid = Guid.NewGuid().ToString();
            // By GUID the order must exist: the seeded GUID gets a KP number, and an unknown GUID
            // gets "Brak dokumentu w O!".
            Document(308, guid: guid);
            Assert.Matches(@"^KP/\d+/\d{4}$", Return(client.SetSalesOrderPayment(User, Password, null, guid, 1, 3m, "PLN")).Element("message").Value);
            Assert.Equal("Brak dokumentu w O!", Return(client.SetSalesOrderPayment(User, Password, null, Guid.NewGuid().ToString(), 1, 3m, "PLN")).Element("message").Value);
            // A zero value is refused with its own message naming the parameter.
            Assert.Equal("Wartość parametru 'value' musi być większa od zera", Return(client.SetSalesOrderPayment(User, Password, 5, null, 1, 0m, "PLN")).Element("message").Value);
        }

        [Fact]
        public void DocumentsAreQueuedAsJson()
        {
            // AddDocument queues the document as JSON, so DocumentNumber must survive the round
            // trip through the loaded file.
            var document = new ADocument { DocumentNumber = "ZAM/1", WarehouseCode = "MAG", Customer = new ACustomer { CustomerCode = "K1" },
                DocumentItems = new[] { new ADocumentItem { ArticleCode = "T1", Quantity = 2 } }.ToList() };
            var added = client.AddDocument(User, Password, document);
            Assert.True(added.OK);
            Assert.StartsWith("DOC_", added.Message);
            Assert.Equal("ZAM/1", JsonConvert.DeserializeObject<ADocument>(File.ReadAllText(Loaded(added.Message))).DocumentNumber);

            // The queued copy must carry DocumentItems_WholeWarehouse set and the WZ_zewnętrzne
            // type, neither of which the caller set.
            var wz = client.GenerateExternalReleaseOnWholeWarehouse(User, Password, document);
            Assert.StartsWith("WZMAG_", wz.Message);
            var queued = JsonConvert.DeserializeObject<ADocument>(File.ReadAllText(Loaded(wz.Message)));
            Assert.True(queued.DocumentItems_WholeWarehouse);
            Assert.Equal(ADocumentTypes.WZ_zewnętrzne, queued.DocumentType);

            // Missing arguments come back as messages naming the parameter path, not as faults.
            // WarehouseCode is cleared last because the earlier calls needed it.
            Assert.Equal("Brak wymaganego parametru 'document'", client.AddDocument(User, Password, null).Message);
            document.WarehouseCode = null;
            Assert.Equal("Brak wymaganego parametru 'document.WarehouseCode'", client.GenerateExternalReleaseOnWholeWarehouse(User, Password, document).Message);
        }

        [Fact]
        public void GeneratedDocumentsReturnTheWorkersResultId()
        {
            // For each generate call the asserted result is the id that was passed in, e.g. 501
            // in, 501 out.
            Assert.Equal(501, client.GenerateFA_PAFromRO(User, Password, 501, true, true, false));
            Assert.Equal(502, client.GenerateFAFromWZ(User, Password, 502));
            Assert.Equal(503, client.GenerateFAFromWZ2(User, Password, 503, true, false));
            Assert.Equal(504, client.GenerateFAFromRO(User, Password, 504, false, true));
            Assert.Equal(505, client.GeneratePAFromWZ(User, Password, 505));
            Assert.Equal(506, client.GenerateWZFromRO(User, Password, 506));
            // Id 0 is refused with a fault, not a code.
            Assert.Contains("Brak obiektu do przetworzenia", Assert.ThrowsAny<FaultException>(() => client.GenerateWZFromRO(User, Password, 0)).Message);

            // Confirming returns the document id when the row is in the buffer. A row with bufor 0
            // faults with "Dokument nie jest w buforze".
            int inBuffer = Document(302, bufor: 1), confirmed = Document(302, bufor: 0);
            Assert.Equal(inBuffer, client.ConfirmDocument(User, Password, inBuffer));
            Assert.Equal("Dokument nie jest w buforze", Assert.ThrowsAny<FaultException>(() => client.ConfirmDocument(User, Password, confirmed)).Message);
        }

        [Fact]
        public void PhotosAreSavedAndQueuedForAnExistingProForma()
        {
            // The pro forma gets a customer code and a DokNag row linked through DokRelacje, and
            // the queued request must carry both as Customer and IdOBD.
            int customer = Sql("INSERT INTO Kontrahenci (Knt_Kod) VALUES ('FOTO')");
            int proForma = Document(320, customerId: customer);
            int obd = Sql("INSERT INTO DokNag (DoN_NumerPelny) VALUES ('OBD/1')");
            Sql("INSERT INTO DokRelacje (DoR_DoNID, DoR_TrNID) VALUES (@p0, @p1)", obd, proForma);
            // Queued lists matching request files across the whole received folder. Counting first
            // lets the last assertion measure only what this test adds.
            string[] Queued() => Directory.GetFiles(SettingsMain.Default.RecivedFolder, "addPhotoToProForma_*.xml");
            int before = Queued().Length;

            client.AddPhotoListToProForma(User, Password, new[]
            {
                new ODBPhoto { DocumentId = proForma, FileName = "przod.jpg", PhotoData = new byte[] { 1, 2, 3 } },
                new ODBPhoto { DocumentId = proForma, FileName = "aparat/tyl.jpg", PhotoData = new byte[] { 4 } }
            });
            // The request is picked by its IdDoc element, and Single fails if none or more than
            // one file matches.
            var request = XDocument.Load(Queued().Single(f => XDocument.Load(f).Root.Element("IdDoc").Value == proForma.ToString())).Root;
            Assert.Equal(obd.ToString(), request.Element("IdOBD").Value);
            Assert.Equal("FOTO", request.Element("Customer").Value);
            var photos = request.Element("Photos").Elements("Path").ToList();
            // FileName attributes keep the names as sent, including "aparat/". Each Path value is
            // the saved file's path, which is read back byte for byte; the second saved file's
            // name ends in "_tyl.jpg".
            Assert.Equal(new[] { "przod.jpg", "aparat/tyl.jpg" }, photos.Select(p => p.Attribute("FileName").Value));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(photos[0].Value));
            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(Directory.GetFiles(SettingsMain.Default.photoFilePath, "*_tyl.jpg").Single()));

            // The list call above queued exactly one request, so the count of before + 1 shows
            // that a photo for unknown id 999999 queues nothing.
            client.AddPhotoToProForma(User, Password, 999999, "x.jpg", new byte[] { 1 });
            Assert.Equal(before + 1, Queued().Length);
        }
    }
}
