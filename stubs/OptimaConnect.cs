// Stand-in for Optima's API session (TalderixOptimaConnect / FuturitiOptimaConnect, Optima itself is not
// available here). One class carries both names. The session reads the invoice from the stand-in database
// (src/App.config's SQL server, the database given at login) and writes the invoice XML Optima would export.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MySqlConnector;

namespace TalderixOptimaConnect
{
    public class TalderixOptimaConnectService
    {
        public static bool modul_KBP, modul_KB, modul_MAG_HANDEL, modul_HAP, modul_FA;

        protected string database;

        public void Login(string program, string login, string password, string database, string optimaPath, object parameters, bool withModules)
        {
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(database))
                throw new Exception("Optima: brak operatora lub bazy danych");
            this.database = database;
        }

        public void Logout()
        {
            database = null;
        }
    }
}

namespace FuturitiOptimaConnect
{
    public class FuturitiOptimaConnectService : TalderixOptimaConnect.TalderixOptimaConnectService
    {
        public string GenerateXMLFromXMLAndSalesInvoiceMain(int IdSerii, string xmlFileName, string xmlBasePath, Dictionary<int, string> towary,
            Dictionary<string, string> mappedUnits, string nr, string sciezkaPlikuIdo, object adres, object pslugaSprzedazy, object terminPlatnosci,
            bool canDeleteTransactions, string printerName, object paramsBy_Id_Kod_)
        {
            if (database == null)
                throw new Exception("Optima: sesja nie jest zalogowana");
            var s = QuataRel.SettingsMain.Default;
            var header = new DataTable();
            var items = new DataTable();
            using (var connection = new MySqlConnection($"Server={s.SQLServerName};UID={s.SQLUserID};PWD={s.SQLPassword};Database={database}"))
            {
                new MySqlDataAdapter($"SELECT TrN_NumerPelny, TrN_DataDok, Knt_Kod, TrN_RazemNetto, TrN_RazemBrutto FROM TraNag LEFT JOIN Kontrahenci ON Knt_KntId = TrN_PodID WHERE TrN_TrNID = {IdSerii}", connection).Fill(header);
                new MySqlDataAdapter($"SELECT TrE_TrEID, TrE_TwrKod, TrE_TwrNazwa, TrE_IloscJM, TrE_Jm, TrE_WartoscNettoWal, TrE_WartoscBruttoWal FROM TraElem WHERE TrE_TrNId = {IdSerii} ORDER BY TrE_Lp, TrE_TrEID", connection).Fill(items);
            }
            if (header.Rows.Count == 0)
                throw new Exception("Optima: brak faktury " + IdSerii);
            DataRow h = header.Rows[0];
            var invoice = new XElement("Invoice",
                new XElement("DocumentId", IdSerii),
                new XElement("DocumentNumber", h["TrN_NumerPelny"]),
                new XElement("Date", h["TrN_DataDok"] is DateTime d ? d.ToString("yyyy-MM-dd") : ""),
                new XElement("CustomerCode", h["Knt_Kod"]),
                new XElement("NetValue", h["TrN_RazemNetto"]),
                new XElement("GrossValue", h["TrN_RazemBrutto"]),
                new XElement("Items", items.AsEnumerable().Select(r => new XElement("Item",
                    new XAttribute("No", towary.TryGetValue(r.Field<int>("TrE_TrEID"), out string no) ? no : ""),
                    new XElement("Code", r["TrE_TwrKod"]),
                    new XElement("Name", r["TrE_TwrNazwa"]),
                    new XElement("Quantity", r["TrE_IloscJM"]),
                    new XElement("Unit", mappedUnits.TryGetValue(r["TrE_Jm"].ToString(), out string unit) ? unit : r["TrE_Jm"].ToString()),
                    new XElement("NetValue", r["TrE_WartoscNettoWal"]),
                    new XElement("GrossValue", r["TrE_WartoscBruttoWal"])))));
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), invoice);
            if (!string.IsNullOrWhiteSpace(sciezkaPlikuIdo))
            {
                Directory.CreateDirectory(sciezkaPlikuIdo);
                doc.Save(Path.Combine(sciezkaPlikuIdo, IdSerii + ".xml"));
            }
            return doc.Declaration + Environment.NewLine + doc;
        }
    }
}
