/*
 * Keeps the service configuration in memory as a SettingsSOAP read from a JSON file and exposes
 * its fields through static properties that read whichever object is current. Until loadSettings
 * succeeds, those properties return the defaults of an empty SettingsSOAP. Both whole and
 * single-setting changes are written to the file first and then reloaded from it, so the in-memory
 * copy and VersionHash come from what is on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EvraTo_AtomStore.Custom_Objects;
using Newtonsoft.Json;

namespace EvraTo_AtomStore
{
    /// <summary>
    /// Konfiguracja usługi: plik JSON (SettingsSOAP) wskazany argumentem "config &lt;plik&gt;", domyślnie obok programu.
    /// Foldery loadera pochodzą z SettingsMain.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// This is public and mutable so it can point elsewhere before loading; each read and write
        /// uses its value at the time of the call.
        /// </summary>
        public static string configFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AtomStoreSettings.json");

        static readonly object sync = new object();
        /// <summary>
        /// This object is swapped as a whole rather than edited in place.
        /// </summary>
        static SettingsSOAP current = new SettingsSOAP();

        public static string VersionHash { get; private set; }

        public static string recivedLoadedFolder => QuataRel.SettingsMain.Default.RecivedLoadedFolder;
        public static string recivedBadFolder => QuataRel.SettingsMain.Default.RecivedBadFolder;
        public static Dictionary<string, string> LoginsAndPass => current.LoginsAndPass;
        public static string PrintPDFTempFolder => current.PrintPDFTempFolder;
        public static int GetSalesInvoicePDFTimeOut => current.GetSalesInvoicePDFTimeOut;
        public static int DeletePrintingFilesAfterXHours => current.DeletePrintingFilesAfterXHours;
        public static bool Modul_KBP => current.Modul_KBP;
        public static bool Modul_KB => current.Modul_KB;
        public static bool Modul_MAG_HANDEL => current.Modul_MAG_HANDEL;
        public static bool Modul_HAP => current.Modul_HAP;
        public static bool Modul_FA => current.Modul_FA;
        public static string optimaLogin => current.OptimaLogin;
        public static string optimaPassword => current.OptimaPassword;
        public static string optimaDatabase => current.OptimaDatabase;
        public static string optimaPath => current.OptimaPath;

        public static void loadSettings()
        {
            lock (sync)
            {
                if (!File.Exists(configFileName))
                    throw new Exception("Brak pliku konfiguracyjnego: " + configFileName);
                string json = File.ReadAllText(configFileName);
                // A file holding only the JSON literal null deserializes to null, so an empty
                // SettingsSOAP is used instead.
                current = JsonConvert.DeserializeObject<SettingsSOAP>(json) ?? new SettingsSOAP();
                // This is the MD5 of the raw file text as uppercase hex without dashes, so any
                // textual change, even in whitespace, gives a new hash.
                using (var md5 = MD5.Create())
                    VersionHash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
            }
        }

        public static SettingsSOAP getSettingsSOAP()
        {
            return current;
        }

        public static void setSettings(SettingsSOAP settings)
        {
            if (settings == null)
                throw new Exception("Brak ustawień do zapisania");
            lock (sync)
            {
                File.WriteAllText(configFileName, JsonConvert.SerializeObject(settings, Formatting.Indented));
                loadSettings();
            }
        }

        public static string getSpecificSetting(string settingName)
        {
            object value = SettingProperty(settingName).GetValue(current);
            // Strings come back as they are; any other type comes back as JSON text, for example
            // true for a bool.
            return value as string ?? JsonConvert.SerializeObject(value);
        }

        public static void setSpecificSetting(string settingName, string settingValue)
        {
            var property = SettingProperty(settingName);
            // A JSON round trip makes a deep copy, so current is not altered while the new value
            // is applied.
            var settings = JsonConvert.DeserializeObject<SettingsSOAP>(JsonConvert.SerializeObject(current));
            // A string property takes the text directly; any other type must be valid JSON for its
            // type, such as 30 for an int.
            property.SetValue(settings, property.PropertyType == typeof(string) ? settingValue : JsonConvert.DeserializeObject(settingValue, property.PropertyType));
            setSettings(settings);
        }

        static System.Reflection.PropertyInfo SettingProperty(string settingName)
        {
            // The match is an exact, case-sensitive public property name. A null name is treated
            // as empty and fails with the same error.
            return typeof(SettingsSOAP).GetProperty(settingName ?? "") ?? throw new Exception($"Brak ustawienia o nazwie '{settingName}'");
        }
    }
}
