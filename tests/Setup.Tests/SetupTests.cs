/*
 * xUnit tests that drive MainControl and GadgetControl against the real local-machine registry and
 * real folders beside the test runner and in the temp directory. Each test builds gadget packages
 * with Package and simulated installations with Installed, then calls Start to re-create the
 * MainControl singleton so it reads that fresh state. The constructor and Dispose run the same
 * cleanup, so every test begins and ends without the manager key, package folders or work folders.
 * Parallel runs are disabled because all tests share that registry key, the singleton and one log
 * file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Setup.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.Tests
{
    // Gadget packages are made beside the test runner, as they stand beside Setup.exe
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Every gadget subkey and the RootPath, Version and Password values sit under this key, so
        /// Dispose clears all of them by deleting it whole.
        /// </summary>
        const string ABMKey = "SOFTWARE\\BRIVERIA\\BRIVERIA Manager";
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Work = Path.Combine(Path.GetTempPath(), "Setup.Tests");
        static readonly string Stub = Path.Combine(Base, "installshield", "setup.exe");
        static readonly string Translated = Path.Combine(Base, "Translated");
        /// <summary>
        /// One log file serves the whole run. The static constructor deletes it only once, so later
        /// reads also see lines written by earlier tests.
        /// </summary>
        static readonly string LogFile = Path.Combine(Base, "Log", "Setup.Tests.log");

        static SetupTests()
        {
            File.Delete(LogFile);
            // Concatenating Base and "Log" names the same folder as LogFile only when Base ends
            // with a directory separator.
            Logger.init("Setup.Tests", Base + "Log");
            // Only the General block is enabled, so LoggerWritesEnabledBlocksOnly expects nothing
            // from the block number one above it.
            Logger.enable((int)Logger.Building_Block.General);
        }

        public SetupTests()
        {
            // xUnit creates a new instance for each test, so this call also clears anything a
            // crashed earlier run left behind.
            Dispose();
        }

        public void Dispose()
        {
            // Passing false means no exception is thrown when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(ABMKey, false);
            // Removes every folder beside the runner that holds an AppSetup.ini. That covers all
            // folders made by Package, and any other folder holding that file as well.
            foreach (string dir in Directory.GetDirectories(Base).Where(d => File.Exists(Path.Combine(d, "AppSetup.ini"))))
                Directory.Delete(dir, true);
            foreach (string dir in new[] { Work, Translated }.Where(Directory.Exists))
                Directory.Delete(dir, true);
        }

        // A gadget package: its AppSetup.ini and the stand-in setup.exe
        static string Package(string name, string version, string needReboot = "0")
        {
            // Folder names are "pkg " plus the gadget name, so names with spaces work too.
            string dir = Path.Combine(Base, "pkg " + name);
            Directory.CreateDirectory(dir);
            // The Size value "12.5MB" is expected to show up as APSize "12.5".
            File.WriteAllText(Path.Combine(dir, "AppSetup.ini"), "[AppSetup]\nName=" + name + "\nVersion=" + version +
                "\nSize=12.5MB\nNeedReboot=" + needReboot + "\nUninstallNeedReboot=0\n");
            // File.Copy throws if the target already exists, so each test may build a package name
            // only once.
            File.Copy(Stub, Path.Combine(dir, "setup.exe"));
            return dir;
        }

        // What a gadget's own installer leaves: its folder, its uninstaller's folder and its subkey
        static string Installed(string name, string version)
        {
            string dir = Path.Combine(Work, name, "Installer");
            Directory.CreateDirectory(dir);
            File.Copy(Stub, Path.Combine(dir, "setup.exe"));
            File.WriteAllText(Path.Combine(dir, "data1.cab"), "");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ABMKey + "\\" + name))
            {
                // The recorded AppSetup path ends with a forward slash, unlike the other paths
                // here.
                key.SetValue("AppSetup", Path.Combine(Work, name) + "/");
                key.SetValue("Version", version);
                // UninstallPath points at the copied setup.exe inside the Installer folder.
                // Uninstall tests read the setup.log written beside it.
                key.SetValue("UninstallPath", Path.Combine(dir, "setup.exe"));
            }
            return dir;
        }

        static MainControl Start()
        {
            // Destroying first makes Initialize read again the packages and registry entries a
            // test has just created.
            MainControl.Instance().Destroy();
            Assert.True(MainControl.Instance().Initialize());
            // Mono's registry keeps key names in lower case, where Windows keeps the case they were written in
            string[] names = { "Alpha", "Beta", "Gamma", "USB Lock", "System Information", "Missing", "BRIVERIA Business Manager" };
            foreach (GadgetControl gc in MainControl.Instance().UninstallGadgetControls)
                gc.APName = names.Single(n => string.Equals(n, gc.APName, StringComparison.OrdinalIgnoreCase));
            return MainControl.Instance();
        }

        static GadgetControl Gadget(string name)
        {
            return MainControl.Instance().GadgetControls.Single(gc => gc.APName == name);
        }

        static string Read(string path)
        {
            if (!File.Exists(path))
                return "";
            // FileShare.ReadWrite allows reading a log that the Logger or a running setup.exe
            // still holds open. A missing file reads as "", which tests use to assert that nothing
            // ran.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void GadgetListComesFromPackagesAndRegistry()
        {
            Package("Alpha", "1.0.0");
            Package("Beta", "2.0.0");
            Package("Gamma", "1.0.0");
            Installed("Beta", "1.5.0");
            Installed("Gamma", "1.0.0");
            MainControl.Instance().WriteRegistryKey("RootPath", "/opt/BRIVERIA Manager/");

            MainControl main = Start();

            Assert.Equal(3, main.GadgetControls.Count);
            // Alpha has no subkey and Beta's installed 1.5.0 is older than its 2.0.0 package, so
            // both read "Non-existent". Gamma's installed version equals its package version, so
            // it reads "Ready" and is not selected.
            Assert.Equal(new[] { "Non-existent", "Non-existent", "Ready" }, new[] { "Alpha", "Beta", "Gamma" }.Select(n => Gadget(n).APStatus));
            Assert.Equal(new[] { true, true, false }, new[] { "Alpha", "Beta", "Gamma" }.Select(n => Gadget(n).IsSelected));
            Assert.Equal("12.5", Gadget("Alpha").APSize);
            // A gadget without a registry subkey reports version 0.0.0.
            Assert.Equal("0.0.0", Gadget("Alpha").APInstalledVersion);
            Assert.Equal("1.5.0", Gadget("Beta").APInstalledVersion);
            // Sorting makes the check independent of the order in which registry subkeys are
            // listed.
            Assert.Equal(new[] { "Beta", "Gamma" }, main.UninstallGadgetControls.Select(gc => gc.APName).OrderBy(n => n));
            Assert.Equal("/opt/BRIVERIA Manager/", main.RootPath);
        }

        [Fact]
        public void InstallNewGadget()
        {
            string package = Package("Alpha", "1.0.0", "1");
            Start();
            string target = Path.Combine(Work, "Alpha");
            Directory.CreateDirectory(target);
            // The AppSetup value names the folder that receives the copied AppSetup.ini, checked
            // below.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ABMKey + "\\Alpha"))
                key.SetValue("AppSetup", target + "/");

            Gadget("Alpha").ProcessInstall();

            Assert.Matches("^-s -f2.*Install.log\n$", Read(Path.Combine(package, "setup.log")));
            Assert.Equal(Read(Path.Combine(package, "AppSetup.ini")), Read(Path.Combine(target, "AppSetup.ini")));
            // The package was built with NeedReboot=1, and that flag sets IsShouldReboot.
            Assert.True(MainControl.Instance().IsShouldReboot);
        }

        [Fact]
        public void UpgradeUninstallsFirst()
        {
            string package = Package("Beta", "2.0.0");
            string installed = Installed("Beta", "1.0.0");
            string abmPackage = Package("BRIVERIA Business Manager", "3.1.0");
            string abmInstaller = Installed("BRIVERIA Business Manager", "3.0.0");
            // RootPath is set on the instance Start returns, because a later Start would start
            // over with a new one.
            Start().RootPath = Work + "/";

            Gadget("Beta").ProcessInstall();
            Gadget("BRIVERIA Business Manager").ProcessInstall();

            // Upgrading from 1.0.0 to 2.0.0 is expected to remove the old installation's Installer
            // folder before the new package runs.
            Assert.False(Directory.Exists(installed));
            Assert.StartsWith("-s -f2", Read(Path.Combine(package, "setup.log")));
            // BRIVERIA Business Manager's installer folder is deleted directly, with no Start menu folder to delete
            Assert.False(Directory.Exists(abmInstaller));
            Assert.StartsWith("-s -f2", Read(Path.Combine(abmPackage, "setup.log")));

            // With no UninstallPath, the drive root ("\\") is not taken for its installer folder
            File.Delete(Path.Combine(abmPackage, "setup.log"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ABMKey + "\\BRIVERIA Business Manager"))
                key.DeleteValue("UninstallPath");
            // Start runs again so the instance reloads the subkey without its UninstallPath.
            Start().RootPath = Work + "/";
            Gadget("BRIVERIA Business Manager").ProcessInstall();
            Assert.StartsWith("-s -f2", Read(Path.Combine(abmPackage, "setup.log")));
        }

        [Fact]
        public void ProtectedSoftwareIsKeptWhileAPasswordIsSet()
        {
            string package = Package("USB Lock", "2.0.0");
            string installed = Installed("USB Lock", "1.0.0");
            MainControl.Instance().WriteRegistryKey("Password", "secret");
            MainControl main = Start();

            // The stored password is read here, and while it is set, both the install and the
            // uninstall below must leave every setup.log empty.
            main.CheckBRIVERIAManagerPassword();
            Gadget("USB Lock").ProcessInstall();
            main.UninstallGadgetControls.Single().ProcessUnInstall();

            Assert.False(main.IsUpgradeProtectedSoftware);
            Assert.Equal("", Read(Path.Combine(package, "setup.log")) + Read(Path.Combine(installed, "setup.log")));

            MainControl.Instance().WriteRegistryKey("Password", "");
            // Once the password is cleared and checked again, the uninstall does run and
            // IsUpgradeProtectedSoftware turns true.
            main.CheckBRIVERIAManagerPassword();
            main.UninstallGadgetControls.Single().ProcessUnInstall();

            Assert.True(main.IsUpgradeProtectedSoftware);
            Assert.StartsWith("-s -u", Read(Path.Combine(installed, "setup.log")));
        }

        [Fact]
        public void UninstallRunsEachUninstaller()
        {
            string alpha = Installed("Alpha", "1.0.0");
            string system = Installed("System Information", "1.0.0");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ABMKey + "\\Missing"))
                key.SetValue("UninstallPath", Path.Combine(Work, "Missing", "setup.exe"));
            MainControl main = Start();

            foreach (GadgetControl gc in main.UninstallGadgetControls)
                gc.ProcessUnInstall();

            Assert.Matches("^-s -u /f1.*setup.iss\n$", Read(Path.Combine(alpha, "setup.log")));
            // Alpha's uninstaller ran, and its setup.exe was then removed. System Information's
            // setup.exe is expected to stay.
            Assert.False(File.Exists(Path.Combine(alpha, "setup.exe")));
            Assert.True(File.Exists(Path.Combine(system, "setup.exe")));
            // The text is searched for in the whole shared log, not only in lines from this test.
            Assert.Contains("ProcessUnInstall error", Read(LogFile));

            main.DeleteABMRegistry();
            Assert.Null(Registry.LocalMachine.OpenSubKey(ABMKey));
        }

        [Fact]
        public void PrepareForInstall()
        {
            Package("BRIVERIA Business Manager", "3.1.0");
            string abm = Path.Combine(Work, "BRIVERIA Manager");
            Directory.CreateDirectory(Work);
            // A copy of /bin/sleep under the manager's file name gives CloseABMApp a process to
            // find. This needs a Unix-like host.
            File.Copy("/bin/sleep", abm);
            Process running = Process.Start(abm, "60");
            MainControl main = Start();

            main.WriteRegistryKey("RootPath", Work + "/");
            main.WriteVersion();
            main.CloseABMApp();

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ABMKey))
                Assert.Equal(new[] { Work + "/", "3.1.0" }, new[] { key.GetValue("RootPath"), key.GetValue("Version") });
            // A non-zero exit code shows the 60-second sleep was ended early, not finished
            // normally.
            Assert.True(running.HasExited && running.ExitCode != 0);
            Assert.True(main.GetTotalFreeSpaceMB(Base) > 0);
        }

        [Fact]
        public void ForceUpgradeKeepsAppSetupIni()
        {
            Package("BRIVERIA Business Manager", "3.1.0");
            Directory.CreateDirectory(Work);
            // The text "installed" marks the root AppSetup.ini, which the forced upgrade must not
            // overwrite.
            File.WriteAllText(Path.Combine(Work, "AppSetup.ini"), "installed");
            MainControl main = Start();
            main.RootPath = Work + "/";

            main.PrepareFroForceUpgrade();
            Gadget("BRIVERIA Business Manager").ProcessInstall();
            // Recovering restores the saved AppSetup.ini and removes the .bak copy made by
            // PrepareFroForceUpgrade.
            main.RecoverForceUpgradeFile();

            Assert.Equal("installed", Read(Path.Combine(Work, "AppSetup.ini")));
            Assert.False(File.Exists(Path.Combine(Work, "AppSetup.ini.bak")));
        }

        [Fact]
        public void TranslateReadsTheGadgetsLanguageFiles()
        {
            // The current UI culture's LCID is mapped to the "Testish" folder, so the lookup lands
            // on the test translation on any machine.
            string lcid = System.Globalization.CultureInfo.CurrentUICulture.LCID.ToString();
            Directory.CreateDirectory(Path.Combine(Translated, "LangFiles", "Testish"));
            File.WriteAllText(Path.Combine(Translated, "LangFiles", "AsMultiLang.ini"), "[Languages]\n" + lcid + "=Testish\n");
            File.WriteAllText(Path.Combine(Translated, "LangFiles", "Testish", "Testish.ini"), "[Translations]\nInstall=Installieren\n");
            Start();

            Assert.Equal("Installieren", MultiLanguage.Translate("Install", "Translated"));
            // A key with no translation comes back unchanged, and so does any key when no folder
            // name is given.
            Assert.Equal("Finished", MultiLanguage.Translate("Finished", "Translated"));
            Assert.Equal("Install", MultiLanguage.Translate("Install"));
            Assert.Equal("English", MultiLanguage.GetCountryName());
            // The checked text must not appear anywhere in the shared log.
            Assert.DoesNotContain("!System.IO.File.Exists", Read(LogFile));
        }

        [Fact]
        public void LoggerWritesEnabledBlocksOnly()
        {
            Logger.log_info("info line", "SetupTests", "Logger");
            Logger.log_error("error line", -1, "SetupTests", "Logger");
            // Block -1 is written, but General+1 is not, because Logger.enable turned on only
            // General.
            Logger.log_error("disabled line", (int)Logger.Building_Block.General + 1, "SetupTests", "Logger");

            string log = Read(LogFile);
            // Each line holds the level, then class and method joined by a dot, then a colon and
            // the message.
            Assert.Contains("INFO SetupTests.Logger: info line", log);
            Assert.Contains("ERROR SetupTests.Logger: error line", log);
            Assert.DoesNotContain("disabled line", log);
        }
    }
}
