/*
 * Installs the desktop app while keeping the user's local SQLite database. It copies the database
 * to the temp folder, runs msiexec with a language transform when one is found next to the exe,
 * and then copies the backup back and deletes it, whether the install returned success or an error
 * code. Every step writes to a setup log in the temp folder. msiexec writes its own verbose log
 * next to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Setup
{
    internal class Program
    {
        // Constantes
        private const string MsiFileName = "Lorvevo.Transfer.Msi.msi";
        /// <summary>
        /// The same name is used for the live database path and for the backup name.
        /// </summary>
        private const string dbName = "LorvevoSQLite.db3";

        // Logs
        private static string logFilePath;
        /// <summary>
        /// Both paths are static so that Log and InstallMsi can reach them. Main must set them
        /// before it logs anything.
        /// </summary>
        private static string installLogPath;

        static void Main(string[] args)
        {
            // Get local appdata of the current user
            string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");

            // Create Log pathes
            string logTempDir = Path.GetTempPath();
            // Before this is set, Log's write fails and its catch drops the line.
            logFilePath = Path.Combine(logTempDir, "LorvevoSetup.log");
            // Passed to msiexec with /l*v and named in the failure message, so the details of a
            // failed install are in this file.
            installLogPath = Path.Combine(logTempDir, "LorvevoInstall.log");

            Log("Lorvevo Transfer - Installing...");
            Log($"AppData current User : {localAppData}");

            // Declare Db pathes
            string dbPath = Path.Combine(localAppData, @".lorvevo\lorvevo_transfer\" + dbName);
            // Kept in the temp folder. A later run's copy overwrites it.
            string dbBackup = Path.Combine(logTempDir, dbName + ".bak");

            // Local dir pathes
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Runs before the backup. A null result means the MSI installs without a transform.
            string transformFile = DetectTransform(exeDir);

            // Backup existing db
            BackupDb(dbPath, dbBackup);

            // Install MSI
            string msiPath = Path.Combine(exeDir, MsiFileName);
            // When the MSI is missing, setup returns here. The backup just made stays in temp and
            // is not restored, and the live database is left as it was.
            if (!File.Exists(msiPath))
            {
                Log($"MSI don't exists at path: {msiPath}", "ERROR");
                return;
            }

            // Blocks until msiexec exits.
            int exitCode = InstallMsi(msiPath, transformFile);

            // Restore DB if success
            if (exitCode == 0 || exitCode == 3010)
            {
                // 3010 is the Windows Installer code for success with a restart required, so it
                // counts as success and is only logged as a warning.
                if (exitCode == 3010)
                {
                    Log("FIXME restart required by MSI", "WARN");
                }
                RestoreDb(dbPath, dbBackup);
                Log("--- Installation successful ---");
            }
            // ... Or display log
            else
            {
                Log($"--- ERROR during installation (code {exitCode}) - cf {installLogPath} ---", "ERROR");
                // The backup is copied back on failure too, so the database from before the
                // install is put back either way.
                RestoreDb(dbPath, dbBackup);
            }
        }

        /// <summary>
        /// Autodetect langage to install to find good adequate transform file (.mst)
        /// </summary>
        private static string DetectTransform(string dir)
        {
            // Language to .mst mapping
            Dictionary<string, string> transformMap = new Dictionary<string, string>()
        {
            { "fr",  "fr-FR.mst" },
            { "de",  "de-DE.mst" },
            { "it",  "it-IT.mst" },
            { "es",  "es-ES.mst" },
        };

            try
            {
                // The culture's two-letter code; for example, "fr-CA" gives "fr", which maps to
                // "fr-FR.mst".
                string lang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                if (lang != "fr" && lang != "it" && lang != "de" && lang != "es")
                {
                    // "en" has no entry in the map, so an English or unlisted culture falls to the
                    // "unsupported" warning and returns null.
                    lang = "en";
                }
                Log($"lang: {lang}");

                if (transformMap.TryGetValue(lang, out string transformFileName))
                {
                    string transformPath = Path.Combine(dir, transformFileName);
                    // The .mst file must sit in the same folder as the setup exe.
                    if (File.Exists(transformPath))
                    {
                        Log("Transforms mst file: " + transformPath);
                        return transformPath;
                    }
                    else
                    {
                        Log($"Transform {transformFileName} unavailable", "WARN");
                    }
                }
                else
                {
                    Log($"Lang '{lang}' unsupported", "WARN");
                }
            }
            catch (Exception ex)
            {
                // Any exception also leads to null, so the install goes ahead without a transform.
                Log($"Exception while detecting transform file: {ex.Message}", "ERROR");
            }
            return null;
        }


        /// <summary>
        /// Backup existing local DB
        /// </summary>
        private static void BackupDb(string dbPath, string dbBackup)
        {
            Log($"--- BackupDb({dbPath}, {dbBackup}) ---");
            if (File.Exists(dbPath))
            {
                try
                {
                    // Overwrite is on, so a backup left in temp by an earlier run is replaced.
                    File.Copy(dbPath, dbBackup, true);
                    Log("Backup OK");
                }
                catch (Exception ex)
                {
                    // The failure is only logged, and the install still goes ahead.
                    Log($"Backup failed with exception: {ex.Message}", "ERROR");
                }
            }
            else
            {
                Log($"Nothing to backup at path: {dbPath}");
            }

        }

        /// <summary>
        /// Install or Upgrade MSI silently
        /// </summary>
        private static int InstallMsi(string msiPath, string transformPath)
        {
            Log("--- InstallMsi() ---");

            // Command lines
            string args = $"/i \"{msiPath}\" /l*v \"{installLogPath}\"";

            // Language transform file
            if (transformPath != null)
            {
                // The path is quoted so that spaces in the exe folder do not split the argument.
                args += $" TRANSFORMS=\"{transformPath}\"";
                Log("Transform : " + Path.GetFileName(transformPath));
            }

            Log("MSI args: " + args);
            ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process p = Process.Start(psi);
            // Waits with no timeout. Setup returns only once msiexec has exited.
            p.WaitForExit();
            int exitCode = p.ExitCode;
            Log($"Installation finished with exit code ({exitCode})");
            return exitCode;
        }

        /// <summary>
        /// Restore existing local DB
        /// </summary>
        private static void RestoreDb(string dbPath, string dbBackup)
        {
            if (!File.Exists(dbBackup))
            {
                // With no backup, for example when no database existed before the install, there
                // is nothing to restore and nothing to delete.
                return;
            }

            Log($"--- RestoreDb({dbPath}, {dbBackup}) ---");

            try
            {
                string dir = Path.GetDirectoryName(dbPath);
                // The folder is created when it does not exist, since File.Copy does not create
                // folders.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Overwrite is on, so any database now at that path is replaced by the copy taken
                // before the install.
                File.Copy(dbBackup, dbPath, true);
                Log("Backup restoration successfull");
            }
            catch (Exception ex)
            {
                Log($"Backup restoration failed with exception: {ex.Message}", "ERROR");
            }
            finally
            {
                // Runs whether or not the copy succeeded. Errors while deleting are ignored.
                try
                {
                    File.Delete(dbBackup);
                }
                catch { }
            }
        }

        /// <summary>
        /// Logs
        /// </summary>
        private static void Log(string message, string level = "INFO")
        {
            // Stamped with local time.
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][{level}] {message}";
            try
            {
                // Every write error is swallowed, so logging can never stop the setup.
                File.AppendAllText(logFilePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

    }
}
