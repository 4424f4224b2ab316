/*
 * Models one installable package: Initialize compares the offered version with the installed one
 * to set a status and default selection, and ProcessInstall runs the package's installer as a
 * child process. When the package is already present, the old copy is removed first, either by
 * deleting folders directly for the manager package or by running ProcessUnInstall and polling
 * until the uninstaller's files are gone. After installing, a settings file is copied to the
 * installed package. Reboot needs go to the shared controller's IsShouldReboot flag, and the
 * action methods log and swallow their exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace Setup.Controls
{
    class GadgetControl
    {
        public GadgetControl()
        {
            this.ISExistedInOS = false;
            this.IsNeedReboot = false;
            this.IsUninstallNeedReboot = false;
            this.APName = null;
            this.APSize = null;
            this.APNewVersion = null;
            this.APInstalledVersion = null;
            this.APStatus = null;
            this.APInstallPath = null;
            this.APUninstallPath = null;
            this.m_isGadgetInitialized = false;

            this.IsSelected = false;
        }

        public void Initialize(bool bExistedInOS, 
        bool bNeedReboot, 
        bool bUninstallNeedReboot,
        string szAPName, 
        string szAPSize, 
        string szAPNewVersion, 
        string szAPInstalledVersion,
        string szAPInstallPath,
        string szAPUninstallPath)
        {
           try{

           this.ISExistedInOS = bExistedInOS;
           this.IsNeedReboot = bNeedReboot;
           this.IsUninstallNeedReboot = bUninstallNeedReboot;
           this.APName = szAPName;
           // Drops the last two characters of the size text, so "120MB" becomes "120"; a shorter
           // string throws, the catch logs it, and the versions and paths stay unset.
           this.APSize = szAPSize.Remove(szAPSize.Length - 2);

           this.APNewVersion = szAPNewVersion;
           // A missing installed version is stored as "0.0.0", which the list row also reads as
           // not installed and shows as None.
           if ( szAPInstalledVersion==null || szAPInstalledVersion == "")
               this.APInstalledVersion = "0.0.0";
           else
                this.APInstalledVersion = szAPInstalledVersion;

            Version APnewVersion = new Version(szAPNewVersion);
            Version APinstallVersion = new Version(this.APInstalledVersion);

            // For example 2.1.0 against 2.0.5 gives a positive result, so the package is marked
            // Non-existent and preselected; an equal or older offered version gives Ready. With no
            // installed version, any offered version above 0.0.0 counts as newer.
            int result = APnewVersion.CompareTo(APinstallVersion);
            if (result > 0)
                this.APStatus = "Non-existent";
            else
                this.APStatus = "Ready";

            this.APInstallPath = szAPInstallPath;
            this.APUninstallPath = szAPUninstallPath;

            if (this.APStatus == "Non-existent")
                this.IsSelected = true;

           } catch (Exception e) {
                Logger.log_error("Exception: " + e.ToString(), (int)Setup.Controls.Logger.Building_Block.General, "GadgetControl", "Initialize");
           }


            // Set even when the catch above ran, so the flag only says that Initialize was called.
            this.m_isGadgetInitialized = true;
        }
        
        /// <summary>
        /// Fills in only the name and uninstaller path, which with the reboot flag is all
        /// ProcessUnInstall reads.
        /// </summary>
        public void UninstallInitialize(
        string szAPName,
        string szAPUninstallPath)
        {
            try
            {

                this.APName = szAPName;
                this.APUninstallPath = szAPUninstallPath;

            }
            catch (Exception e)
            {
                Logger.log_error("Exception: " + e.ToString(), (int)Setup.Controls.Logger.Building_Block.General, "GadgetControl", "UninstallInitialize");
            }
        }

        public void ProcessInstall()
        {
           //Uninstall first
           try {           
            Logger.log_info("Enter ProcessInstall(): " + this.APName, "GadgetControl", "ProcessInstall");
            
            // ISExistedInOS means an earlier copy must be removed first; without it the installer
            // is run directly.
            if (ISExistedInOS)
            {
            
                if (this.APName == null || this.APName == "")
                {
                    Logger.log_error("this.APName == null or empty", (int)Setup.Controls.Logger.Building_Block.General, "GadgetControl", "ProcessInstall");
                    return;
                }

                //For ABM Uninstall. Delete directly
                if (this.APName == "BRIVERIA Business Manager")
                {
                    // Uses the uninstaller's folder, falling back to a fixed folder under Program
                    // Files when the path has no folder or that folder is missing; it and the
                    // start-menu shortcut folder are deleted without running any uninstaller.
                    string szABMInstallerPath = Path.GetDirectoryName(this.APUninstallPath) + "\\";

                    if (szABMInstallerPath == "\\" || !Directory.Exists(szABMInstallerPath))
                        szABMInstallerPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\InstallShield Installation Information\\{F5E5AD85-4A90-4604-A887-464D3818D8FD}\\";
                    if (Directory.Exists(szABMInstallerPath))
                        Directory.Delete(szABMInstallerPath, true);

                    string szABMLinkPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) + "\\BRIVERIA\\BRIVERIA Manager";
                    if (Directory.Exists(szABMLinkPath))
                        Directory.Delete(szABMLinkPath, true);
                }
                else
                {
                    //for USB Lock not to uninstall,use reinstall
                    if (this.APName == "USB Lock" && MainControl.Instance().IsUpgradeProtectedSoftware == false)
                    {
                        return;
                    }


                    // The loop below then waits on the uninstaller's files rather than on its
                    // process.
                    ProcessUnInstall();

                    //Wait for uninstall process complete
                    string dirPath = Path.GetDirectoryName(this.APUninstallPath);

                    bool isUninstallFinished = false;
                    int iWait_time = 0;
                    // Polls every 5 seconds while the uninstaller or its data1.cab still exists;
                    // the loop runs at most 61 times, about five minutes, before giving up and
                    // only logging a timeout.
                    do
                    {
                        iWait_time++;
                        if (File.Exists(this.APUninstallPath) || File.Exists(dirPath + "\\data1.cab"))
                        {
                            System.Threading.Thread.Sleep(5000);
                        }
                        else
                        {
                            // Once both files are gone it waits 2 more seconds and removes the
                            // leftover folder, skipping the delete if the folder is already gone.
                            System.Threading.Thread.Sleep(2000);
                            isUninstallFinished = true;

                            if (!Directory.Exists(dirPath))
                                break;

                            Directory.Delete(dirPath, true);

                            break;
                        }
                    } while (iWait_time <= 60);

                    if (!isUninstallFinished)
                        Logger.log_error("Uninstall TIMEOUT but not finish!", (int)Setup.Controls.Logger.Building_Block.General, "GadgetControl", "ProcessInstall");

                    System.Threading.Thread.Sleep(6000);
                }

            }

           

            
             if (IsNeedReboot)
                MainControl.Instance().IsShouldReboot = true;

            string logFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\BRIVERIA\\BRIVERIA Manager\\Install.log";
            // The log path is quoted so a path with spaces stays one argument after the -f2
            // switch.
            string cmdString = "-s -f2\"" + logFile + "\"";
           
            Process p = new Process();
            p.StartInfo.FileName = this.APInstallPath;
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.Arguments = cmdString;
            p.StartInfo.WorkingDirectory = "";
            p.Start();
            // Blocks this thread until the installer process ends, so the settings copy below runs
            // after the installer has finished.
            p.WaitForExit();

            CopyIniFileToGadgetFolder();

            System.Threading.Thread.Sleep(3000);

            Logger.log_info("Finish ProcessInstall(): " + this.APName, "GadgetControl", "ProcessInstall");

            } catch (Exception e) {
                                    Logger.log_error("Exception: " + e.ToString(), (int)Setup.Controls.Logger.Building_Block.General, "GadgetControl", "ProcessInstall");
            }
        }

        /// <summary>
        /// Always skips the package named System Information, and skips the two protected packages
        /// unless the controller allows upgrading them; otherwise it needs an existing uninstaller
        /// file before running it.
        /// </summary>
        public void ProcessUnInstall()
        {

            try
            {

                if (this.APName == "System Information")
                    return;

                if (this.APName == "USB Lock" || this.APName == "BRIVERIA Business Manager")
                {
                    if(MainControl.Instance().IsUpgradeProtectedSoftware == false)
                        return;
                }

                if (this.APUninstallPath == null || this.APUninstallPath == "" || !File.Exists(this.APUninstallPath))
                {
                    Logger.log_error("ProcessUnInstall error: this.APUninstallPath == null", (int)Setup.Controls.Logger.Building_Block.General, "GadgetControl", "ProcessUnInstall");
                    return;

                }

                // Expects the response file setup.iss in the uninstaller's own folder and passes
                // it, quoted, after /f1.
                string issPath = Path.GetDirectoryName(this.APUninstallPath) + "\\setup.iss";

                string cmdString = "-s -u /f1\"" + issPath + "\"";

                if (IsUninstallNeedReboot)
                    MainControl.Instance().IsShouldReboot = true;

                Process p = new Process();
                p.StartInfo.FileName = this.APUninstallPath;
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.Arguments = cmdString;
                p.StartInfo.WorkingDirectory = "";
                p.Start();
                p.WaitForExit();



            }
            catch (Exception e)
            {

                Logger.log_error("Exception: " + e.ToString(), (int)Setup.Controls.Logger.Building_Block.General, "GadgetControl", "ProcessUnInstall");
            }
        }

        /// <summary>
        /// Copies AppSetup.ini from the installer's folder to the installed package: for the
        /// manager package under the controller's RootPath, for the others under the folder held in
        /// the registry value AppSetup.
        /// </summary>
        private void CopyIniFileToGadgetFolder()
        {
             try
            {
            
                string titlePath = System.IO.Path.GetDirectoryName(this.APInstallPath) + "\\AppSetup.ini";

                string targetIniPath = "";

                if (APName == "BRIVERIA Business Manager")
                {
                    targetIniPath = MainControl.Instance().RootPath + "AppSetup.ini";
                }
                else
                {
                    Microsoft.Win32.RegistryKey RegistryLM = null;
                    string installPath = null;

                    // OpenSubKey returns null when the key is absent, so GetValue then throws and
                    // the copy is only logged as failed.
                    RegistryLM = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\BRIVERIA\\BRIVERIA Manager\\" + APName);
                    installPath = (String)RegistryLM.GetValue("AppSetup");

                    // The stored folder is joined without a separator, so it must end with a
                    // backslash for the file to land inside it.
                    if (installPath != null)
                        targetIniPath = installPath + "AppSetup.ini";
                }

                // Nothing is copied when no target was found; an existing target file is
                // overwritten.
                if (targetIniPath != "")
                    File.Copy(titlePath, targetIniPath, true);
            
             } catch (Exception e) {
                                    Logger.log_error("Exception: " + e.ToString(), (int)Setup.Controls.Logger.Building_Block.General, "GadgetControl", "CopyIniFileToGadgetFolder");
             }
        }


        public bool ISExistedInOS
        {
            get;
            set;
        }

        public bool IsNeedReboot
        {
            get;
            set;
        }

        public bool IsUninstallNeedReboot
        {
            get;
            set;
        }
        
        public string APName
        {
            get;
            set;
        }

        public string APSize
        {
            get;
            set;
        }
        public string APNewVersion
        {
            get;
            set;
        }

        public string APInstalledVersion
        {
            get;
            set;
        }

        public string APStatus
        {
            get;
            set;
        }

        public string APInstallPath
        {
            get;
            set;
        }

        public string APUninstallPath
        {
            get;
            set;
        }
        
        public bool IsGadgetInitialized { get { return m_isGadgetInitialized; } }

        public bool IsSelected { get; set; }

        private bool m_isGadgetInitialized;
    }
}
