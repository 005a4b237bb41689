/*
 * Looks up, links and lists trade documents held in TraNag and its side tables (TraNagRelacje,
 * DokAtrybuty, TraElem, BnkZdarzenia) through the partial class's Query, Scalar and Execute
 * helpers, whose extra arguments fill @p0, @p1 and so on in order. Every status lookup hands a
 * deferred query to StatusOf, which reads the first row and turns the outcome into 1, -1 or -2.
 * Related walks one relation from a source document to its newest derived document of a given
 * type, and the order-to-invoice and order-to-receipt lookups chain it. The list and export
 * methods splice sort names, limits, id lists and constants into their SQL text, and several run a
 * second query keyed on ids from the first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EvraTo_AtomStore.Custom_Objects;

namespace EvraTo_AtomStore
{
    public partial class EvraTo_AtomStoreService
    {
        /// <summary>
        /// These values are compared with TrN_TypDokumentu. GetDocumentByWaybill repeats 302 and
        /// 305 as literals, so changing a value here does not reach that query. GetProFormaInvoices
        /// puts FS into its SQL text rather than binding it.
        /// </summary>
        const int FS = 302, PA = 305, WZ = 306, RO = 308, FPF = 320;

        /// <summary>
        /// Status dokumentu: TrN_Stan (2 w realizacji, 3 zrealizowany, 4 zamknięty), a gdy 0, TrN_Bufor (1 bufor, 0 zatwierdzony, -1 anulowany)
        /// </summary>
        const string StatusSql = "CASE WHEN n.TrN_Stan > 0 THEN n.TrN_Stan ELSE n.TrN_Bufor END";

        const string ByFileSql = "SELECT n.TrN_TrNID, n.TrN_PodID, " + StatusSql + @" AS Status FROM TraNag n
            JOIN DokAtrybuty ON DAt_TrNID = n.TrN_TrNID AND DAt_Kod = '" + FileNameAttributeCode + @"'
            WHERE DAt_WartoscTxt = @p0 AND (@p1 IS NULL OR n.TrN_TypDokumentu = @p1) ORDER BY n.TrN_TrNID DESC LIMIT 1";

        /// <summary>
        /// 1 znaleziony, -1 brak, -2 błąd
        /// </summary>
        int StatusOf(Func<DataTable> query, out int status, out int documentId, out int customerId, out string error)
        {
            // The outs are set before the try, so on -1 and -2 callers still get zeros and an
            // empty error.
            status = 0; documentId = 0; customerId = 0; error = string.Empty;
            try
            {
                // The query is a delegate, so a failure inside Query itself, such as a connection
                // or SQL error, lands in the catch below and becomes -2 instead of escaping.
                var table = query();
                // Only the first row is read; the file-name queries order by TrN_TrNID descending,
                // so for them this is the newest match.
                if (table.Rows.Count == 0)
                    return -1;
                DataRow row = table.Rows[0];
                documentId = Convert.ToInt32(row["TrN_TrNID"]);
                // A document without a customer (null TrN_PodID) reports customerId 0.
                customerId = row["TrN_PodID"] == DBNull.Value ? 0 : Convert.ToInt32(row["TrN_PodID"]);
                // Status follows StatusSql. TrN_Stan 3 gives 3, while TrN_Stan 0 with TrN_Bufor -1
                // gives -1. A database null here makes Convert.ToInt32 throw, and the call returns
                // -2.
                status = Convert.ToInt32(row["Status"]);
                return 1;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return -2;
            }
        }

        /// <summary>
        /// Searches only documents of type RO; the document and customer ids are discarded.
        /// </summary>
        public int getDocumentStatusByFileName(string file, out int status, out string error)
        {
            return StatusOf(() => Query(ByFileSql, file, RO), out status, out _, out _, out error);
        }

        /// <summary>
        /// With byGuid true the value is matched against TrN_GUID among RO documents instead of the
        /// file-name attribute. That GUID query has no ORDER BY, so if several rows match, StatusOf
        /// takes whichever comes first. Status is discarded; only the document id comes back.
        /// </summary>
        public int getDocumentStatusByFileName(string guid, out int documentId, bool byGuid, out string msg)
        {
            return StatusOf(() => byGuid
                ? Query("SELECT n.TrN_TrNID, n.TrN_PodID, " + StatusSql + " AS Status FROM TraNag n WHERE n.TrN_GUID = @p0 AND n.TrN_TypDokumentu = @p1", guid, RO)
                : Query(ByFileSql, guid, RO), out _, out documentId, out _, out msg);
        }

        /// <summary>
        /// The same file-name lookup restricted to type FS, returning the customer id instead of
        /// the document id.
        /// </summary>
        public int getInvoiceStatusByFileName(string file, out int status, out int customerId, out string error)
        {
            return StatusOf(() => Query(ByFileSql, file, FS), out status, out _, out customerId, out error);
        }

        public int getTraNagStatusByFileName(string file, int? documentType, out int status, out int documentId, out string error)
        {
            return StatusOf(() => Query(ByFileSql, file, documentType), out status, out documentId, out _, out error);
        }

        /// <summary>
        /// The file-name attribute sits on the source document (TrR_TrNId), and the row returned is
        /// the newest related document of type WZ. For example, an order carrying the file with WZ
        /// 41 and 45 created from it returns 45.
        /// </summary>
        public int getWZStatusByOrderSalesFileName(string orderFile, out int status, out int documentId, out string error)
        {
            return StatusOf(() => Query("SELECT n.TrN_TrNID, n.TrN_PodID, " + StatusSql + @" AS Status FROM TraNag n
                JOIN TraNagRelacje ON TrR_RelTrNId = n.TrN_TrNID
                JOIN DokAtrybuty ON DAt_TrNID = TrR_TrNId AND DAt_Kod = '" + FileNameAttributeCode + @"'
                WHERE DAt_WartoscTxt = @p0 AND n.TrN_TypDokumentu = @p1 ORDER BY n.TrN_TrNID DESC LIMIT 1", orderFile, WZ),
                out status, out documentId, out _, out error);
        }

        /// <summary>
        /// The error message is discarded, so a -2 result carries no reason.
        /// </summary>
        public int getTraNagStatusById(int documentId, int? documentType, out int status)
        {
            return StatusOf(() => Query("SELECT n.TrN_TrNID, n.TrN_PodID, " + StatusSql + " AS Status FROM TraNag n WHERE n.TrN_TrNID = @p0 AND (@p1 IS NULL OR n.TrN_TypDokumentu = @p1)",
                documentId, documentType), out status, out _, out _, out _);
        }

        public bool TraNagDocumentExists(int documentId, int? documentType)
        {
            // As in the status queries, a null documentType matches any type.
            return Scalar("SELECT 1 FROM TraNag WHERE TrN_TrNID = @p0 AND (@p1 IS NULL OR TrN_TypDokumentu = @p1)", documentId, documentType) != null;
        }

        public bool invoiceExists(int documentId) => TraNagDocumentExists(documentId, FS);

        /// <summary>
        /// Dokument typu documentType powstały z dokumentu documentId
        /// </summary>
        int? Related(int documentId, int documentType)
        {
            // Follows TraNagRelacje from the source TrR_TrNId to the derived TrR_RelTrNId and
            // keeps the highest id of the wanted type. Only one relation level is walked.
            object id = Scalar(@"SELECT r.TrN_TrNID FROM TraNagRelacje JOIN TraNag r ON r.TrN_TrNID = TrR_RelTrNId
                WHERE TrR_TrNId = @p0 AND r.TrN_TypDokumentu = @p1 ORDER BY r.TrN_TrNID DESC LIMIT 1", documentId, documentType);
            // Convert.ToInt32 accepts whatever numeric type the scalar arrives as; no row yields
            // null.
            return id == null ? null : (int?)Convert.ToInt32(id);
        }

        /// <summary>
        /// -1 stands for no WZ created from the order.
        /// </summary>
        public int getExternalReleaseIdBySalesOrderId(int orderId) => Related(orderId, WZ) ?? -1;

        public int? GetFSIdByRO(int orderId) => Related(orderId, FS);

        /// <summary>
        /// Two hops: from the order to its newest WZ, then from that WZ to its newest FS. For
        /// example, order 10 → WZ 11 → FS 12 returns 12; an order without a WZ gives null.
        /// </summary>
        public int? GetFSIdByRO2(int orderId)
        {
            int? wz = Related(orderId, WZ);
            return wz.HasValue ? Related(wz.Value, FS) : null;
        }

        public int? GetPAIdByRO(int orderId)
        {
            int? wz = Related(orderId, WZ);
            // A PA created directly from the order wins. Only when none exists is the PA made from
            // the order's newest WZ used.
            return Related(orderId, PA) ?? (wz.HasValue ? Related(wz.Value, PA) : null);
        }

        public int GetInvoiceIdBySalesOrderGuid(string guid)
        {
            // The codes are -4 when no RO has this GUID, and -5 when neither a direct FS nor an FS
            // via WZ exists. If several orders share the GUID, the newest is used.
            object order = Scalar("SELECT TrN_TrNID FROM TraNag WHERE TrN_GUID = @p0 AND TrN_TypDokumentu = @p1 ORDER BY TrN_TrNID DESC LIMIT 1", guid, RO);
            if (order == null)
                return -4;
            int orderId = Convert.ToInt32(order);
            // The direct order-to-invoice relation is tried before the route through WZ.
            return GetFSIdByRO(orderId) ?? GetFSIdByRO2(orderId) ?? -5;
        }

        public string GetWaybillFromDocument(long documentId)
        {
            // The as cast gives null both for a missing document and for a database null.
            return Scalar("SELECT TrN_ListPrzewozowy FROM TraNag WHERE TrN_TrNID = @p0", documentId) as string;
        }

        public int? GetDocumentByWaybill(string waybill, CourierType courierType)
        {
            // IN (302, 305) evaluates to 1 or 0, so DESC puts documents of those types (the values
            // of FS and PA) first, then the newest id. For example, a waybill stored on RO 50 and
            // FS 40 returns 40.
            object id = Scalar("SELECT TrN_TrNID FROM TraNag WHERE TrN_ListPrzewozowy = @p0 ORDER BY TrN_TypDokumentu IN (302, 305) DESC, TrN_TrNID DESC LIMIT 1", waybill);
            return id == null ? null : (int?)Convert.ToInt32(id);
        }

        /// <summary>
        /// 1 dodano lub zmieniono, -1 brak dokumentu, -2 brak definicji atrybutu
        /// </summary>
        public int AddAtrToDoc(int documentId, string code, string value)
        {
            // The steps are ordered: the document must exist (-1), then the attribute definition
            // (-2), and only then is anything written.
            if (!TraNagDocumentExists(documentId, null))
                return -1;
            object definition = Scalar("SELECT DeA_DeAId FROM DefAtrybuty WHERE DeA_Kod = @p0", code);
            if (definition == null)
                return -2;
            // The update runs first so an existing attribute keeps a single row. The insert, with
            // the definition id as @p3, runs only when the update reports zero rows changed.
            if (Execute("UPDATE DokAtrybuty SET DAt_WartoscTxt = @p2 WHERE DAt_TrNID = @p0 AND DAt_Kod = @p1", documentId, code, value) == 0)
                Execute("INSERT INTO DokAtrybuty (DAt_TrNID, DAt_DeAId, DAt_Kod, DAt_WartoscTxt) VALUES (@p0, @p3, @p1, @p2)", documentId, code, value, definition);
            return 1;
        }

        public void SetWaybillOnOrder(long orderId, string value, string attributeCode, bool setWaybillOnDocument)
        {
            // In the default unchecked context this cast wraps an id above int.MaxValue to another
            // value, while the waybill update below binds the full long.
            int result = AddAtrToDoc((int)orderId, attributeCode, value);
            // AddAtrToDoc's failure codes become exceptions here, and its 1 falls through.
            if (result == -1)
                throw new Exception($"Brak dokumentu o id {orderId}");
            if (result == -2)
                throw new Exception($"Brak atrybutu o kodzie '{attributeCode}'");
            // Runs only after the attribute is stored. It writes the waybill on the order and on
            // each document created directly from it, one relation level deep.
            if (setWaybillOnDocument)
                Execute("UPDATE TraNag SET TrN_ListPrzewozowy = @p1 WHERE TrN_TrNID = @p0 OR TrN_TrNID IN (SELECT TrR_RelTrNId FROM TraNagRelacje WHERE TrR_TrNId = @p0)", orderId, value);
        }

        public DataTable GetDocument(int documentId)
        {
            // The LEFT JOIN keeps a document without a customer, with a null CustomerCode; an
            // unknown id gives an empty table.
            return Query(@"SELECT Knt_Kod AS CustomerCode, TrN_PodID AS CustomerId, TrN_TS_Zal AS DateCreated, TrN_DataOpe AS DateOperation,
                TrN_DataWys AS DateIssue, TrN_TrNID AS DocumentId, TrN_NumerPelny AS DocumentNumber, TrN_TypDokumentu AS DocumentTypeId,
                TrN_RazemBrutto AS GrossValue, TrN_RazemNetto AS NetValue
                FROM TraNag LEFT JOIN Kontrahenci ON Knt_KntId = TrN_PodID WHERE TrN_TrNID = @p0", documentId);
        }

        public DataTable GetDocumentAttributeList(int documentId)
        {
            return Query("SELECT DAt_Kod AS Code, DAt_WartoscTxt AS Value FROM DokAtrybuty WHERE DAt_TrNID = @p0 ORDER BY DAt_DAtID", documentId);
        }

        public Dictionary<string, string> GetAttributes(int documentId)
        {
            // Rows come in DAt_DAtID order, so for a code stored twice Last() keeps the later row:
            // ids 5 and 9 give the value from 9. A null code would make ToDictionary throw.
            return GetDocumentAttributeList(documentId).AsEnumerable().GroupBy(r => r.Field<string>("Code")).ToDictionary(g => g.Key, g => g.Last().Field<string>("Value"));
        }

        public Dictionary<string, string> GetDocumentItemsAtr(int itemId)
        {
            // Item attributes follow the same rule: duplicates resolve to the row with the highest
            // TrA_TrAId.
            return Query("SELECT TrA_Kod, TrA_Wartosc FROM TrEAtrybuty WHERE TrA_TrEId = @p0 ORDER BY TrA_TrAId", itemId)
                .AsEnumerable().GroupBy(r => r.Field<string>("TrA_Kod")).ToDictionary(g => g.Key, g => g.Last().Field<string>("TrA_Wartosc"));
        }

        public DataTable getDocumentElementsbyId(int documentId)
        {
            // Items come in position order (TrE_Lp), with ties broken by id.
            return Query("SELECT TrE_TrEID FROM TraElem WHERE TrE_TrNId = @p0 ORDER BY TrE_Lp, TrE_TrEID", documentId);
        }

        public DataTable GetDocumentItems(int documentId)
        {
            // The join repeats the document's TrN_TypNB on each item row.
            return Query(@"SELECT TrE_TrEID, TrE_TrNId, TrE_TwrKod, TrE_IloscJM, TrE_Jm, TrN_TypNB, TrE_WartoscNettoWal, TrE_WartoscBruttoWal, TrE_Stawka
                FROM TraElem JOIN TraNag ON TrN_TrNID = TrE_TrNId WHERE TrE_TrNId = @p0 ORDER BY TrE_Lp, TrE_TrEID", documentId);
        }

        /// <summary>
        /// Whitelist of result aliases accepted for ORDER BY. The sort name is spliced into SQL
        /// text, so only these names reach it.
        /// </summary>
        static readonly string[] DocumentListColumns = { "Id", "Date", "NumberString", "TotalAmount", "ToPay", "SettlementDate", "LastModification", "CustomerCode", "CustomerName", "StateId" };

        public DataTable GetDocumentsList(int? top, int? customerId, DateTime? date, string sortBy, bool desc, string methodName, out DataTable tableForeign)
        {
            // The checks run in order, so a name containing both SalesOrder and SalesInvoice picks
            // RO, and a name with neither picks PA. A null methodName throws.
            int type = methodName.Contains("SalesOrder") ? RO : methodName.Contains("SalesInvoice") ? FS : PA;
            // sortBy is trimmed and matched ignoring case, so " totalamount " becomes TotalAmount;
            // null or an unknown name falls back to Date.
            string sort = DocumentListColumns.FirstOrDefault(c => c.Equals(sortBy?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Date";
            string order = desc ? "DESC" : "ASC";
            // ToPay sums the open amounts and is null for a document with no BnkZdarzenia rows.
            // AfterDeadline is 1 only when the due date is before today and some payment is still
            // open. Id as a second key in the same direction keeps rows with equal sort values in
            // a fixed order under LIMIT.
            var table = Query(@"SELECT n.TrN_TrNID AS Id, n.TrN_GUID AS Guid, n.TrN_TypDokumentu AS DocumentType, n.TrN_NumerPelny AS NumberString,
                n.TrN_DataDok AS Date, n.TrN_RazemBrutto AS TotalAmount,
                (SELECT SUM(BZd_Kwota - BZd_KwotaRoz) FROM BnkZdarzenia WHERE BZd_DokumentID = n.TrN_TrNID) AS ToPay,
                n.TrN_Termin AS SettlementDate, n.TrN_Waluta AS Currency,
                (SELECT MAX(BZd_DataRoz) FROM BnkZdarzenia WHERE BZd_DokumentID = n.TrN_TrNID) AS PaymentDate, FPl_Nazwa AS PaymentFormName,
                CASE WHEN n.TrN_Termin < CURDATE() AND EXISTS (SELECT 1 FROM BnkZdarzenia WHERE BZd_DokumentID = n.TrN_TrNID AND BZd_Kwota > BZd_KwotaRoz) THEN 1 ELSE 0 END AS AfterDeadline,
                n.TrN_ListPrzewozowy AS Waybill, n.TrN_NumerObcy AS ForeignNumber,
                CASE " + StatusSql + @" WHEN 1 THEN 'bufor' WHEN 0 THEN 'zatwierdzony' WHEN -1 THEN 'anulowany' WHEN 2 THEN 'w realizacji'
                    WHEN 3 THEN 'zrealizowano' WHEN 4 THEN 'zamknięto' END AS State, " + StatusSql + @" AS StateId,
                n.TrN_TS_Mod AS LastModification, n.TrN_PodID AS CustomerId, Knt_Kod AS CustomerCode, Knt_Nazwa1 AS CustomerName
                FROM TraNag n LEFT JOIN Kontrahenci ON Knt_KntId = n.TrN_PodID LEFT JOIN FormyPlatnosci ON FPl_FPlId = n.TrN_FPlId
                WHERE n.TrN_TypDokumentu = @p0 AND (@p1 IS NULL OR n.TrN_PodID = @p1) AND (@p2 IS NULL OR n.TrN_DataDok >= @p2)
                ORDER BY " + sort + " " + order + ", Id " + order + (top.HasValue ? " LIMIT " + top.Value : ""), type, customerId, date);
            // For each listed Id, returns the RO-type documents it was created from, keyed by the
            // derived Id (TrR_RelTrNId).
            tableForeign = Query(@"SELECT TrR_RelTrNId AS Id, o.TrN_TypDokumentu AS DocumentType, o.TrN_NumerPelny AS NumberString
                FROM TraNagRelacje JOIN TraNag o ON o.TrN_TrNID = TrR_TrNId AND o.TrN_TypDokumentu = @p0
                WHERE TrR_RelTrNId IN (" + InList(table.AsEnumerable().Select(r => r.Field<int>("Id"))) + ")", RO);
            return table;
        }

        /// <summary>
        /// {0} is the Kontrahenci alias and {1} the prefix for the result names, so ("k",
        /// "Customer") yields k.Knt_Kod AS CustomerCode and so on.
        /// </summary>
        const string CustomerColumnsSql = @"{0}.Knt_Kod AS {1}Code, {0}.Knt_Nazwa1 AS {1}Name1, {0}.Knt_Nazwa2 AS {1}Name2, {0}.Knt_Nazwa3 AS {1}Name3,
            {0}.Knt_Nip AS {1}NIP, {0}.Knt_NipKraj AS {1}NIPPrefix, {0}.Knt_Miasto AS {1}City, {0}.Knt_KodPocztowy AS {1}ZipCode,
            {0}.Knt_Ulica AS {1}Street, {0}.Knt_Adres2 AS {1}Address2, {0}.Knt_Fax AS {1}Fax, {0}.Knt_Telefon1 AS {1}PhoneNumber1,
            {0}.Knt_Telefon2 AS {1}PhoneNumber2, {0}.Knt_TelefonSms AS {1}GSM, {0}.Knt_Email AS {1}Email, {0}.Knt_Kraj AS {1}Country";

        public DataTable GetSalesOrderDocument(DateTime? dateFrom, int? top, bool excludeAtomStore)
        {
            // True when the order carries the file-name attribute. It serves both as a filter and
            // as the DocumentFromNet column.
            const string fromNet = "EXISTS (SELECT 1 FROM DokAtrybuty WHERE DAt_TrNID = n.TrN_TrNID AND DAt_Kod = '" + FileNameAttributeCode + "')";
            // Ids are chosen first so that top limits documents, not item rows. dateFrom filters
            // on modification time, and excludeAtomStore false binds as 0 and keeps every order.
            var ids = Query("SELECT n.TrN_TrNID FROM TraNag n WHERE n.TrN_TypDokumentu = @p0 AND (@p1 IS NULL OR n.TrN_TS_Mod >= @p1) AND (@p2 = 0 OR NOT " + fromNet + ")" +
                " ORDER BY n.TrN_TrNID DESC" + (top.HasValue ? " LIMIT " + top.Value : ""), RO, dateFrom, excludeAtomStore).AsEnumerable().Select(r => r.Field<int>(0));
            // Returns one row per item, with the document and both customer blocks repeated; the
            // LEFT JOIN on TraElem still gives one row for an order without items. VatGroup rounds
            // the rate and makes it text, so 23.00 gives "23".
            var table = Query(@"SELECT n.TrN_TrNID AS DocumentId, n.TrN_TypDokumentu AS DocumentTypeId, n.TrN_NumerPelny AS DocumentNumber,
                n.TrN_NumerObcy AS ForeignNumber, n.TrN_DataWys AS DateIssue, n.TrN_Opis AS Description, n.TrN_SposobDostawy AS DeliveryType,
                FPl_Nazwa AS PaymentType, " + fromNet + @" AS DocumentFromNet, n.TrN_Seria AS DocumentSerial,
                " + string.Format(CustomerColumnsSql, "k", "Customer") + @", 1 - k.Knt_Finalny AS CustomerBusinessEntity,
                " + string.Format(CustomerColumnsSql, "o", "CustomerRecipient") + @",
                TrE_TwrKod AS ArticleCode, Twr_EAN AS ArticleEan, TrE_TwrId AS ArticleId, TrE_TwrNazwa AS ArticleName, TrE_IloscJM AS Quantity,
                TrE_Jm AS Unit, CAST(ROUND(TrE_Stawka) AS CHAR) AS VatGroup, TrE_Stawka AS VatValue, n.TrN_TypNB AS VatType,
                n.TrN_Waluta AS CurrencyCode, TrE_Cena AS Price, TrE_Opis AS ItemDescription
                FROM TraNag n LEFT JOIN Kontrahenci k ON k.Knt_KntId = n.TrN_PodID LEFT JOIN Kontrahenci o ON o.Knt_KntId = n.TrN_OdbID
                LEFT JOIN FormyPlatnosci ON FPl_FPlId = n.TrN_FPlId LEFT JOIN TraElem ON TrE_TrNId = n.TrN_TrNID LEFT JOIN Towary ON Twr_TwrId = TrE_TwrId
                WHERE n.TrN_TrNID IN (" + InList(ids) + ") ORDER BY n.TrN_TrNID DESC, TrE_Lp, TrE_TrEID");
            // DocumentFromNet (0 or 1) and CustomerBusinessEntity (1 - Knt_Finalny, so a final
            // customer's 1 becomes 0) are handed to Retype with typeof(bool).
            return Retype(table, typeof(bool), "DocumentFromNet", "CustomerBusinessEntity");
        }

        public DataTable GetCorrections(DateTime? dateFrom, int? top)
        {
            // A correction is a document whose TrN_ZwrId points to another, and the inner join
            // drops documents without one. FGUID is the corrected document's GUID. Ascending
            // modification order means top takes the earliest changes after dateFrom.
            return Query(@"SELECT k.TrN_TrNID AS DocumentId, f.TrN_GUID AS FGUID, k.TrN_TS_Mod AS LastModification
                FROM TraNag k JOIN TraNag f ON f.TrN_TrNID = k.TrN_ZwrId WHERE (@p0 IS NULL OR k.TrN_TS_Mod >= @p0)
                ORDER BY k.TrN_TS_Mod, k.TrN_TrNID" + (top.HasValue ? " LIMIT " + top.Value : ""), dateFrom);
        }

        /// <summary>
        /// status: 0 wszystkie, 1 w buforze, 2 zatwierdzone; condition: 0 wszystkie, 1 bez faktury, 2 z fakturą, 3 powiązane z OBD
        /// </summary>
        public DataTable GetProFormaInvoices(DateTime dateFrom, DateTime dateTo, int status, int condition)
        {
            // The array is indexed by condition, so a value outside 0..3 throws
            // IndexOutOfRangeException. Entries 1 and 2 get the invoice subquery through {0}; the
            // others have no placeholder.
            string[] conditions = { "1 = 1", "NOT EXISTS ({0})", "EXISTS ({0})", "EXISTS (SELECT 1 FROM DokRelacje WHERE DoR_TrNID = n.TrN_TrNID)" };
            // An invoice here is a document of type FS created from the pro forma through
            // TraNagRelacje.
            string invoice = "SELECT 1 FROM TraNagRelacje JOIN TraNag f ON f.TrN_TrNID = TrR_RelTrNId AND f.TrN_TypDokumentu = " + FS + " WHERE TrR_TrNId = n.TrN_TrNID";
            // The status test maps 1 to TrN_Bufor = 1 and 2 to TrN_Bufor = 0, and 0 skips the
            // test. BETWEEN includes both dateFrom and dateTo.
            return Query(@"SELECT n.TrN_TrNID, n.TrN_NumerPelny, n.TrN_Bufor, n.TrN_DataDok, Knt_Kod, Knt_Nazwa1, n.TrN_RazemNetto
                FROM TraNag n LEFT JOIN Kontrahenci ON Knt_KntId = n.TrN_PodID
                WHERE n.TrN_TypDokumentu = @p0 AND n.TrN_DataDok BETWEEN @p1 AND @p2 AND (@p3 = 0 OR n.TrN_Bufor = 2 - @p3) AND "
                + string.Format(conditions[condition], invoice) + " ORDER BY n.TrN_DataDok, n.TrN_TrNID", FPF, dateFrom, dateTo, status);
        }

        public DataTable GetProFormaInvoicesAtr(int documentId)
        {
            return Query("SELECT DAt_Kod, DAt_WartoscTxt FROM DokAtrybuty WHERE DAt_TrNID = @p0 ORDER BY DAt_DAtID", documentId);
        }

        public void checkRelationProFormaObd(int documentId, out int? obdId, out string customer, out string fullName)
        {
            // All outs stay null when the id is not a document of type FPF.
            obdId = null; customer = null; fullName = null;
            // The LEFT JOIN keeps a pro forma without any DokRelacje row, giving a null obdId.
            // With several relations, the highest DoR_DoRId wins.
            var table = Query(@"SELECT TrN_NumerPelny, Knt_Kod, DoR_DoNID FROM TraNag LEFT JOIN Kontrahenci ON Knt_KntId = TrN_PodID
                LEFT JOIN DokRelacje ON DoR_TrNID = TrN_TrNID WHERE TrN_TrNID = @p0 AND TrN_TypDokumentu = @p1 ORDER BY DoR_DoRId DESC LIMIT 1", documentId, FPF);
            if (table.Rows.Count == 0)
                return;
            DataRow row = table.Rows[0];
            // The as cast gives null for database nulls.
            fullName = row["TrN_NumerPelny"] as string;
            customer = row["Knt_Kod"] as string;
            obdId = row["DoR_DoNID"] == DBNull.Value ? null : (int?)Convert.ToInt32(row["DoR_DoNID"]);
        }

        public DataTable getAttachIDFromFPF(int? obdId)
        {
            // Returns the files linked to document obdId, in link order. A null obdId binds as
            // NULL, and DoZ_DoNID = NULL matches no row.
            return Query("SELECT DAB_DABId AS FileId, DAB_Nazwa AS FileName FROM DokZalaczniki JOIN DaneBinarne ON DAB_DABId = DoZ_DABID WHERE DoZ_DoNID = @p0 ORDER BY DoZ_DoZId", obdId);
        }
    }
}
