/*
 * Checks PDF retrieval, printing and the sales invoice XML. AssertPdfOf checks that the returned
 * bytes are a PDF naming the document and that no temporary file is left behind. AssertPrinted
 * polls the print output folder under HOME until a job with the expected title appears. Documents
 * come from the fixture's Document helper, with relations inserted directly.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using EvraTo_AtomStore.Custom_Objects;
using QuataRel.Services;
using Xunit;
using static AtomStore.Tests.ServiceFixture;

namespace AtomStore.Tests
{
    [Collection("service")]
    public class PdfTests
    {
        readonly ISOAPService client;
        public PdfTests(ServiceFixture service) { client = service.Client; }

        /// <summary>
        /// ASCII decoding is enough to find the %PDF header and literal string text in the bytes.
        /// </summary>
        static string Text(byte[] pdf) => Encoding.ASCII.GetString(pdf);

        static void AssertPdfOf(int documentId, byte[] pdf)
        {
            Assert.StartsWith("%PDF", Text(pdf));
            // For id 42 the PDF must contain "(Dokument 42)", and no 42.pdf may remain in
            // PrintPDFTempFolder after the call.
            Assert.Contains($"(Dokument {documentId})", Text(pdf));
            Assert.False(File.Exists(Path.Combine(EvraTo_AtomStore.Settings.PrintPDFTempFolder, documentId + ".pdf")));
        }

        /// <summary>
        /// Waits for cups-pdf to write the printed job whose title contains the given text.
        /// </summary>
        static void AssertPrinted(string title, DateTime since)
        {
            // Polls up to 100 times at 200 ms, about 20 seconds. Only files written at or after
            // since count, so earlier output with the same title is ignored.
            string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
            bool Printed() => Directory.Exists(folder) && Directory.GetFiles(folder).Any(f => f.Contains(title) && File.GetLastWriteTime(f) >= since);
            for (int i = 0; i < 100 && !Printed(); i++)
                Thread.Sleep(200);
            Assert.True(Printed(), title + " not printed");
        }

        [Fact]
        public void PdfsComeFromTheWorker()
        {
            // The order is related to the invoice so GetSalesInvoicePDF can go from the order to
            // its invoice.
            string invoiceFile = "fs_" + Guid.NewGuid().ToString("N") + ".xml", releaseFile = "wz_" + Guid.NewGuid().ToString("N") + ".xml";
            int order = Document(308), release = Document(306, file: releaseFile), invoice = Document(302, file: invoiceFile), receipt = Document(305);
            Sql("INSERT INTO TraNagRelacje (TrR_TrNId, TrR_RelTrNId) VALUES (@p0, @p1)", order, invoice);

            AssertPdfOf(invoice, client.GetDocumentPDF(User, Password, invoice, null, null));
            AssertPdfOf(invoice, client.GetDocumentPDF(User, Password, null, invoiceFile, ADocumentTypes.Faktura_sprzedaży));
            AssertPdfOf(release, client.GetExternalReleasePDF(User, Password, null, releaseFile));
            // Asking by order and then by the invoice's own id makes two requests for one invoice,
            // and the second must not leave a pdfRequest_<id>_errMsg.xml in the bad folder.
            AssertPdfOf(invoice, client.GetSalesInvoicePDF(User, Password, order, null, null));
            AssertPdfOf(invoice, client.GetSalesInvoicePDF(User, Password, invoice, null, null));
            Assert.False(File.Exists(Path.Combine(QuataRel.SettingsMain.Default.RecivedBadFolder, $"pdfRequest_{invoice}_errMsg.xml")), "a repeated request was rejected");
            AssertPdfOf(receipt, client.GetSalesInvoicePDF(User, Password, receipt, 1, true));
            // Failures are faults whose messages name the id or file. A release has no FS or PA,
            // so it cannot be printed as a sales invoice.
            Assert.Equal("nie znaleziono dokumentu Id '999999'", Assert.ThrowsAny<FaultException>(() => client.GetDocumentPDF(User, Password, 999999, null, null)).Message);
            Assert.Equal("nie znaleziono dokumentu 'brak.xml'", Assert.ThrowsAny<FaultException>(() => client.GetExternalReleasePDF(User, Password, null, "brak.xml")).Message);
            Assert.Contains("nie znaleziono FS / PA", Assert.ThrowsAny<FaultException>(() => client.GetSalesInvoicePDF(User, Password, release, null, null)).Message);
        }

        [Fact]
        public void PdfsArePrintedOnTheCupsQueue()
        {
            // A minimal PDF written as literal text: a catalog, an empty page tree and a trailer.
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [] /Count 0 >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n");
            // Taken one second early so that a job written within the same second still passes the
            // >= check in AssertPrinted.
            DateTime since = DateTime.Now.AddSeconds(-1);
            // The existing temp files are joined into one string, so the file this call adds is
            // the first one not found in it. Its name without extension is the job title looked
            // for.
            string before = string.Join("|", Directory.GetFiles(EvraTo_AtomStore.Settings.PrintPDFTempFolder, "pdfPrint_*"));
            Assert.Equal(1, client.PrintPdf(User, Password, pdf, "PDF"));
            string sent = Directory.GetFiles(EvraTo_AtomStore.Settings.PrintPDFTempFolder, "pdfPrint_*").First(f => !before.Contains(f));
            AssertPrinted(Path.GetFileNameWithoutExtension(sent), since);
            Assert.Contains("Nie znaleziono aktywnej drukarki 'NIEMA'", Assert.ThrowsAny<FaultException>(() => client.PrintPdf(User, Password, pdf, "NIEMA")).Message);

            int invoice = Document(302);
            // The job title is "pdfPrint_", the id and a hyphen, e.g. "pdfPrint_42-"; the hyphen
            // stops id 42 from matching 420.
            Assert.Equal(1, client.PrintDocument(User, Password, invoice, null, null, "PDF"));
            AssertPrinted("pdfPrint_" + invoice + "-", since);
        }

        [Fact]
        public void SalesInvoiceXmlIsMadeByTheOptimaSession()
        {
            int invoice = Document(302);
            // Lines are inserted out of order (2, then 1), with units kg and szt.
            Sql(@"INSERT INTO TraElem (TrE_TrNId, TrE_Lp, TrE_TwrKod, TrE_IloscJM, TrE_Jm) VALUES (@p0, 2, 'MAKA', 2.5, 'kg'), (@p0, 1, 'KUBEK', 3, 'szt')", invoice);

            var items = XDocument.Parse(client.GetSalesInvoiceXml(User, Password, invoice)).Root.Element("Items").Elements("Item").ToList();
            // Items come back ordered by line number, with units mapped to codes: szt to PCE and
            // kg to KGM.
            Assert.Equal(new[] { ("1", "KUBEK", "PCE"), ("2", "MAKA", "KGM") }, items.Select(i => (i.Attribute("No").Value, i.Element("Code").Value, i.Element("Unit").Value)));
            // A copy is saved as <id>.xml under invoiceXmlPath, and an unknown id gives null.
            Assert.True(File.Exists(Path.Combine(QuataRel.SettingsMain.Default.invoiceXmlPath, invoice + ".xml")));
            Assert.Null(client.GetSalesInvoiceXml(User, Password, 999999));
        }
    }
}
