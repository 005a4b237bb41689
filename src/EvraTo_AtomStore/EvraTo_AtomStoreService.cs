/*
 * This core part of the partial service holds two connection strings, for the company database and
 * the configuration database on the same server. Query, Scalar, Execute and ConfigId each open a
 * new MySqlConnector connection per call and bind arguments by position as @p0, @p1 and so on. It
 * also supplies shared helpers used by the other parts: InList for SQL IN lists, WritePackages and
 * PackagePath for splitting output into numbered files, RowsToXml and Text for turning rows into
 * XML, and builders for XML and AResponse replies. Calls share no connection or transaction; the
 * only state is the two strings and the static CustomerMode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EvraTo_AtomStore.Custom_Objects;
using MySqlConnector;

namespace EvraTo_AtomStore
{
    /// <summary>
    /// Dostęp do bazy Optimy (firmowej i konfiguracyjnej) oraz generatory XML/JSON usługi
    /// </summary>
    public partial class EvraTo_AtomStoreService
    {
        public enum CustomerModes { STANDARD, BELMETIA }

        /// <summary>
        /// Static, so setting it affects every instance; it starts as STANDARD.
        /// </summary>
        public static CustomerModes CustomerMode = CustomerModes.STANDARD;

        /// <summary>
        /// Kod atrybutu dokumentu, w którym loader zapisuje nazwę pliku, z którego dokument wczytano
        /// </summary>
        const string FileNameAttributeCode = "ATOM_PLIK";

        readonly string connectionString;
        readonly string configConnectionString;

        public EvraTo_AtomStoreService(string server, string user, string password, string database, bool trusted, string configDatabase)
        {
            // MariaDB nie ma logowania zintegrowanego z Windows: zawsze użytkownik i hasło
            connectionString = string.Format("Server={0};UID={1};PWD={2};Database={3}", server, user, password, database);
            // Same server and credentials as the company database; only the database name differs.
            configConnectionString = string.Format("Server={0};UID={1};PWD={2};Database={3}", server, user, password, configDatabase);
        }

        #region SQL

        static MySqlCommand Command(MySqlConnection connection, string sql, object[] args)
        {
            var command = new MySqlCommand(sql, connection);
            // Arguments are named by position, so args[0] becomes @p0. null is sent as DBNull,
            // which is what makes the "@pN IS NULL" tests in the queries switch a filter off.
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return command;
        }

        static DataTable Fill(string cs, string sql, object[] args)
        {
            using (var connection = new MySqlConnection(cs))
            using (var command = Command(connection, sql, args))
            {
                var table = new DataTable();
                // The adapter opens and closes the connection itself, which is why Fill has no
                // explicit Open.
                new MySqlDataAdapter(command).Fill(table);
                return table;
            }
        }

        DataTable Query(string sql, params object[] args) => Fill(connectionString, sql, args);

        object Scalar(string sql, params object[] args)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = Command(connection, sql, args))
            {
                connection.Open();
                object value = command.ExecuteScalar();
                // Both no row (where ExecuteScalar returns null) and a NULL value come back as
                // null.
                return value == DBNull.Value ? null : value;
            }
        }

        int? ConfigId(string sql, params object[] args)
        {
            var table = Fill(configConnectionString, sql, args);
            // Returns the first column of the first row, or null when nothing matches.
            return table.Rows.Count > 0 ? (int?)Convert.ToInt32(table.Rows[0][0]) : null;
        }

        /// <summary>
        /// Wykonuje polecenie, zwraca id wstawionego wiersza (INSERT) lub liczbę zmienionych wierszy
        /// </summary>
        long Execute(string sql, params object[] args)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = Command(connection, sql, args))
            {
                connection.Open();
                int affected = command.ExecuteNonQuery();
                // After an INSERT into a table with an auto-increment key this returns the new id;
                // otherwise it returns the number of affected rows. Callers cast the result to
                // int.
                return command.LastInsertedId > 0 ? command.LastInsertedId : affected;
            }
        }

        /// <summary>
        /// Zmienia typ kolumny wyliczanej w SQL na typ, którego oczekują wywołujący
        /// </summary>
        static DataTable Retype(DataTable table, Type type, params string[] columns)
        {
            // Clone copies the schema without rows, which is what allows the column types to be
            // changed before any data is added.
            var result = table.Clone();
            foreach (var column in columns)
                result.Columns[column].DataType = type;
            foreach (DataRow row in table.Rows)
                result.Rows.Add(row.ItemArray.Select((v, i) => v == DBNull.Value || !columns.Contains(table.Columns[i].ColumnName) ? v : Convert.ChangeType(v, type)).ToArray());
            return result;
        }

        /// <summary>
        /// Example: [3, 7] gives "3,7". An empty set gives "NULL", so "IN (NULL)" stays valid SQL
        /// and matches nothing.
        /// </summary>
        static string InList(IEnumerable<int> ids) => ids.Any() ? string.Join(",", ids) : "NULL";

        #endregion

        #region Odpowiedzi

        static XDocument returnXml(bool ok, string msg, int? code, int? customerId)
        {
            var ret = new XElement("return", new XElement("result", ok ? "OK" : "ERROR"), new XElement("message", msg));
            // code and customerId are written only when given, so the element set varies between
            // replies.
            if (code.HasValue)
                ret.Add(new XElement("code", code.Value));
            if (customerId.HasValue)
                ret.Add(new XElement("customerId", customerId.Value));
            return new XDocument(new XDeclaration("1.0", "utf-8", null), ret);
        }

        /// <summary>
        /// XDocument.ToString omits the declaration, so it is prepended here.
        /// </summary>
        static string asString(XDocument doc) => doc.Declaration + Environment.NewLine + doc;

        public static string getReturnXML(bool ok, string msg, int? code = null) => asString(returnXml(ok, msg, code, null));

        public static string getReturnXML(int customerId, bool ok, string msg, int code) => asString(returnXml(ok, msg, code, customerId));

        public static XDocument getReturnXML_XDocument(bool ok, string msg, int code) => returnXml(ok, msg, code, null);

        /// <summary>
        /// MessageId: id dokumentu, gdy jest znany, w przeciwnym razie kod
        /// </summary>
        public static AResponse getRespose(bool ok, string msg, int? code = null, int documentId = 0)
        {
            // Example: documentId 0 and code 5 give MessageId 5; documentId 12 gives 12 whatever
            // the code.
            return new AResponse { OK = ok, Message = msg, MessageId = documentId > 0 ? documentId : code };
        }

        public string xmlErrorMsg(string msg) => getReturnXML(false, msg, -1);

        #endregion

        #region Różne

        /// <summary>
        /// The database clock is used, so date windows agree with NOW() inside the SQL.
        /// </summary>
        public DateTime GetDateTimeSql() => Convert.ToDateTime(Scalar("SELECT NOW()"));

        /// <summary>
        /// Whole days from the fixed reference day to date's calendar day; the time of day is
        /// dropped, and earlier dates give negative numbers.
        /// </summary>
        public int DaysFromMilenium(DateTime date) => (date.Date - new DateTime(2000, 1, 1)).Days;

        /// <summary>
        /// Keeps the characters that char.IsDigit accepts; null is treated as empty text.
        /// </summary>
        public string getOnlyNumbers(string text) => new string((text ?? "").Where(char.IsDigit).ToArray());

        public byte[] getFile(int fileId, string fileName)
        {
            // A positive fileId looks the file up by id. Otherwise the newest row with that name
            // (highest id) is used. A missing row or a value that is not a byte[] gives null.
            return fileId > 0
                ? Scalar("SELECT DAB_Wartosc FROM DaneBinarne WHERE DAB_DABId = @p0", fileId) as byte[]
                : Scalar("SELECT DAB_Wartosc FROM DaneBinarne WHERE DAB_Nazwa = @p0 ORDER BY DAB_DABId DESC LIMIT 1", fileName) as byte[];
        }

        public DataTable getEmployees(bool all)
        {
            // With all true every employee is returned; otherwise only those with PRE_Filtr 0. The
            // LEFT JOIN keeps employees without a position, whose DKM_Nazwa is null.
            return Query(@"SELECT PRE_PraId, PRE_Kod, PRE_Imie1, PRE_Nazwisko, PRE_Filtr, DKM_Nazwa FROM PracEtaty
                LEFT JOIN DaneKadMod ON DKM_DkmId = PRE_DkmIdStanowisko WHERE @p0 OR PRE_Filtr = 0 ORDER BY PRE_Nazwisko, PRE_Imie1", all);
        }

        /// <summary>
        /// Operators and workstations are looked up in the configuration database; the result is
        /// null when no row is found.
        /// </summary>
        public int? GetOperatorIdByCode(string code) => ConfigId("SELECT Ope_OpeID FROM Operatorzy WHERE Ope_Kod = @p0", code);

        public int? GetStanowiskoId(string machineName) => ConfigId("SELECT Sta_StaID FROM Stanowiska WHERE Sta_Nazwa = @p0", machineName);

        public int? AddWarehouse(int operatorId, int stanowiskoId, int? typeId, string code, string name, string description)
        {
            // Execute returns the new warehouse's generated id.
            return (int)Execute("INSERT INTO Magazyny (Mag_Symbol, Mag_Nazwa, Mag_Opis, Mag_Typ, Mag_OpeZalID, Mag_StaZalID) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                code, name, description, typeId, operatorId, stanowiskoId);
        }

        public int AddTask(Task task)
        {
            return (int)Execute("INSERT INTO Zadania (Zad_Temat, Zad_Opis, Zad_TrNID, Zad_Termin) VALUES (@p0, @p1, @p2, @p3)",
                task.Title, task.Description, task.DocumentId, task.DueDate);
        }

        public int AddPrinting(Printing printing)
        {
            return (int)Execute("INSERT INTO Wydruki (Wyd_TrNID, Wyd_Drukarka, Wyd_Kopie, Wyd_Uzytkownik) VALUES (@p0, @p1, @p2, @p3)",
                printing.DocumentId, printing.PrinterName, printing.Copies, printing.UserName);
        }

        /// <summary>
        /// Ścieżka paczki numer n: katalog\nazwa_n.rozszerzenie
        /// </summary>
        static string PackagePath(string path, int n)
        {
            // Both separator kinds are handled. Example: "C:\out\art.xml" with n 2 gives
            // "C:\out\art_2.xml". With no separator, slash is -1 and the result has no directory
            // part.
            int slash = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return path.Substring(0, slash + 1) + Path.GetFileNameWithoutExtension(path) + "_" + n + Path.GetExtension(path);
        }

        /// <summary>
        /// Zapisuje elementy w paczkach po maxItems (wszystkie w jednej, gdy maxItems &lt;= 0), numerowanych od 1
        /// </summary>
        static void WritePackages<T>(string path, IList<T> items, int maxItems, Action<string, IEnumerable<T>> write)
        {
            // Example: 250 items with maxItems 100 give files 1 to 3 holding 100, 100 and 50.
            // maxItems 0 puts everything in one file. With no items the loop does not run and no
            // file is written.
            int size = maxItems > 0 ? maxItems : Math.Max(items.Count, 1);
            for (int n = 1; (n - 1) * size < items.Count; n++)
                write(PackagePath(path, n), items.Skip((n - 1) * size).Take(size));
        }

        static XDocument RowsToXml(string rootName, string itemName, IEnumerable<DataRow> rows)
        {
            return new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(rootName,
                rows.Select(row => new XElement(itemName, row.Table.Columns.Cast<DataColumn>().Select(c => new XElement(c.ColumnName, Text(row[c])))))));
        }

        static string Text(object value)
        {
            // Dates use a fixed format, and numbers use the invariant culture (dot as the decimal
            // separator), so output does not depend on the machine's regional settings.
            return value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value.ToString();
        }

        #endregion
    }
}
