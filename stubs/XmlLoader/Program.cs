// Stand-in for EvraTo!AtomStoreXmlLoader, the import worker that writes what the service queues into Optima
// (Optima cannot be had here). It handles every file in the received folder and answers the way the service
// waits for it: the file goes to the loaded folder, or to the bad folder with <name>_errMsg.xml; task files
// get their response_*.xml, PDF requests their PDF. Values in the answers are computed from each file.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using EvraTo_AtomStore;
using EvraTo_AtomStore.Custom_Objects;
using EvraTo_AtomStore.LoaderWorkerFileLogService;
using Newtonsoft.Json;
using QuataRel;

namespace EvraTo_AtomStoreXmlLoader
{
    static class Program
    {
        static string Received => SettingsMain.Default.RecivedFolder;
        static string Loaded => Settings.recivedLoadedFolder;
        static string Bad => Settings.recivedBadFolder;

        static void Main()
        {
            Settings.loadSettings();
            int loaded = 0, rejected = 0;
            foreach (string file in Directory.GetFiles(Received).Where(f => f.EndsWith(".xml") || f.EndsWith(".json")).OrderBy(File.GetLastWriteTime))
            {
                string name = Path.GetFileName(file);
                string work = file + ".loading";
                try { File.Move(file, work); }
                catch (IOException) { continue; } // inny loader już go przetwarza
                try
                {
                    Handle(name, File.ReadAllText(work));
                    MoveReplacing(work, Path.Combine(Loaded, name));
                    loaded++;
                }
                catch (Exception ex)
                {
                    EvraTo_AtomStoreService.getReturnXML_XDocument(false, ex.Message, -1).Save(Path.Combine(Bad, Path.GetFileNameWithoutExtension(name) + "_errMsg.xml"));
                    MoveReplacing(work, Path.Combine(Bad, name));
                    rejected++;
                }
            }
            LoaderWorkerFileLogService.WriteStatusToFile($"przetworzono plików: {loaded}, odrzucono: {rejected}");
        }

        static void Handle(string name, string content)
        {
            string baseName = Path.GetFileNameWithoutExtension(name);
            if (name.EndsWith(".json"))
            {
                var task = JsonConvert.DeserializeObject<FileTask>(content);
                if (task == null || task.ObjectId <= 0)
                    throw new Exception("Brak obiektu do przetworzenia w zadaniu");
                Save(Path.Combine(Loaded, $"response_{baseName}.xml"), new XElement("Document", new XElement("ResultId", task.ObjectId)));
            }
            else if (name.StartsWith("DOC_") || name.StartsWith("WZMAG_"))
            {
                if (JsonConvert.DeserializeObject<ADocument>(content) == null)
                    throw new Exception("Brak dokumentu");
            }
            else
            {
                XElement root = XDocument.Parse(content).Root;
                if (name.StartsWith("kb_") && root.HasElements && !decimal.TryParse((string)root.Element("Amount"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _))
                    throw new Exception("Nieprawidłowa kwota dokumentu KB");
                else if (name.StartsWith("kb_"))
                    Save(Path.Combine(Loaded, $"response_{baseName}.xml"), new XElement("Documents",
                        new XElement("KbNo", root.HasElements ? $"KB/{Number("kb_")}/{DateTime.Now.Year}" : ""),
                        new XElement("Error", root.HasElements ? "" : "Pusty dokument KB")));
                else if (name.StartsWith("setSalesOrderPayment_"))
                    Save(Path.Combine(Loaded, $"response_{(string)root.Element("DocumentId")}.xml"), new XElement("Documents",
                        new XElement("KpNo", $"KP/{Number("setSalesOrderPayment_")}/{DateTime.Now.Year}"), new XElement("Error", "")));
                else if (name.StartsWith("pdfPrint_"))
                    WritePdf($"pdfPrint_{(string)root.Element("DocumentId")}.pdf", (string)root.Element("DocumentId"));
                else if (name.StartsWith("pdfRequest_"))
                    WritePdf($"{(string)root.Element("DocumentId")}.pdf", (string)root.Element("DocumentId"));
                else if (name.StartsWith("SaveArticle_") && string.IsNullOrWhiteSpace((string)root.Descendants("Code").FirstOrDefault()))
                    throw new Exception("Brak kodu towaru (Code)");
            }
        }

        /// <summary>
        /// Kolejny numer dokumentu: liczba wczytanych już plików o tym przedrostku, z bieżącym
        /// </summary>
        static int Number(string prefix) => Directory.GetFiles(Loaded, prefix + "*").Count(f => !Path.GetFileName(f).StartsWith("response_")) + 1;

        /// <summary>
        /// Przenosi plik, zastępując wcześniejszy o tej samej nazwie (np. kolejne pdfRequest_&lt;id&gt;.xml tego samego dokumentu)
        /// </summary>
        static void MoveReplacing(string source, string target)
        {
            File.Delete(target);
            File.Move(source, target);
        }

        static void Save(string path, XElement root) => new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(path);

        /// <summary>
        /// Jednostronicowy PDF z numerem dokumentu, jak wydruk Optimy
        /// </summary>
        static void WritePdf(string fileName, string documentId)
        {
            if (string.IsNullOrWhiteSpace(documentId))
                throw new Exception("Brak DocumentId");
            string text = $"BT /F1 18 Tf 72 720 Td (Dokument {documentId}) Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new int[objects.Length];
            for (int i = 0; i < objects.Length; i++)
            {
                offsets[i] = pdf.Length;
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            string target = Path.Combine(Settings.PrintPDFTempFolder, fileName);
            File.WriteAllText(target + ".part", pdf.ToString(), Encoding.ASCII);
            File.Move(target + ".part", target);
        }
    }
}
