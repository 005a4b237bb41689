/*
 * Starts the service program as a child process through ServiceFixture, waits for expected lines
 * on its standard output, then checks what it does. Each run is stopped by writing an empty line
 * to standard input, with a kill after 20 seconds. One test checks the SOAP address serves WSDL,
 * then that starting with a config file the test never creates prints an error. The other checks
 * that startup deletes old loader files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using QuataRel;
using Xunit;

namespace AtomStore.Tests
{
    [Collection("service")]
    public class StartTests
    {
        static void WaitForLine(Process process, string text)
        {
            // ReadLine blocks, so reading runs on a task and the wait can be capped at 60 seconds.
            var read = Task.Run(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    if (line.Contains(text))
                        return true;
                return false;
            });
            // Passes only if the task ends in time and found the text. End of stream gives false.
            Assert.True(read.Wait(TimeSpan.FromSeconds(60)) && read.Result, "no line: " + text);
        }

        static void Stop(Process process)
        {
            process.StandardInput.WriteLine();
            if (!process.WaitForExit(20000))
                process.Kill();
        }

        [Fact]
        public void StartServesWsdl_AndMissingConfigFileEndsTheStart()
        {
            var service = ServiceFixture.StartProgram();
            try
            {
                // Both waits read the same stream, so lines consumed here are gone and the
                // expected lines must arrive in this order.
                WaitForLine(service, "The service is ready.");
                WaitForLine(service, "Listening on " + SettingsMain.Default.SoapAddress);
                string wsdl = new WebClient().DownloadString(SettingsMain.Default.SoapAddress + "?wsdl=wsdl0");
                Assert.Contains("GetConfigurationJSON", wsdl);
            }
            finally { Stop(service); }

            var refused = ServiceFixture.StartProgram("config", "nie_ma_takiego_pliku.json");
            // Reads both streams to the end before waiting for exit.
            string output = refused.StandardOutput.ReadToEnd() + refused.StandardError.ReadToEnd();
            refused.WaitForExit();
            Assert.Contains("Brak pliku konfiguracyjnego o podanej nazwie", output);
        }

        [Fact]
        public void StartCleansLoaderFilesOlderThan30Days()
        {
            string folder = SettingsMain.Default.RecivedBadFolder;
            string Make(string name, int daysOld)
            {
                string path = Path.Combine(folder, name);
                File.WriteAllText(path, "<a/>");
                File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
                return path;
            }
            // Ages 40, 31 and 29 fall either side of the 30-day cutoff. The 40-day .txt file
            // checks that only .xml and .json files are removed.
            string oldXml = Make("cleaner_old.xml", 40), oldJson = Make("cleaner_old.json", 31), newXml = Make("cleaner_new.xml", 29), oldTxt = Make("cleaner_old.txt", 40);
            var service = ServiceFixture.StartProgram();
            try
            {
                WaitForLine(service, "The service is ready.");
                // Polls up to 100 times at 100 ms, about 10 seconds, for the 31-day JSON file to
                // disappear before asserting.
                for (int i = 0; i < 100 && File.Exists(oldJson); i++)
                    Thread.Sleep(100);
                Assert.False(File.Exists(oldXml));
                Assert.False(File.Exists(oldJson));
                Assert.True(File.Exists(newXml));
                Assert.True(File.Exists(oldTxt));
            }
            finally { Stop(service); }
        }
    }
}
