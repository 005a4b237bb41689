/*
 * Stores the loader's latest status as a small JSON file in the program's base directory, holding
 * a timestamp and a status text. WriteStatusToFile overwrites the whole file on every call.
 * ReadStatusFromFile does not throw: a missing or unreadable file yields a status stamped with the
 * current time whose text describes the problem.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace EvraTo_AtomStore.LoaderWorkerFileLogService
{
    /// <summary>
    /// Ostatni status EvraTo!AtomStoreXmlLoader
    /// </summary>
    public class LoaderWorkerStatus
    {
        public DateTime Time { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Time is written in 24-hour form to the second, then one space, then the status text.
        /// </summary>
        public string GetMessage() => $"{Time:yyyy-MM-dd HH:mm:ss} {Status}";
    }

    /// <summary>
    /// Plik statusu, który loader zapisuje obok programu, a usługa odczytuje
    /// </summary>
    public static class LoaderWorkerFileLogService
    {
        static string StatusFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LoaderWorkerStatus.json");

        public static LoaderWorkerStatus ReadStatusFromFile()
        {
            try
            {
                if (File.Exists(StatusFilePath))
                    return JsonConvert.DeserializeObject<LoaderWorkerStatus>(File.ReadAllText(StatusFilePath));
                return new LoaderWorkerStatus { Time = DateTime.Now, Status = "brak pliku statusu loadera" };
            }
            catch (Exception ex)
            {
                return new LoaderWorkerStatus { Time = DateTime.Now, Status = "błąd odczytu statusu loadera: " + ex.Message };
            }
        }

        public static void WriteStatusToFile(string status)
        {
            File.WriteAllText(StatusFilePath, JsonConvert.SerializeObject(new LoaderWorkerStatus { Time = DateTime.Now, Status = status }));
        }
    }
}
