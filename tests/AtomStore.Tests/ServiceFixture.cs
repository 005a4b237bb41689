/*
 * Hosts the service in process for the "service" test collection and holds the helpers the tests
 * import with using static. The constructor truncates every table of both databases, puts the
 * stubs folder first on PATH, loads settings and recreates the working folders before opening the
 * host, so each run starts from empty tables and folders. The SQL helpers open a new connection
 * per call, so their rows are committed before the service reads them. Dispose aborts the channel
 * factory and the host when the collection ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;
using MySqlConnector;
using QuataRel;
using QuataRel.Services;
using Xunit;

namespace AtomStore.Tests
{
    /// <summary>
    /// Hosts SOAPService as Program.cs does, on a free 127.0.0.1 port, and calls it through ChannelFactory&lt;ISOAPService&gt;.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// All calls use these credentials; the wrong-password cases pass another password with the
        /// same user.
        /// </summary>
        public const string User = "atomstore", Password = "atomstore";
        /// <summary>
        /// Resolved once, on first use of the type, by walking up from the test's base directory.
        /// </summary>
        public static readonly string Root = FindRoot();
        readonly ServiceHost host;
        readonly ChannelFactory<ISOAPService> factory;
        public ISOAPService Client { get; }
        public Uri Address { get; }

        public ServiceFixture()
        {
            // Every table in the current schema of both databases is listed from
            // information_schema and truncated, which in MySQL also restarts AUTO_INCREMENT ids.
            foreach (var database in new[] { SettingsMain.Default.SQLDatabase, SettingsMain.Default.SQLDatabaseConfiguration })
                foreach (var table in Rows(database, "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE()"))
                    SqlOn(database, "TRUNCATE TABLE " + table[0]);
            // The stubs folder goes in front of PATH with the Unix ":" separator, so programs
            // started by name resolve to the stub scripts first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Must run before EvraTo_AtomStore.Settings.PrintPDFTempFolder is read in the folder
            // list below.
            EvraTo_AtomStore.Settings.loadSettings();
            foreach (var folder in new[] { SettingsMain.Default.RecivedFolder, SettingsMain.Default.RecivedBadFolder, SettingsMain.Default.RecivedLoadedFolder,
                SettingsMain.Default.ArticlePackageTempFolder, SettingsMain.Default.CustomerPackageTempFolder, SettingsMain.Default.photoFilePath,
                SettingsMain.Default.invoiceXmlPath, EvraTo_AtomStore.Settings.PrintPDFTempFolder })
            {
                // Deleting each folder with its contents and recreating it leaves it empty, so no
                // file from an earlier run is taken for this run's.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }

            // Port 0 lets the OS pick a free port. The listener is stopped again so the host can
            // take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var address = new Uri($"http://127.0.0.1:{port}/EvraToAtomStore/");
            host = new ServiceHost(typeof(SOAPService), address);
            // The relative address gives .../EvraToAtomStore/SOAPService, which is also what
            // Address is set to below.
            host.AddServiceEndpoint(typeof(ISOAPService), Binding(), "SOAPService");
            host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true });
            // With exception details included in faults, service exceptions reach the client with
            // their messages.
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();
            Address = new Uri(address, "SOAPService");
            // The client's binding comes from the same Binding method, so both ends share the size
            // limits.
            factory = new ChannelFactory<ISOAPService>(Binding(), new EndpointAddress(Address));
            Client = factory.CreateChannel();
        }

        /// <summary>
        /// Calls an operation with a plain SOAP request and returns the response element (Mono's client drops ref parameters' answers).
        /// </summary>
        public System.Xml.Linq.XElement Soap(string operation, string parameters)
        {
            // The envelope is built by hand with user and password first and the parameters
            // appended as raw XML, so callers must escape their values. The return value is
            // Envelope, then its first child (the Body), then that element's first child: the
            // operation's response element.
            using (var web = new WebClient())
            {
                web.Headers["Content-Type"] = "text/xml; charset=utf-8";
                // SOAPAction is quoted and names the contract namespace and the operation, which
                // is how the call is routed.
                web.Headers["SOAPAction"] = $"\"http://EvraToAtomStore.Server.Services/ISOAPService/{operation}\"";
                string response = web.UploadString(Address, "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                    $"<{operation} xmlns=\"http://EvraToAtomStore.Server.Services\"><user>{User}</user><password>{Password}</password>{parameters}</{operation}></s:Body></s:Envelope>");
                return System.Xml.Linq.XDocument.Parse(response).Root.Elements().First().Elements().First();
            }
        }

        static BasicHttpBinding Binding()
        {
            // 500 * 1024000 is 512,000,000 bytes for the buffers and received messages, and every
            // reader quota is int.MaxValue, so large PDF and photo payloads fit. The five-minute
            // send timeout covers calls that wait on the worker.
            var binding = new BasicHttpBinding { MaxBufferPoolSize = 500 * 1024000, MaxBufferSize = 500 * 1024000, MaxReceivedMessageSize = 500 * 1024000, SendTimeout = TimeSpan.FromMinutes(5) };
            binding.ReaderQuotas = new XmlDictionaryReaderQuotas { MaxStringContentLength = int.MaxValue, MaxArrayLength = int.MaxValue, MaxBytesPerRead = int.MaxValue, MaxDepth = int.MaxValue, MaxNameTableCharCount = int.MaxValue };
            return binding;
        }

        static string FindRoot()
        {
            // If no ancestor holds stubs/db.sh, dir becomes null and the loop throws a
            // NullReferenceException.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "db.sh")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// A connection to a stand-in database, outside the test thread's ambient transaction so that inserts are committed.
        /// </summary>
        static MySqlConnection Connection(string database)
        {
            var s = SettingsMain.Default;
            // AutoEnlist=false keeps the connection out of any ambient TransactionScope, so each
            // statement commits on its own.
            return new MySqlConnection($"Server={s.SQLServerName};UID={s.SQLUserID};PWD={s.SQLPassword};Database={database};AutoEnlist=false");
        }

        /// <summary>
        /// The message and the code of an answer in the getReturnXML form.
        /// </summary>
        public static string Message(string xml) => System.Xml.Linq.XDocument.Parse(xml).Root.Element("message").Value;

        /// <summary>
        /// Reads the code element of the same answer form as text, e.g. "-4".
        /// </summary>
        public static string Code(string xml) => System.Xml.Linq.XDocument.Parse(xml).Root.Element("code").Value;

        /// <summary>
        /// Runs SQL against the stand-in company database.
        /// </summary>
        public static int Sql(string sql, params object[] args) => SqlOn(SettingsMain.Default.SQLDatabase, sql, args);

        /// <summary>
        /// Runs SQL against a stand-in database; returns the id of an inserted row.
        /// </summary>
        public static int SqlOn(string database, string sql, params object[] args)
        {
            using (var connection = Connection(database))
            using (var command = new MySqlCommand(sql, connection))
            {
                // Arguments bind by position to @p0, @p1 and so on, so one value can be used
                // twice, as Document does with @p0.
                for (int i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, args[i]);
                connection.Open();
                command.ExecuteNonQuery();
                // The id of the row this command inserted; callers that run UPDATE or DELETE
                // ignore the result.
                return (int)command.LastInsertedId;
            }
        }

        public static System.Collections.Generic.List<object[]> Rows(string database, string sql)
        {
            var rows = new System.Collections.Generic.List<object[]>();
            using (var connection = Connection(database))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Each row becomes its own object array in column order, so tests can
                        // compare it with arrays such as { "PDF", 2 }.
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        /// <summary>
        /// A document (TraNag) imported from the given file, as the import worker leaves it in Optima.
        /// </summary>
        public static int Document(int type, int bufor = 1, string file = null, string guid = null, int? customerId = null)
        {
            // TrN_NumerPelny is "DOK/", the type, "/" and a RAND() value, e.g. "DOK/302/0.123…",
            // so repeated inserts of one type get different numbers.
            int id = Sql("INSERT INTO TraNag (TrN_TypDokumentu, TrN_Bufor, TrN_NumerPelny, TrN_GUID, TrN_PodID, TrN_DataDok) VALUES (@p0, @p1, CONCAT('DOK/', @p0, '/', RAND()), @p2, @p3, CURDATE())",
                type, bufor, guid, customerId);
            // The ATOM_PLIK attribute is written only when a file name is given, and that
            // attribute is what the lookups by file name match.
            if (file != null)
                Sql("INSERT INTO DokAtrybuty (DAt_TrNID, DAt_Kod, DAt_WartoscTxt) VALUES (@p0, 'ATOM_PLIK', @p1)", id, file);
            return id;
        }

        /// <summary>
        /// Starts AtomStore.exe the way the README's start command does, with the given arguments and stdin held open.
        /// </summary>
        public static Process StartProgram(params string[] args)
        {
            // Runs under mono from the test's base directory, with all three standard streams
            // redirected so the caller can feed stdin and read the output.
            var info = new ProcessStartInfo("mono", "AtomStore.exe " + string.Join(" ", args))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all makes Mono match paths case-insensitively and accept backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        public void Dispose()
        {
            // Abort tears the factory and host down at once, without waiting on open calls as
            // Close would.
            factory.Abort();
            host.Abort();
        }
    }

    /// <summary>
    /// Binds the "service" collection name to one ServiceFixture, so every test class marked with
    /// that collection receives the same instance.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
