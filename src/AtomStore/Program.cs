using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading;
using System.Xml;

using EvraTo_AtomStore;
using Logger;

using WelbelioWorkflow;

namespace QuataRel
{
    public class Program
    {
        /// <summary>
        /// Assigned in Main before the host opens; LoaderFilesCleaner writes its log through this
        /// field, so it must be set before StartAdditaionalFunctions runs.
        /// </summary>
        public static ILog logger;

        /// <summary>
        /// Wymuszone usunięcie uprawnień dla certyfika o podanej nazwie domyślnej
        /// </summary>
        private static void ClearHttpsSettings()
        {
            Uri baseUrl = new Uri(SettingsMain.Default.SoapAddress);

            Process netshDeleteSslCert = new Process();
            netshDeleteSslCert.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), @"netsh.exe");
            // The exit code is not read, so deleting a binding that does not exist lets execution
            // continue as normal.
            netshDeleteSslCert.StartInfo.Arguments = string.Format("http delete sslcert ipport = 0.0.0.0:{0}", baseUrl.Port);
            netshDeleteSslCert.Start();
            netshDeleteSslCert.WaitForExit();

            Process netshDeleteUrlAcl = new Process();
            netshDeleteUrlAcl.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), @"netsh.exe");
            netshDeleteUrlAcl.StartInfo.Arguments = string.Format("http delete urlacl url=https://+:{0}/", baseUrl.Port);
            netshDeleteUrlAcl.Start();
            netshDeleteUrlAcl.WaitForExit();
        }
        public static void Main(string[] args)
        {
            // Built from SettingsMain by GetConnectionString and stored in the workflow library's
            // static settings before anything else runs.
            WelbelioWorkflowSettings.ConnectionString = GetConnectionString();

            AppDomain CurrentDomain = AppDomain.CurrentDomain;

            CurrentDomain.AssemblyResolve += new ResolveEventHandler(WelbelioWorkflowResolveEventHandler.ResolveEventHandler);
            // CurrentDomain_AssemblyResolveOptima looks for missing assemblies in the folder named
            // by SettingsMain.Default.OptimaPath.
            CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolveOptima);

            logger = new Logger.Logger("EvraTo!AtomStore", true);

            logger.Info("SOAP startuje params:" + string.Join(",", args));

            Uri adress = new Uri(SettingsMain.Default.SoapAddress);

            // The endpoint is added later with the relative address "SOAPService", so it listens
            // at this base address plus /SOAPService.
            ServiceHost host = new ServiceHost(typeof(QuataRel.Services.SOAPService), adress);

            BasicHttpBinding binding = new BasicHttpBinding();

            var serviceBehaviorMetadata = new ServiceMetadataBehavior();

            // Runs in both modes, so bindings left on this port by an earlier run are removed
            // before new ones are added.
            ClearHttpsSettings();

            if (SettingsMain.Default.HTTPSMode)
            {
                // Creae certificate from file
                X509Certificate2 UsedCertificate = new X509Certificate2();

                try
                {
                    // MachineKeySet with PersistKeySet keeps the private key in the machine store
                    // so http.sys can use it once the certificate sits in the store. If one of the
                    // three caught exceptions occurs, UsedCertificate stays the empty instance
                    // created above and the netsh steps still run; any other exception leaves Main
                    // before the host opens.
                    UsedCertificate = new X509Certificate2(SettingsMain.Default.HTTPSCertificate, "",
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                    // The certificate goes into LocalMachine\My so that netsh can find it by the
                    // thumbprint passed below.
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.MaxAllowed);
                    store.Add(UsedCertificate);
                    store.Close();
                }
                catch (DirectoryNotFoundException)
                {
                    Console.WriteLine("Error: The directory specified could not be found.");
                }
                catch (IOException)
                {
                    Console.WriteLine("Error: A file in the directory could not be accessed.");
                }
                catch (NullReferenceException)
                {
                    Console.WriteLine("File must be a .pfx file. Program does not have access to that type of file.");
                }

                Process netshAddUrlAcl = new Process();
                netshAddUrlAcl.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), @"netsh.exe");
                // The + wildcard grants the current user the right to listen on this port for
                // every host name.
                netshAddUrlAcl.StartInfo.Arguments = string.Format("http add urlacl url=https://+:{0}/ user={1}", adress.Port, Environment.UserName);
                netshAddUrlAcl.Start();
                netshAddUrlAcl.WaitForExit();

                Process netshAddSslCert = new Process();
                netshAddSslCert.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), @"netsh.exe");
                // The triple braces produce one literal pair around the GUID, giving for example
                // appid={...} with a new GUID on each run, and certhash is the thumbprint of the
                // imported certificate.
                netshAddSslCert.StartInfo.Arguments = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}}", adress.Port, UsedCertificate.Thumbprint, Guid.NewGuid());
                netshAddSslCert.Start();
                netshAddSslCert.WaitForExit();


                //domyślny to settings main https certificate
                host.Credentials.ServiceCertificate.Certificate = UsedCertificate;

                // Transport mode means plain HTTPS with no message-level security, and
                // HttpsGetEnabled serves the WSDL over HTTPS to match.
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
                serviceBehaviorMetadata.HttpsGetEnabled = true;
            }
            else
            {

                serviceBehaviorMetadata.HttpGetEnabled = true;
            }

            try
            {
                
                // Only "config" is recognised, and the next argument becomes configFileName: for
                // args {"config","a.xml"} IndexOf gives 0 and the name is "a.xml". If "config"
                // comes last the name is null, File.Exists returns false and the thrown Exception,
                // not being a CommunicationException, leaves Main after the finally block runs.
                if (args != null)
                {
                    if (args.Length > 0)
                    {
                       
                        if (args.Contains("config"))
                        {
                            int config = Array.IndexOf(args, "config");
                            EvraTo_AtomStore.Settings.configFileName = config + 1 < args.Length ? args[config + 1] : null;
                            Console.WriteLine(EvraTo_AtomStore.Settings.configFileName);
                            if (!File.Exists(EvraTo_AtomStore.Settings.configFileName))
                            {
                                throw new Exception("Brak pliku konfiguracyjnego o podanej nazwie");
                            }
                        }
                    }
                }

                // 500 * 1024000 is 512,000,000 bytes, which still fits in an int; MaxBufferSize
                // and MaxReceivedMessageSize are kept equal, as WCF requires in buffered transfer
                // mode.
                binding.MaxBufferPoolSize = 500 * 1024000;
                binding.MaxBufferSize = 500 * 1024000;
                binding.MaxReceivedMessageSize = 500 * 1024000;

                // Every reader quota is raised to int.MaxValue so that long strings, large arrays
                // or deeply nested XML in a message are not rejected by the reader.
                var myReaderQuotas = new XmlDictionaryReaderQuotas();
                myReaderQuotas.MaxStringContentLength = int.MaxValue;
                myReaderQuotas.MaxArrayLength = int.MaxValue;
                myReaderQuotas.MaxBytesPerRead = int.MaxValue;
                myReaderQuotas.MaxDepth = int.MaxValue;
                myReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                binding.ReaderQuotas = myReaderQuotas;

                host.AddServiceEndpoint(typeof(QuataRel.Services.ISOAPService), binding, "SOAPService");

                host.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;


                host.Description.Behaviors.Add(serviceBehaviorMetadata);

                // Whether or not a ServiceDebugBehavior already exists, both branches end with
                // IncludeExceptionDetailInFaults set, so faults sent to clients carry exception
                // details.
                var debugBehavior = host.Description.Behaviors.Find<ServiceDebugBehavior>();
                if (debugBehavior == null)
                {
                    var serviceBehaviorDebug = new ServiceDebugBehavior
                    {
                        IncludeExceptionDetailInFaults = true
                    };
                    host.Description.Behaviors.Add(serviceBehaviorDebug);
                }
                else
                if (debugBehavior.IncludeExceptionDetailInFaults == false)
                {

                    debugBehavior.IncludeExceptionDetailInFaults = true;
                }


                // In HTTPS mode, opening depends on the URL ACL and SSL binding registered above
                // for this port.
                host.Open();

                Console.WriteLine("TalderixOptimaWebservice v1.86 Optima 2017 - Welbelio 2012 (C)" + Environment.NewLine);

                Console.WriteLine();
                //show host information
                Console.WriteLine("The service is ready.");
                foreach (var ba in host.BaseAddresses)
                {
                    Console.WriteLine("Listening on " + ba);
                }
                // The periodic cleanup starts only once the host has opened.
                StartAdditaionalFunctions();
                Console.WriteLine("Press <ENTER> to terminate service.");
                Console.WriteLine();
                Console.ReadLine();

                //close the service host to stop the service
                host.Close();
                return;
            }
            catch (CommunicationException e)
            {
                Console.WriteLine("An exception occurred: {0}", e.Message);
                // Abort is used instead of Close because the host may be in a faulted state after
                // a communication error.
                host.Abort();

                logger.Error("SOAP error:" + e.Message, e);
                // The four-second pause delays exit after the message has been written to the
                // console.
                Thread.Sleep(4000);
                return;
            }
            finally
            {
                // Runs on a normal return, on a caught CommunicationException and on any other
                // exception. The certificate is loaded from the file again only so that Remove can
                // match the one added to the store.
                if (SettingsMain.Default.HTTPSMode)
                {
                    ClearHttpsSettings();

                    X509Certificate2 UsedCertificate = new X509Certificate2(SettingsMain.Default.HTTPSCertificate);

                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(UsedCertificate);
                    store.Close();
                }
            }

        }

        private static void StartAdditaionalFunctions() {
            // TryClearLoaderFiles is scheduled to repeat every 24 hours.
            WelbelioWorkflowPeriodicAction.Run(LoaderFilesCleaner.TryClearLoaderFiles, TimeSpan.FromHours(24), 
                true);
        }

        private static string GetConnectionString()
        {
            string string_connection;
            // When the setting is true, the same string gets a trailing Trusted_Connection=True,
            // because a bool formats as True, for example
            // Server=S;UID=u;PWD=p;Database=D;Trusted_Connection=True.
            if (SettingsMain.Default.SQLTrustedConnection)
            {
                string_connection = string.Format("Server={0};UID={1};PWD={2};Database={3};Trusted_Connection={4}", SettingsMain.Default.SQLServerName,
                            SettingsMain.Default.SQLUserID, SettingsMain.Default.SQLPassword, SettingsMain.Default.SQLDatabase, SettingsMain.Default.SQLTrustedConnection);

            }
            else
            {
                string_connection = string.Format("Server={0};UID={1};PWD={2};Database={3}", SettingsMain.Default.SQLServerName,
                        SettingsMain.Default.SQLUserID, SettingsMain.Default.SQLPassword, SettingsMain.Default.SQLDatabase);
            }


            return string_connection;
        }

        private static System.Reflection.Assembly CurrentDomain_AssemblyResolveOptima(object sender, ResolveEventArgs args)
        {

            string n = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name;

            var nameToSearch = new List<string>() {
                  Path.Combine(SettingsMain.Default.OptimaPath, n + ".dll"),
                  Path.Combine(SettingsMain.Default.OptimaPath + "\\Interop", n + ".dll")
            };


            // The base folder is tried before its Interop subfolder and the first existing file
            // wins; returning null tells the runtime that this handler found nothing.
            foreach (var searchedPath in nameToSearch)
            {
                if (File.Exists(searchedPath))
                {
                    var assembly = System.Reflection.Assembly.LoadFrom(searchedPath);
                    return assembly;
                }
            }

            return null;
        }

    }
}
