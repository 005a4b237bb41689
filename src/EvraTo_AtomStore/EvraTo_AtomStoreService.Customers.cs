/*
 * Customer queries over Kontrahenci and the settlement table BnkZdarzenia, and their conversion to
 * XML. CustomerSql is a shared column list with aliases; getCustomerList and Customers append
 * their own WHERE clauses to it, and RowsToXml uses those aliases as element names. Filters are
 * positional @p parameters, each switched off when its value is null. Settlement queries treat
 * BZd_Kwota - BZd_KwotaRoz as the amount still outstanding.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace EvraTo_AtomStore
{
    public partial class EvraTo_AtomStoreService
    {
        /// <summary>
        /// The trailing space is needed because callers append the WHERE clause directly.
        /// </summary>
        const string CustomerSql = @"SELECT Knt_KntId AS CustomerId, Knt_Kod AS CustomerCode, Knt_Nazwa1 AS Name1, Knt_Nazwa2 AS Name2, Knt_Nazwa3 AS Name3,
            Knt_Nip AS NIP, Knt_NipKraj AS NIPPrefix, Knt_Kraj AS Country, Knt_Miasto AS City, Knt_KodPocztowy AS ZipCode, Knt_Ulica AS Street,
            Knt_Adres2 AS Address2, Knt_Telefon1 AS Phone1, Knt_Telefon2 AS Phone2, Knt_TelefonSms AS GSM, Knt_Fax AS Fax, Knt_Email AS Email,
            Knt_Grupa AS CustomerGroup, Knt_Archiwalny AS Archival, Knt_TS_Mod AS LastModification FROM Kontrahenci ";

        public DataTable getCustomerList(string nip, string code, int? id, string email)
        {
            // The tax number is compared as digits only on both sides, so an input of
            // "526-000-12-34" becomes "5260001234" and matches a stored "526 000 12 34".
            return Query(CustomerSql + @"WHERE (@p0 IS NULL OR REGEXP_REPLACE(Knt_Nip, '[^0-9]', '') = @p0) AND (@p1 IS NULL OR Knt_Kod = @p1)
                AND (@p2 IS NULL OR Knt_KntId = @p2) AND (@p3 IS NULL OR Knt_Email = @p3) ORDER BY Knt_KntId",
                nip == null ? null : getOnlyNumbers(nip), code, id, email);
        }

        public int? getCustomerId(string nip, string code, int? id)
        {
            var customers = getCustomerList(nip, code, id, null);
            // When several customers match, the one with the lowest Knt_KntId is returned.
            return customers.Rows.Count > 0 ? (int?)customers.Rows[0].Field<int>("CustomerId") : null;
        }

        public DataTable getCustomerAttributes(int customerId)
        {
            return Query("SELECT DeA_Kod AS Code, KnA_WartoscTxt AS Value FROM KntAtrybuty JOIN DefAtrybuty ON DeA_DeAId = KnA_DeAId WHERE KnA_PodmiotId = @p0 ORDER BY KnA_KnAId", customerId);
        }

        public DataTable getCustomerAccounts(int customerId)
        {
            return Query("SELECT Rac_Numer AS Number, Rac_Bank AS Bank, Rac_Domyslny AS IsDefault FROM Rachunki WHERE Rac_PodmiotId = @p0 ORDER BY Rac_RacId", customerId);
        }

        public XDocument DataTableToCustomerXml(DataTable customers, DataTable attributes, DataTable accounts)
        {
            // Only the first customer row is used.
            var doc = RowsToXml("Customers", "Customer", customers.AsEnumerable().Take(1));
            var customer = doc.Root.Element("Customer");
            // Attributes and bank accounts are nested inside the customer element; only their
            // roots are taken, without declarations.
            customer.Add(RowsToXml("Attributes", "Attribute", attributes.AsEnumerable()).Root,
                RowsToXml("BankAccounts", "BankAccount", accounts.AsEnumerable()).Root);
            // Because customer already sits under Customers, the new document gets a copy of it,
            // and the result's root is Customer rather than a Customers wrapper.
            return new XDocument(doc.Declaration, customer);
        }

        DataTable Customers(string group, bool subGroup, DateTime? updateDate, bool? isArchive)
        {
            // A blank group keeps every customer. Otherwise the group must match exactly or, when
            // @p1 is true, start with it: "A" with subgroups matches "A", "AB" and "A/1". A null
            // isArchive keeps both archived and active customers.
            return Query(CustomerSql + @"WHERE (COALESCE(@p0, '') = '' OR Knt_Grupa = @p0 OR (@p1 AND Knt_Grupa LIKE CONCAT(@p0, '%')))
                AND (@p2 IS NULL OR Knt_TS_Mod >= @p2) AND (@p3 IS NULL OR Knt_Archiwalny = @p3) ORDER BY Knt_KntId", group, subGroup, updateDate, isArchive);
        }

        /// <summary>
        /// Only an exact group match applies here.
        /// </summary>
        public DataTable GetCustomers(string group, DateTime? updateDate, bool? isArchive) => Customers(group, false, updateDate, isArchive);

        public XDocument DataTableToCustomerListXml(DataTable customers) => RowsToXml("Customers", "Customer", customers.AsEnumerable());

        public void generateCustomerListXML(string path, DateTime? lastSync, string group, bool subGroup, int maxItems)
        {
            // Archived customers are always excluded. lastSync is an inclusive lower bound on the
            // modification time.
            WritePackages(path, Customers(group, subGroup, lastSync, false).AsEnumerable().ToList(), maxItems,
                (file, rows) => RowsToXml("Customers", "Customer", rows).Save(file));
        }

        public DataTable GetCustomerHistory(int customerId, DateTime? date, bool withOrders)
        {
            // The inner join returns nothing for a customer with no documents. The types are 302
            // and 305, plus 308 when withOrders is set. Zaleglosc is the unpaid remainder of
            // settlement events due before today, newest documents first.
            return Query(@"SELECT Knt_KntId AS Pod_PodId, Knt_Kod AS KntKod, Knt_LimitFlag, Knt_LimitKredytu AS LimitKredytowy,
                TrN_TrNID, TrN_NumerPelny AS NumerPelny, TrN_RazemNetto AS WartoscNetto, TrN_RazemVAT AS WartoscVAT, TrN_RazemBrutto AS WartoscBrutto,
                COALESCE((SELECT SUM(BZd_Kwota - BZd_KwotaRoz) FROM BnkZdarzenia WHERE BZd_DokumentID = TrN_TrNID AND BZd_Termin < CURDATE()), 0.00) AS Zaleglosc
                FROM Kontrahenci JOIN TraNag ON TrN_PodID = Knt_KntId AND (TrN_TypDokumentu IN (302, 305) OR (@p2 AND TrN_TypDokumentu = 308))
                WHERE Knt_KntId = @p0 AND (@p1 IS NULL OR TrN_DataDok >= @p1) ORDER BY TrN_DataDok DESC, TrN_TrNID DESC", customerId, date, withOrders);
        }

        public DataTable GetCustomerLimit(int customerId)
        {
            // Only events with direction 1 are counted. The aggregate always returns one row, and
            // the COALESCE gives 0.00 instead of NULL when there are no events.
            return Query(@"SELECT COALESCE(SUM(BZd_Kwota - BZd_KwotaRoz), 0.00) AS limit_used,
                COALESCE(SUM(CASE WHEN BZd_Termin < CURDATE() THEN BZd_Kwota - BZd_KwotaRoz ELSE 0.00 END), 0.00) AS overdue
                FROM BnkZdarzenia WHERE BZd_PodmiotID = @p0 AND BZd_Kierunek = 1", customerId);
        }

        public DataTable GetCustomerBalance(int customerId)
        {
            // Only open items are listed. The remainder lands in kwota_wn for direction 1 and in
            // kwota_ma for direction -1; any other direction shows zero in both.
            return Query(@"SELECT BZd_DokumentID AS RS_DokumentId, BZd_Numer AS RS_Numer, BZd_Kwota AS RS_Kwota,
                CASE WHEN BZd_Kierunek = 1 THEN BZd_Kwota - BZd_KwotaRoz ELSE 0.00 END AS kwota_wn,
                CASE WHEN BZd_Kierunek = -1 THEN BZd_Kwota - BZd_KwotaRoz ELSE 0.00 END AS kwota_ma
                FROM BnkZdarzenia WHERE BZd_PodmiotID = @p0 AND BZd_Kwota > BZd_KwotaRoz ORDER BY BZd_Termin, BZd_BZdID", customerId);
        }

        public DataTable getCustomerSettlements(int? customerId)
        {
            // A null customerId lists every customer. The LEFT JOIN keeps settlements with no
            // matching customer, whose CustomerCode is then null.
            return Query(@"SELECT BZd_BZdID AS SettlementId, BZd_DokumentID AS DocumentId, BZd_Numer AS DocumentNumber, BZd_PodmiotID AS CustomerId,
                Knt_Kod AS CustomerCode, BZd_Kierunek AS Direction, BZd_Kwota AS Amount, BZd_Kwota - BZd_KwotaRoz AS ToPay, BZd_Termin AS DueDate
                FROM BnkZdarzenia LEFT JOIN Kontrahenci ON Knt_KntId = BZd_PodmiotID
                WHERE BZd_Kwota > BZd_KwotaRoz AND (@p0 IS NULL OR BZd_PodmiotID = @p0) ORDER BY BZd_Termin, BZd_BZdID", customerId);
        }

        public XDocument dataTableToSettlementsListXml(DataTable settlements) => RowsToXml("Settlements", "Settlement", settlements.AsEnumerable());
    }
}
