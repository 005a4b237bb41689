/*
 * Deletes old loader files. TryClearLoaderFiles names two folders from settings and the *.xml and
 * *.json patterns, logs the start, and passes each folder to TryProcessDirectory. That method
 * gathers the matching files, calls TryDeleteFile on each, counts the successes and logs a
 * per-folder summary. Each of the three levels catches and logs its own exceptions, so one failing
 * file or missing folder does not stop the remaining files or folders. Program runs it through a
 * 24-hour periodic action and it logs through Program.logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;

namespace QuataRel
{
    public class LoaderFilesCleaner
    {
        const string LogPreffix = "[LoaderFilesCleaner] ";
        public static void TryClearLoaderFiles()
        {
            
            try {
                IReadOnlyList<string> DirsToProcess = new List<string> {
                    SettingsMain.Default.RecivedBadFolder,
                    SettingsMain.Default.RecivedLoadedFolder
                };
                IReadOnlyList<string> FilePatternsToDelete = new List<string>
                    {"*.xml", "*.json"};
                // Kept negative so it can be passed straight to DateTime.AddDays; the start log
                // negates it to show 30.
                var deleteFromDays = -30; //30 dni wstecz
                LogStarClearLoaderFiles(deleteFromDays, DirsToProcess, FilePatternsToDelete);
                foreach (var dirPath in DirsToProcess) {
                    TryProcessDirectory(dirPath, FilePatternsToDelete, deleteFromDays);
                }
            }
            catch(Exception ex) {
                Program.logger.Error($"{LogPreffix}Wystąpił błąd podczas czyszczenia folderów Loadera. {ex.Message}", ex);
            }
        }

        private static void TryProcessDirectory(string dirPath, IReadOnlyList<string> filesPatterns, int deleteFromDays) { 
            try {
                var filesToCheck = new List<string>();
                int removedFiles = 0;
                foreach (var patern in filesPatterns) {
                    // GetFiles searches only the top folder, and a three-letter extension pattern
                    // such as *.xml also matches longer extensions like a.xmlx.
                    var findedFiles = Directory.GetFiles(dirPath, patern);
                    filesToCheck.AddRange(findedFiles);
                }
                foreach (var file in filesToCheck) {
                    if(TryDeleteFile(deleteFromDays, file)) {
                        ++removedFiles;
                    }
                }
                // The second count is every file that matched a pattern, not only the ones
                // deleted.
                LogEndProcessLoader(dirPath, filesToCheck, removedFiles);
            }
            catch(Exception ex) {
                // A missing or unreadable folder ends up here, and the loop in TryClearLoaderFiles
                // goes on to the next folder.
                Program.logger.Error($"{LogPreffix}Wystąpił przeszukiwania katalogów w celu znalezienia plików do usunięcia. {ex.Message}", ex);
            }
        }

        //pobranie daty źródła i sprawdzenie czy plik nie jest starszy niż dana data = kasowanie
        private static bool TryDeleteFile(int DeleteFromDays, string file) {
            try {
                FileInfo finfo = new FileInfo(file);
                
                // The cutoff is now plus DeleteFromDays, so with -30 a file created 31 days ago is
                // deleted and one created 29 days ago is kept; creation time is used, not last
                // write time.
                if (finfo.CreationTime < DateTime.Now.AddDays(DeleteFromDays)) {
                    finfo.Delete();
                    return true;
                }
            }
            catch(Exception ex) {
                // A failed delete is logged and returns false, so it is not counted as removed.
                Program.logger.Error($"{LogPreffix}Wystąpił błąd podczas usuwania pliku: {file}. {ex.Message}", ex);
            }
            return false;
        }

        private static void LogStarClearLoaderFiles(int DeleteFromDays, IReadOnlyList<string> DirsToProcess, IReadOnlyList<string> FilePatternsToDelete) {
            string logString = LogPreffix + string.Format("Rozpoczęto proces czyszczenia plików Loadera. Czyszczenie plików sprzed: {0} dni. Lista folderów do przeprocesowania: {1}. Rodzaje plików do skasowania: {2}",
                -DeleteFromDays, string.Join(", ", DirsToProcess), string.Join(", ", FilePatternsToDelete));
            Program.logger.Info(logString);
        }

        private static void LogEndProcessLoader(string dirPath, List<string> filesToCheck, int removedFiles) {
            // The numbers appear as removed/total, for example 3/10 when three of ten matched
            // files were deleted.
            string logString = LogPreffix + string.Format("Zakończono procesowanie katalogu \"{0}\". Liczba usuniętych plików/Liczba plików w folderze: {1}/{2}.",
                dirPath, removedFiles, filesToCheck.Count);
            Program.logger.Info(logString);
        }
    }
}
