/*
 * Runs the built setup bootstrapper as a child dotnet process inside a private temp tree.
 * LOCALAPPDATA, TMPDIR and the locale point at test folders, and the msiexec stub comes first on
 * PATH. Each test lays out package files and a database file, runs the bootstrapper to completion,
 * then checks its log and the database left behind. The four cases are a backup and restore around
 * an install, a missing package, a failing install, and a French transform.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Lorvevo.Tests
{
    /// <summary>
    /// Runs the installer bootstrapper as its users run it, with the msiexec.exe stand-in of stubs/ on PATH.
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// One temp tree per test; Dispose deletes it whole, including the copied binaries.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("setup").FullName;
        private readonly string _exeDir, _appData, _temp, _dbPath;

        public SetupTests()
        {
            _exeDir = Directory.CreateDirectory(Path.Combine(_root, "exe")).FullName;
            _appData = Directory.CreateDirectory(Path.Combine(_root, "appdata")).FullName;
            _temp = Directory.CreateDirectory(Path.Combine(_root, "temp")).FullName;
            // Only the entry assembly and its runtime config are copied, so that the package files
            // the tests write into _exeDir sit beside it, where the asserts expect them to be
            // found.
            foreach (var name in new[] { "Setup.dll", "Setup.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(_exeDir, name));
            }
            // The file the bootstrapper backs up and restores; tests write it before a run and
            // compare its text afterwards.
            _dbPath = Path.Combine(_appData, @".lorvevo\lorvevo_transfer\LorvevoSQLite.db3");
        }

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Blocks until the bootstrapper exits, then returns its whole log; lang is set as both
        /// LANG and LC_ALL, and the bootstrapper picks its language from it.
        /// </summary>
        private string Run(string lang = "en_US.UTF-8")
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(_exeDir, "Setup.dll")}\"") { UseShellExecute = false };
            psi.Environment["LOCALAPPDATA"] = _appData;
            psi.Environment["TMPDIR"] = _temp;
            psi.Environment["LANG"] = lang;
            psi.Environment["LC_ALL"] = lang;
            // The stub folder comes first, so the msiexec found on PATH is the stub.
            psi.Environment["PATH"] = TestPaths.Stub("msiexec") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
            }
            // The log is read from the redirected TMPDIR, so each test sees only its own run.
            return File.ReadAllText(Path.Combine(_temp, "LorvevoSetup.log"));
        }

        // MSI and MST files are compound-storage files: the stand-in installer checks their signature.
        private void WritePackage(string name) => File.WriteAllBytes(Path.Combine(_exeDir, name), new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 1, 2, 3 });

        [Fact]
        public void InstallBacksUpAndRestoresTheDatabase()
        {
            WritePackage("Lorvevo.Transfer.Msi.msi");
            // Existing user data that the install must back up and put back unchanged.
            File.WriteAllText(_dbPath, "user data");

            var log = Run();

            Assert.Contains("Backup OK", log);
            Assert.Contains("Installation finished with exit code (0)", log);
            Assert.Contains("Backup restoration successfull", log);
            Assert.Equal("user data", File.ReadAllText(_dbPath));
            // The temporary backup copy must be gone once it has been restored.
            Assert.False(File.Exists(Path.Combine(_temp, "LorvevoSQLite.db3.bak")));
            // An English locale passes no transform.
            Assert.DoesNotContain("TRANSFORMS=", log);
        }

        [Fact]
        public void MissingPackageIsLoggedAndTheDatabaseLeftAlone()
        {
            File.WriteAllText(_dbPath, "user data");

            var log = Run();

            // Without a package the install step is never reached and the database is untouched.
            Assert.Contains("MSI don't exists at path", log);
            Assert.DoesNotContain("InstallMsi", log);
            Assert.Equal("user data", File.ReadAllText(_dbPath));
        }

        [Fact]
        public void FailedInstallStillRestoresTheDatabase()
        {
            // Text without the compound-file signature, which the stub installer rejects, so the
            // install fails.
            File.WriteAllText(Path.Combine(_exeDir, "Lorvevo.Transfer.Msi.msi"), "not a package");
            File.WriteAllText(_dbPath, "user data");

            var log = Run();

            // A Unix exit status keeps the low 8 bits of the installer's 1620.
            Assert.Contains($"ERROR during installation (code {1620 & 0xFF})", log);
            Assert.Contains("Backup restoration successfull", log);
            Assert.Equal("user data", File.ReadAllText(_dbPath));
        }

        [Fact]
        public void FrenchCulturePassesTheFrenchTransform()
        {
            WritePackage("Lorvevo.Transfer.Msi.msi");
            WritePackage("fr-FR.mst");

            var log = Run("fr_FR.UTF-8");

            // A French locale must yield language fr, and the transform's full quoted path in the
            // installer arguments.
            Assert.Contains("lang: fr", log);
            Assert.Contains($"TRANSFORMS=\"{Path.Combine(_exeDir, "fr-FR.mst")}\"", log);
        }
    }
}
