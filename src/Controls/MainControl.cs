/*
 * Holds the setup program's shared state in one lazily created instance. Initialize parses
 * command-line switches and reads each package's AppSetup.ini beside the executable and the
 * product's key under HKLM. From these it builds two lists: packages offered for install, and
 * subkeys already installed. Other methods use that state or the registry to check for a password
 * value, kill the running manager process, report free disk space, write the version, and back up
 * or restore the installed AppSetup.ini around a forced upgrade. Failures are logged as unfiltered
 * errors and otherwise swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Setup.Controls
{
    class MainControl
    {
        private const string _ABMRegistryKey_ = "SOFTWARE\\BRIVERIA\\BRIVERIA Manager";
        private const string _AppSetupSection_ = "AppSetup";
        private const string _ABMName_ = "BRIVERIA Business Manager";

        /// <summary>
        /// Created on the first call to Instance and returned unchanged afterwards.
        /// </summary>
        private static MainControl m_Instance = null;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        public static MainControl Instance()
        {
            if (m_Instance == null)
                m_Instance = new MainControl();

            return m_Instance;
        }

        private MainControl()
        {
            this.GadgetControls = new List<GadgetControl>();
            this.UninstallGadgetControls = new List<GadgetControl>();
            // Starts true; only the password check below changes it.
            this.IsUpgradeProtectedSoftware = true;
        }

        public bool Initialize()
        {
            try
            {
                // The first element is the program path, which matches no switch; unknown
                // arguments are ignored and a repeated switch just sets the same flag again.
                foreach (string szArg in Environment.GetCommandLineArgs())
                {
                    if (szArg == "-s")
                        this.IsSilentInstall = true;
                    else if (szArg == "-u")
                        this.IsDoingUninstall = true;
                    else if (szArg == "-f")
                        this.IsForceUpgrade = true;
                }

                MultiLanguage.IniInitial("Resource");

                using (RegistryKey abmKey = Registry.LocalMachine.OpenSubKey(_ABMRegistryKey_))
                {
                    // RootPath stays null when the product key does not exist.
                    this.RootPath = (abmKey == null) ? null : (string)abmKey.GetValue("RootPath");

                    // Each folder beside Setup.exe that holds an AppSetup.ini is a gadget package
                    foreach (string szGadgetFolder in Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory))
                    {
                        string szIniPath = szGadgetFolder + "\\AppSetup.ini";
                        if (!File.Exists(szIniPath))
                            continue;

                        // Name is also the subkey looked up under the product key; when that
                        // subkey exists the package counts as installed, and its installed version
                        // and uninstall path come from it.
                        string szName = ReadAppSetup(szIniPath, "Name");
                        using (RegistryKey gadgetKey = (abmKey == null) ? null : abmKey.OpenSubKey(szName))
                        {
                            GadgetControl gc = new GadgetControl();
                            // Each reboot flag is true only when the INI value is exactly 1; a
                            // missing key reads as empty, so false.
                            gc.Initialize(gadgetKey != null,
                                ReadAppSetup(szIniPath, "NeedReboot") == "1",
                                ReadAppSetup(szIniPath, "UninstallNeedReboot") == "1",
                                szName,
                                ReadAppSetup(szIniPath, "Size"),
                                ReadAppSetup(szIniPath, "Version"),
                                (gadgetKey == null) ? null : (string)gadgetKey.GetValue("Version"),
                                szGadgetFolder + "\\setup.exe",
                                (gadgetKey == null) ? null : (string)gadgetKey.GetValue("UninstallPath"));
                            this.GadgetControls.Add(gc);
                        }
                    }

                    // Each subkey of the product key is an installed gadget
                    if (abmKey != null)
                    {
                        // Every subkey becomes an uninstall entry, including ones with no matching
                        // package folder.
                        foreach (string szSubKey in abmKey.GetSubKeyNames())
                        {
                            using (RegistryKey gadgetKey = abmKey.OpenSubKey(szSubKey))
                            {
                                GadgetControl gc = new GadgetControl();
                                gc.UninstallInitialize(szSubKey, (string)gadgetKey.GetValue("UninstallPath"));
                                this.UninstallGadgetControls.Add(gc);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Block -1 bypasses filtering so the error is always written; an exception
                // part-way through leaves both lists partly filled.
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "Initialize");
                return false;
            }
        }

        public bool Destroy()
        {
            try
            {
                this.GadgetControls.Clear();
                this.UninstallGadgetControls.Clear();
                return true;
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "Destroy");
                return false;
            }
        }

        // BRIVERIA Business Manager writes the value Password once its password is set
        public void CheckBRIVERIAManagerPassword()
        {
            // Reset first so that an exception while reading leaves the flag false.
            this.IsUpgradeProtectedSoftware = false;
            try
            {
                using (RegistryKey abmKey = Registry.LocalMachine.OpenSubKey(_ABMRegistryKey_))
                {
                    object password = (abmKey == null) ? null : abmKey.GetValue("Password");
                    // A missing key, a missing value or an empty string all count as no password
                    // and set the flag true.
                    if (password == null || password.ToString() == "")
                        this.IsUpgradeProtectedSoftware = true;
                    else
                        Logger.log_info("A password of BRIVERIA Business Manager is set: USB Lock and BRIVERIA Business Manager are kept", "MainControl", "CheckBRIVERIAManagerPassword");
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "CheckBRIVERIAManagerPassword");
            }
        }

        public void CloseABMApp()
        {
            try
            {
                // Kills every process with that name and waits for each to exit; an exception ends
                // the loop, so later processes are not reached.
                foreach (Process p in Process.GetProcessesByName("BRIVERIA Manager"))
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "CloseABMApp");
            }
        }

        public long GetTotalFreeSpaceMB(string szPath)
        {
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(szPath));
                // Integer division truncates: 1,610,612,736 free bytes give 1536 and 1,048,575
                // give 0. The catch also returns 0, so a failure looks the same as a full drive.
                return drive.TotalFreeSpace / (1024 * 1024);
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "GetTotalFreeSpaceMB");
                return 0;
            }
        }

        public void WriteRegistryKey(string szName, string szValue)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so this works before the product key
                // exists.
                using (RegistryKey abmKey = Registry.LocalMachine.CreateSubKey(_ABMRegistryKey_))
                {
                    abmKey.SetValue(szName, szValue);
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "WriteRegistryKey");
            }
        }

        public void WriteVersion()
        {
            try
            {
                foreach (GadgetControl gc in this.GadgetControls)
                {
                    // Only the package whose INI Name equals the manager's product name writes
                    // Version; if none matches, nothing is written.
                    if (gc.APName == _ABMName_)
                        WriteRegistryKey("Version", gc.APNewVersion);
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "WriteVersion");
            }
        }

        // A forced upgrade keeps the installed BRIVERIA Manager AppSetup.ini
        public void PrepareFroForceUpgrade()
        {
            try
            {
                // The file name is appended directly to RootPath, so RootPath must end with a
                // separator for this to point inside the folder.
                string szIniPath = this.RootPath + "AppSetup.ini";
                if (File.Exists(szIniPath))
                    File.Copy(szIniPath, szIniPath + ".bak", true);
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "PrepareFroForceUpgrade");
            }
        }

        public void RecoverForceUpgradeFile()
        {
            try
            {
                string szIniPath = this.RootPath + "AppSetup.ini";
                if (File.Exists(szIniPath + ".bak"))
                {
                    // Copying before deleting means that if the copy throws, the backup survives
                    // for another attempt.
                    File.Copy(szIniPath + ".bak", szIniPath, true);
                    File.Delete(szIniPath + ".bak");
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "RecoverForceUpgradeFile");
            }
        }

        public void DeleteABMRegistry()
        {
            try
            {
                // Passing false makes a missing key no error; the whole tree is removed, including
                // every installed package subkey.
                Registry.LocalMachine.DeleteSubKeyTree(_ABMRegistryKey_, false);
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainControl", "DeleteABMRegistry");
            }
        }

        private string ReadAppSetup(string szIniPath, string szKey)
        {
            // Values longer than the 255-character buffer come back truncated.
            StringBuilder szResult = new StringBuilder(255);
            // A missing file, section or key yields the empty default.
            GetPrivateProfileString(_AppSetupSection_, szKey, "", szResult, 255, szIniPath);

            return szResult.ToString();
        }

        public List<GadgetControl> GadgetControls { get; private set; }

        public List<GadgetControl> UninstallGadgetControls { get; private set; }

        public bool IsSilentInstall { get; private set; }

        public bool IsDoingUninstall { get; private set; }

        public bool IsForceUpgrade { get; private set; }

        public bool IsShouldReboot { get; set; }

        public bool IsUpgradeProtectedSoftware { get; private set; }

        public string RootPath { get; set; }

    } // end: class MainControl

} // end: namespace Setup.Controls
