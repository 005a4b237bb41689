/*
 * Tests the configuration endpoints, the version and server-time endpoints, and the refusal of a
 * remote update. SetConfigurationIsReadBackAndKeptInTheFile snapshots the settings file and writes
 * it back in a finally block, because each set call persists to that file. ConfigurationErrors
 * covers the return codes and faults for empty, malformed and unknown input, and for a wrong
 * password.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using EvraTo_AtomStore;
using EvraTo_AtomStore.Custom_Objects;
using Newtonsoft.Json;
using Xunit;
using static AtomStore.Tests.ServiceFixture;

namespace AtomStore.Tests
{
    [Collection("service")]
    public class ConfigurationTests
    {
        readonly ServiceFixture service;
        public ConfigurationTests(ServiceFixture service) { this.service = service; }

        [Fact]
        public void SetConfigurationIsReadBackAndKeptInTheFile()
        {
            // The raw file text is kept so the finally block can restore it even when an assert
            // fails partway through.
            string original = File.ReadAllText(Settings.configFileName);
            try
            {
                var settings = JsonConvert.DeserializeObject<SettingsSOAP>(original);
                settings.GetSalesInvoicePDFTimeOut = 77;
                // A successful set returns 1. The new value is then checked both in the JSON read
                // back and in the file on disk.
                Assert.Equal(1, service.Client.SetConfigurationJSON(User, Password, JsonConvert.SerializeObject(settings)));
                Assert.Contains("\"GetSalesInvoicePDFTimeOut\":77", service.Client.GetConfigurationJSON(User, Password));
                Assert.Equal(77, JsonConvert.DeserializeObject<SettingsSOAP>(File.ReadAllText(Settings.configFileName)).GetSalesInvoicePDFTimeOut);

                settings.OptimaLogin = "KASIA";
                Assert.Equal(1, service.Client.SetConfiguration(User, Password, settings));
                Assert.Equal("KASIA", service.Client.GetConfiguration(User, Password).OptimaLogin);

                // A single setting is set and read by name as a string. Reading another setting
                // shows the earlier whole-object set is still in effect.
                Assert.Equal(1, service.Client.SetSpecificConfigurationSetting(User, Password, "DeletePrintingFilesAfterXHours", "12"));
                Assert.Equal("12", service.Client.GetSpecificConfigurationSetting(User, Password, "DeletePrintingFilesAfterXHours"));
                Assert.Equal("KASIA", service.Client.GetSpecificConfigurationSetting(User, Password, "OptimaLogin"));
            }
            finally { File.WriteAllText(Settings.configFileName, original); }
        }

        [Fact]
        public void ConfigurationErrors()
        {
            // Empty JSON gives the return code -3, while malformed JSON raises a fault whose
            // message starts with the fixed prefix.
            Assert.Equal(-3, service.Client.SetConfigurationJSON(User, Password, ""));
            var broken = Assert.ThrowsAny<FaultException>(() => service.Client.SetConfigurationJSON(User, Password, "{\"GetSalesInvoicePDFTimeOut\": "));
            Assert.StartsWith("błąd deserializacji JSON: ", broken.Message);
            // An unknown setting name raises a fault rather than returning an empty value.
            Assert.ThrowsAny<FaultException>(() => service.Client.GetSpecificConfigurationSetting(User, Password, "NieMaTakiego"));
            Assert.Equal("błąd logowania", Assert.ThrowsAny<FaultException>(() => service.Client.GetConfigurationJSON(User, "złe")).Message);
        }

        [Fact]
        public void VersionAndServerTime()
        {
            // The reported version must match the file version of the service's Program assembly.
            Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(QuataRel.Program).Assembly.Location).FileVersion, service.Client.GetVersion(User, Password));
            // A one-minute window on either side absorbs the time of the call.
            Assert.InRange(service.Client.GetServerTimestamp(User, Password).Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Null(service.Client.GetServerTimestamp(User, "złe"));
        }

        [Fact]
        public void UpdateWebserviceRefusesThisMachine()
        {
            // The update is refused on this machine with MessageId -6, whatever bytes are sent.
            var response = service.Client.UpdateWebservice(User, Password, new byte[] { 1 }, false);
            Assert.False(response.OK);
            Assert.Equal(-6, response.MessageId);
            Assert.Equal("zabronione", response.Message);
        }
    }
}
