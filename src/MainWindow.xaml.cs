/*
 * Drives an installer window that either installs a set of selected applications (gadgets) or
 * uninstalls them, depending on flags read from MainControl.Instance(). In uninstall mode the
 * constructor keeps the window hidden and checks through the Windows Terminal Services API that
 * only one user is logged on. It then asks for confirmation and starts a background worker that
 * uninstalls each gadget, polls until the uninstallers disappear, and offers a reboot. In install
 * mode SourceInitialize localizes the UI, sizes the space figures and prepares the install worker.
 * The install button (or silent mode) then fixes the root folder and installs each selected,
 * non-existent gadget while reporting progress. The InstallStatus string ("BeforeInstall",
 * "Installing", "InstallComplete") is the state shared by the close and install buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using Microsoft.Win32;
using System.Threading;
using Setup.Controls;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WinForm = System.Windows.Forms;


namespace Setup
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Connection states of a Terminal Services session. The members take their numbers from
        /// their order (0 to 9), so the order must match the native enumeration for values
        /// marshalled back in WTS_SESSION_INFO.State to map correctly.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Information classes passed by ordinal to WTSQuerySessionInformation. WTSUserName is 5
        /// and WTSDomainName is 7 only because of this member order, so inserting or reordering
        /// members changes what the native call returns.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }
        /// <summary>
        /// Opens a handle to the named terminal server. Because the default DllImport character set
        /// is ANSI and exact spelling is off, the runtime resolves the A entry point, matching the
        /// LPStr marshalling of the name.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);
        /// <summary>
        /// Returns nonzero on success. ppSessionInfo receives one native block holding pCount
        /// consecutive WTS_SESSION_INFO records, which must be released with WTSFreeMemory.
        /// Reserved must be 0 and Version 1.
        /// </summary>
        [DllImport("wtsapi32.dll")]

        private static extern Int32 WTSEnumerateSessions(
                    IntPtr hServer,
                    [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
                    [MarshalAs(UnmanagedType.U4)] Int32 Version,
                    ref IntPtr ppSessionInfo,
                    [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);
        /// <summary>
        /// Resolves to the ANSI entry point, so the buffer returned in ppBuffer holds an ANSI
        /// string for text classes and is read with PtrToStringAnsi. Each returned buffer has to be
        /// freed with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        static private extern bool WTSQuerySessionInformation(System.IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out System.IntPtr ppBuffer, out uint pBytesReturned);

        /// <summary>
        /// Managed mirror of one native session record. Sequential layout and this field order are
        /// required so that Marshal.SizeOf gives the native record stride used to step through the
        /// array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;
            /// <summary>
            /// The station name is a pointer to an ANSI string inside the native block;
            /// PtrToStructure copies it into a managed string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        public static IntPtr OpenServer(String Name)
        {
            IntPtr server = WTSOpenServer(Name);
            return server;
        }

        public static void CloseServer(IntPtr ServerHandle)
        {
            WTSCloseServer(ServerHandle);
        }

        /// <summary>
        /// Returns true when more than one distinct, non-empty user name is found across all
        /// sessions on ServerName. For example, one user with a console and a disconnected session
        /// yields one distinct name and returns false, while two different users return true. Any
        /// exception during enumeration is swallowed and the names gathered so far decide the
        /// result. The server handle is closed in the finally block either way.
        /// </summary>
        public static bool isMultiUserLogin(String ServerName)
        {
            IntPtr server = IntPtr.Zero;
            server = OpenServer(ServerName);
            List<string> DomainUser = new List<string>();
            try
            {
                IntPtr ppSessionInfo = IntPtr.Zero;
                IntPtr ppDomainName = IntPtr.Zero;
                IntPtr ppUserName = IntPtr.Zero;
                Int32 count = 0;
                Int32 retval = WTSEnumerateSessions(
                            server,
                            0,
                            1,
                            ref ppSessionInfo,
                            ref count);
                // If the function succeeds, the return value is a nonzero number.
                Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                // The session array is walked with a raw 64-bit address that is advanced by
                // dataSize per record, because the native call returns one contiguous block, not
                // separate pointers.
                Int64 current = (Int64)ppSessionInfo;
                UInt32 bytes_returned = 0;
                // On failure (zero) the loop and the free are skipped, so count and ppSessionInfo
                // are never read.
                if (retval != 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        WTS_SESSION_INFO si = (WTS_SESSION_INFO)
                            Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                        current += dataSize;
                        // Both queries reuse the same out pointers for every session; each buffer
                        // is freed at the end of the same iteration so nothing leaks across
                        // sessions.
                        WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSUserName, out ppUserName, out bytes_returned);
                        WTSQuerySessionInformation(server, si.SessionID, WTS_INFO_CLASS.WTSDomainName, out ppDomainName, out bytes_returned);
                        // Sessions with no user (such as listener or services sessions) return an
                        // empty name and are ignored, so they do not count toward the multi-user
                        // test.
                        if (Marshal.PtrToStringAnsi(ppUserName) != "")
                        {
                            DomainUser.Add(Marshal.PtrToStringAnsi(ppUserName));
                        }
                        WTSFreeMemory(ppUserName);
                        WTSFreeMemory(ppDomainName);
                    }
                    WTSFreeMemory(ppSessionInfo);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                CloseServer(server);
            }
            // Duplicates are removed before counting, so several sessions belonging to one user
            // count as one.
            DomainUser = DomainUser.Distinct().ToList();
            if (DomainUser.Count() > 1)//if count more than one , trans to multi user mode
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Default target folder under Program Files, used when MainControl supplies no RootPath.
        /// It ends with a backslash, which PrepareForInstall relies on when deciding whether to
        /// append a subfolder.
        /// </summary>
        private string DefaultInstallFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\ASUS\BRIVERIA Manager\";
        /// <summary>
        /// Number of selected gadgets, set by calculateSelectedGadgets on the UI thread before the
        /// install worker starts and read by that worker as the progress denominator.
        /// </summary>
        private int totalSelectedGadgetsNumber;
        private BackgroundWorker ProcessInstall_Background;
        private BackgroundWorker ProcessUninstall_Background;
        /// <summary>
        /// Install state shared by the close and install buttons. It moves from "" to
        /// "BeforeInstall" in SourceInitialize, then to "Installing" when the worker starts, and
        /// finally to "InstallComplete" when it finishes.
        /// </summary>
        private string InstallStatus = "";

        public MainWindow()
        {
            try
            {
                InitializeComponent();
                // Uninstall mode never shows the window. All interaction goes through WinForms
                // message boxes, and the application ends either at one of the Shutdown calls here
                // or in the uninstall completion handler.
                if (MainControl.Instance().IsDoingUninstall)
                {
                    this.Visibility = Visibility.Hidden;
                    // The local machine is queried by name. Uninstalling is refused while another
                    // distinct user is logged on, and the application shuts down without changing
                    // anything.
                    if (isMultiUserLogin(System.Environment.MachineName))
                    {
                        System.Windows.Forms.MessageBox.Show(MultiLanguage.Translate("Another user is already logged in to this computer. The other user should log out first."),
                            MultiLanguage.Translate("BRIVERIA Business Manager"), System.Windows.Forms.MessageBoxButtons.OK);
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(MultiLanguage.Translate("Uninstall BRIVERIA Business Manager?"),
                            MultiLanguage.Translate("BRIVERIA Business Manager"), System.Windows.Forms.MessageBoxButtons.YesNo);
                        if (result == System.Windows.Forms.DialogResult.Yes)
                        {
                            // The managed application is closed before the worker starts so that
                            // its files are not in use while gadgets are uninstalled.
                            MainControl.Instance().CloseABMApp();
                            ProcessUninstall_Background = new BackgroundWorker();
                            ProcessUninstall_Background.DoWork += ProcessUninstall_Background_DoWork;
                            ProcessUninstall_Background.RunWorkerCompleted += ProcessUninstall_Background_RunWorkerCompleted;
                            ProcessUninstall_Background.RunWorkerAsync();
                        }
                        else
                        {
                            Application.Current.Shutdown();
                        }
                    }
                }
                else
                {
                    // Install-mode UI setup waits for SourceInitialized, which fires once the
                    // Win32 window handle exists, so icon, texts and worker are prepared there
                    // rather than here.
                    this.SourceInitialized += new EventHandler(SourceInitialize);

                    // DisplaySettingsChanged is a static system event, so this window stays
                    // subscribed for the life of the process and resizes whenever the resolution
                    // changes.
                    Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
                    double ScreenHeight = SystemParameters.PrimaryScreenHeight;
                    double ScreenWidth = SystemParameters.PrimaryScreenWidth;
                    // The window scales with the primary screen from a 1600 x 900 reference to a
                    // 1000 x 800 design size. On a 1920 x 1080 screen both ratios are 1.2, giving
                    // 1200 x 960.
                    Main_Viewbox.Width = (ScreenWidth / 1600) * 1000;
                    Main_Viewbox.Height = (ScreenHeight / 900) * 800;
                    this.Width = (ScreenWidth / 1600) * 1000;
                    this.Height = (ScreenHeight / 900) * 800;
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "MainWindow");
            }
        }

        /// <summary>
        /// Repeats the constructor's sizing after a resolution change, so the 1600 x 900 reference
        /// scaling also holds for the new primary screen size. Position is not recomputed here.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            try
            {
                double ScreenHeight = SystemParameters.PrimaryScreenHeight;
                double ScreenWidth = SystemParameters.PrimaryScreenWidth;
                Main_Viewbox.Width = (ScreenWidth / 1600) * 1000;
                Main_Viewbox.Height = (ScreenHeight / 900) * 800;
                this.Width = (ScreenWidth / 1600) * 1000;
                this.Height = (ScreenHeight / 900) * 800;
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "SystemEvents_DisplaySettingsChanged");
            }
        }

        private void SourceInitialize(object sender, EventArgs e)
        {
            try
            {

                // siteoforigin resolves relative to the folder the application was launched from,
                // so the icon file must ship beside the executable in a resource folder.
                Uri iconUri = new Uri("pack://siteoforigin:,,,/resource/SetupIcon.ico", UriKind.RelativeOrAbsolute);
                this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(iconUri);

                // The background image is picked by the country name from MultiLanguage.
                // Simplified and Traditional Chinese get their own brushes, and any other value
                // falls back to the default one.
                if (0 == "SChinese".CompareTo(MultiLanguage.GetCountryName()))
                {
                    Main_Grid.Background = (ImageBrush)this.TryFindResource("Setup_BG_SC");
                }
                else if (0 == "TChinese".CompareTo(MultiLanguage.GetCountryName()))
                {
                    Main_Grid.Background = (ImageBrush)this.TryFindResource("Setup_BG_TC");
                }
                else
                {
                    Main_Grid.Background = (ImageBrush)this.TryFindResource("Setup_BG");
                }
                Status_Desc1_text.Text = MultiLanguage.Translate("Select applications") + ":";
                Status_Desc2_text.Text = MultiLanguage.Translate("Please select items to install, then click \"Install\".") 
                    + MultiLanguage.Translate("(It will close the BRIVERIA Business Manager application.)");
                BRIVERIA_Utility_text.Text = MultiLanguage.Translate("BRIVERIA Utility");
                Size_text.Text = MultiLanguage.Translate("Size(MB)");
                Available_Version_text.Text = MultiLanguage.Translate("Available Version");
                Installed_Version_text.Text = MultiLanguage.Translate("Installed Version");
                Utility_Status_text.Text = MultiLanguage.Translate("Status");
                InstallBtn.Content = MultiLanguage.Translate("Install");
                Dest_Folder_text.Text = MultiLanguage.Translate("Destination Folder") + ":";
                Require_Space_text.Text = MultiLanguage.Translate("Space Required");
                Avliable_Space_text.Text = MultiLanguage.Translate("Free Space");

                // The install worker is created here rather than in the constructor, so it exists
                // only in install mode. Because it is created on the UI thread, its
                // ProgressChanged and RunWorkerCompleted handlers run on that thread and may touch
                // controls.
                ProcessInstall_Background = new BackgroundWorker();
                ProcessInstall_Background.DoWork += ProcessInstall_Background_DoWork;
                ProcessInstall_Background.WorkerReportsProgress = true;
                ProcessInstall_Background.ProgressChanged += ProcessInstall_Background_ProgressChanged;
                ProcessInstall_Background.RunWorkerCompleted += ProcessInstall_Background_RunWorkerCompleted;

                // The window is centred using the size set in the constructor. For the 1200 x 960
                // example on 1920 x 1080, Left is 360 and Top is 60.
                Left = (SystemParameters.PrimaryScreenWidth - this.Width) / 2;
                Top = (SystemParameters.PrimaryScreenHeight - this.Height) / 2;
                if (MainControl.Instance().IsSilentInstall)
                {

                    this.Visibility = Visibility.Hidden;
                }
                // Must be set before any install click, including the silent one below, because
                // MainInstallBtn_Click only starts an install in the "BeforeInstall" state.
                InstallStatus = "BeforeInstall";

                totalSelectedGadgetsNumber = 0;
                // The gadget list is filled first, because the required space and the Install
                // button state are both computed from the selection state of MainControl's
                // GadgetControls.
                GadgetsList.AddGadgets();
                SumUpRequiredSpace();

                // When a root path is already known, it is shown and browsing is disabled, so the
                // install goes to that existing folder.
                if (MainControl.Instance().RootPath == null || MainControl.Instance().RootPath == "")
                {
                    Install_Path_text.Text = DefaultInstallFolder;
                }
                else
                {
                    Install_Path_text.Text = MainControl.Instance().RootPath;
                    BrowsePathBtn.IsEnabled = false;
                }
                Calculate_Avliable_Space.Text = MainControl.Instance().GetTotalFreeSpaceMB(Install_Path_text.Text).ToString() + " MB";
                checkEnableInstallBtn();
                // Silent install starts at once by calling the click handler directly with a
                // placeholder sender, reusing the same checks as a real click.
                if (MainControl.Instance().IsSilentInstall)
                {

                    MainInstallBtn_Click(new object(), new RoutedEventArgs());
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "SourceInitialize");
            }
        }

        /// <summary>
        /// Runs on a worker thread. It starts the uninstall of each gadget and then polls until
        /// each tracked uninstaller has finished or a timeout is reached. Exceptions end the work
        /// early but are only logged, and the completion handler still runs.
        /// </summary>
        private void ProcessUninstall_Background_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                List<string> uninstallFilePath = new List<string>();
                List<string> uninstallName = new List<string>();
                // If any gadget is named "USB Lock", the password check is run once before
                // anything is uninstalled; the break stops it repeating for further matches.
                foreach (GadgetControl gc in MainControl.Instance().UninstallGadgetControls)
                {
                    if (gc.APName == "USB Lock")
                        {
                            MainControl.Instance().CheckBRIVERIAManagerPassword();
                            break;
                        }
                }
                foreach (GadgetControl gc in MainControl.Instance().UninstallGadgetControls)
                {
                    // USB Lock and the manager itself are left installed unless this is an upgrade
                    // of protected software.
                    if ((gc.APName == "USB Lock" || gc.APName == "BRIVERIA Business Manager") && (!MainControl.Instance().IsUpgradeProtectedSoftware)){ 
                        continue;
                    }
                    // "System Information" is still uninstalled below but is not added to the
                    // polling lists, so the wait loop never waits for it.
                    if (gc.APName != "System Information")
                    {

                        uninstallName.Add(gc.APName);
                        uninstallFilePath.Add(gc.APUninstallPath);
                    }
                    gc.ProcessUnInstall();
                }
                // Polling loop. An item counts as finished once its uninstaller file or the
                // data1.cab beside it no longer exists; its folder is then deleted after a 2
                // second pause. Between passes it sleeps 6 seconds and gives up after pass 80.
                // That is 81 sleeps, about 486 seconds, plus 2 seconds for each finished item.
                for (int i = 0; ; i++)
                {
                    List<string> removeList = new List<string>();
                    foreach (var item in uninstallFilePath)
                    {
                        string sAPFolderPath = Path.GetDirectoryName(item);
                        if (!File.Exists(item) || !File.Exists(sAPFolderPath + "\\data1.cab"))
                        {
                            Logger.log_error(item + " uninstall finish!", -1, "MainWindow", "ProcessUninstall_Background_DoWork");
                            removeList.Add(item);
                            Thread.Sleep(2000);
                            if (Directory.Exists(sAPFolderPath))
                            {
                                Directory.Delete(sAPFolderPath, true);
                            }
                        }
                    }
                    // Finished items are removed after the scan rather than inside it, because a
                    // List cannot be modified while a foreach is enumerating it.
                    foreach (var item in removeList)
                    {
                        if (uninstallFilePath.Contains(item))
                        {
                            uninstallFilePath.Remove(item);
                        }
                    }
                    if (uninstallFilePath.Count == 0)
                    {
                        break;
                    }
                    Thread.Sleep(6000);
                    if (i >= 80)
                    {
                        Logger.log_error("Uninstall TIMEOUT but not finish!", -1, "MainWindow", "ProcessUninstall_Background_DoWork");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "ProcessUninstall_Background_DoWork");
            }
        }

        /// <summary>
        /// Runs on the UI thread after the uninstall worker ends, whether or not it timed out. For
        /// an upgrade of protected software it removes the manager's registry data and its root
        /// folder. Any failure there is logged, and the reboot prompt is still shown.
        /// </summary>
        private void ProcessUninstall_Background_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                
                if (MainControl.Instance().IsUpgradeProtectedSoftware && MainControl.Instance().RootPath != null)
                {
                    MainControl.Instance().DeleteABMRegistry();
                    Directory.Delete(MainControl.Instance().RootPath, true); 
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "ProcessUninstall_Background_RunWorkerCompleted");
            }
            // The user is always asked about a reboot; both answers end the application, and only
            // Yes starts an immediate restart.
            WinForm.DialogResult result = WinForm.MessageBox.Show(MultiLanguage.Translate("You must reboot to complete the uninstallation of BRIVERIA Business Manager. Click Yes to reboot now or No to manually reboot later."),
                MultiLanguage.Translate("BRIVERIA Business Manager"), WinForm.MessageBoxButtons.YesNo);
            if (result == WinForm.DialogResult.Yes)
            {

                // "/r /t 0" asks Windows to restart with no delay; the application then shuts
                // itself down without waiting for it.
                System.Diagnostics.Process.Start("shutdown", "/r /t 0");
                Application.Current.Shutdown();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Runs on the install worker thread. It copies the uninstall files, installs .NET 4.5
        /// first on Windows 7, and then installs each gadget that is selected and has status
        /// "Non-existent", in list order. Before each step it reports the percentage done and the
        /// item's name.
        /// </summary>
        private void ProcessInstall_Background_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
               
                Logger.log_info("Start ProcessInstall_Background_DoWork", "MainWindow", "ProcessInstall_Background_DoWork");
                CopyUninstallInformation();
                // The denominator is the count of all selected gadgets, including ones that are
                // not "Non-existent" and are skipped below. Reported progress can then stay below
                // the final value, which the completion handler sets to 100.
                double totalProgress = totalSelectedGadgetsNumber;
                double progressCounter = 0;
                if (isOSWin7())
                {
                    // On Windows 7 the .NET install is one extra step. With three selected
                    // gadgets, totalProgress becomes 4, .NET reports 0%, and the gadgets report
                    // 25%, 50% and 75%.
                    totalProgress = totalProgress + 1;
                    ProcessInstall_Background.ReportProgress(Convert.ToInt32(progressCounter), ".Net4.5");
                    InstallNet4_5();
                    progressCounter++;
                }
                

                foreach (GadgetControl gc in MainControl.Instance().GadgetControls)
                {
                    if (gc.IsSelected && gc.APStatus == "Non-existent")
                    {
                        double currentProgress = (progressCounter / totalProgress) * 100;
                        ProcessInstall_Background.ReportProgress(Convert.ToInt32(currentProgress), gc.APName);
                        gc.ProcessInstall();
                        progressCounter++;
                    }
                }
                Logger.log_info("Finish ProcessInstall_Background_DoWork", "MainWindow", "ProcessInstall_Background_DoWork");
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "ProcessInstall_Background_DoWork");
            }
        }

        /// <summary>
        /// Marks the install as complete and shows the reboot message at 100%. It also turns the
        /// install button into an enabled "Finished" button, which from now on opens the reboot
        /// confirmation. Silent installs end here without rebooting.
        /// </summary>
        private void ProcessInstall_Background_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                InstallStatus ="InstallComplete";
                if (Installing_DescUp_text.Visibility == Visibility.Hidden)
                {
                    Installing_DescUp_text.Visibility = Visibility.Visible;
                }
                
                Installing_DescUp_text.Text = MultiLanguage.Translate("BRIVERIA Business Manager has been installed / modified successfully.");
                Installing_Desc_text.Text = MultiLanguage.Translate("The system needs to reboot to complete the BRIVERIA Business Manager installation.");
                Installing_Progress_text.Text = "100%";
                UpdateProgress.Value = 100;
                InstallBtn.Content = MultiLanguage.Translate("Finished");
                InstallBtn.IsEnabled = true;

                // Undoes the force-upgrade preparation made by PrepareFroForceUpgrade in
                // PrepareForInstall, so both run in the same install.
                if (MainControl.Instance().IsForceUpgrade)
                {
                    MainControl.Instance().RecoverForceUpgradeFile();
                }
                if (MainControl.Instance().IsSilentInstall)
                {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "ProcessInstall_Background_RunWorkerCompleted");
            }
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call. UserState carries the name passed by
        /// the worker, for example ".Net4.5" or a gadget's APName, and it is appended to the
        /// translated "Installing..." text.
        /// </summary>
        private void ProcessInstall_Background_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try
            {
                int currentProgress = e.ProgressPercentage;
                string currentApName = e.UserState.ToString();
                if ((Installing_Desc_text.Visibility == Visibility.Hidden) || (Installing_Progress_text.Visibility == Visibility.Hidden))
                {
                    Installing_Desc_text.Visibility = Visibility.Visible;
                    Installing_Progress_text.Visibility = Visibility.Visible;
                }
                Installing_Desc_text.Text = MultiLanguage.Translate("Installing...") + currentApName;
                Installing_Progress_text.Text = currentProgress.ToString() + "%";
                UpdateProgress.Value = currentProgress;
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "ProcessInstall_Background_ProgressChanged");
            }
        }

        /// <summary>
        /// DragMove lets the window be moved by dragging its body. It throws if the left button is
        /// no longer down, and that case is caught and logged here.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "Window_MouseLeftButtonDown");
            }
        }

        private void MainCloseBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                showConfirmWindow();
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "MainCloseBtn_Click");
            }
        }

        /// <summary>
        /// Dims the window with the mask and asks for confirmation in a dialog offset from this
        /// window's top-left corner. The chosen action depends on InstallStatus. Before install:
        /// Yes quits and No closes the dialog. While installing: both answers only close the
        /// dialog. After install: Yes reboots and quits, No just quits. Any other status is logged.
        /// </summary>
        private void showConfirmWindow()
        {
            try
            {
                SetMask(true);
                Setup.Controls.ConfirmWindow SureToQuit = new Setup.Controls.ConfirmWindow();
                SureToQuit.Top = Top + 235;
                SureToQuit.Left = Left + 195;
                if (SureToQuit.ShowWPFMessageBox(InstallStatus))
                {

                    if (InstallStatus == "BeforeInstall")
                    {
                        Application.Current.Shutdown();
                    }
                    else if (InstallStatus == "Installing")
                    {
                        SetMask(false);
                    }
                    else if (InstallStatus == "InstallComplete")
                    {
                        Process.Start("shutdown", "/r /t 0");
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        SetMask(false);
                        Logger.log_error("InstallStatus Error", -1, "MainWindow", "MainCloseBtn_Click");
                    }
                }
                else
                {
                    if (InstallStatus == "BeforeInstall")
                    {
                        SetMask(false);
                    }
                    else if (InstallStatus == "Installing")
                    {
                        SetMask(false);
                    }
                    else if (InstallStatus == "InstallComplete")
                    {
                        Application.Current.Shutdown();
                    }
                    else
                    {
                        SetMask(false);
                        Logger.log_error("InstallStatus Error", -1, "MainWindow", "MainCloseBtn_Click");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "showConfirmWindow");
            }
        }

        private void MainMinimumBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "MainMinimumBtn_Click");
            }
        }

        /// <summary>
        /// Only the "BeforeInstall" and "InstallComplete" states act, so clicks during an install
        /// do nothing. It is also called directly by SourceInitialize for silent installs.
        /// </summary>
        private void MainInstallBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.InstallStatus == "BeforeInstall")
                {
                    // The gadget choices are locked before counting so the selection cannot change
                    // between counting and installing.
                    GadgetsList.DisableGadgets();
                    calculateSelectedGadgets();
                    if (totalSelectedGadgetsNumber == 0)
                    {
                        Logger.log_error("Nothing selected. Current Directory: " + AppDomain.CurrentDomain.BaseDirectory, -1, "MainWindow", "MainInstallBtn_Click");
                        MessageBox.Show("Nothing selected.");
                        // With nothing selected the whole process terminates here with exit code
                        // -1, so none of the code below runs.
                        System.Environment.Exit(-1);
                    }
                    // PrepareForInstall runs on the UI thread before the worker starts, so the
                    // root folder, registry entry and version are written first. IsBusy then
                    // guards against starting the worker twice.
                    PrepareForInstall();
                    if (!ProcessInstall_Background.IsBusy)
                    {
                        BrowsePathBtn.IsEnabled = false;
                        InstallBtn.IsEnabled = false;
                        InstallStatus = "Installing";
                        Installing_Desc_text.Visibility = Visibility.Visible;
                        Installing_Progress_text.Visibility = Visibility.Visible;
                        ProcessInstall_Background.RunWorkerAsync();
                    }

                }
                else if(InstallStatus =="InstallComplete")
                {
                    showConfirmWindow();
                }
                
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "MainInstallBtn_Click");
            }
        }

        /// <summary>
        /// A cancelled dialog leaves SelectedPath empty, which keeps the current path and
        /// free-space figure unchanged.
        /// </summary>
        private void BrowsePathBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WinForm.FolderBrowserDialog folderBrowserDialog = new WinForm.FolderBrowserDialog();
                folderBrowserDialog.ShowDialog();
                if (folderBrowserDialog.SelectedPath != "")
                {
                    Install_Path_text.Text = folderBrowserDialog.SelectedPath;
                    Calculate_Avliable_Space.Text = MainControl.Instance().GetTotalFreeSpaceMB(Install_Path_text.Text).ToString() + " MB"; 
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "BrowsePathBtn_Click");
            }
        }

        private void UpdateProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        /// <summary>
        /// Shows or hides the overlay grid. Collapsed also removes it from layout, so it takes no
        /// space or clicks while hidden.
        /// </summary>
        private void SetMask(bool setMask)
        {
            try
            {
                if (setMask)
                {
                    Mask_Grid.Visibility = Visibility.Visible;
                }
                else
                {
                    Mask_Grid.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "SetMask");
            }
        }

        /// <summary>
        /// Copies the running setup's ImageResource and Resource folders, plus Setup.exe, into a
        /// folder under CommonApplicationData, overwriting existing copies. If that folder still
        /// does not exist after being created, it shows an error and copies nothing.
        /// </summary>
        private void CopyUninstallInformation()
        {
            try
            {
                string sCurrentFilePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                string uninstallPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\ASUS\BRIVERIA Manager";
                if (!Directory.Exists(uninstallPath))
                {
                    Directory.CreateDirectory(uninstallPath);
                    if (!Directory.Exists(uninstallPath))
                    {
                        MessageBox.Show("Error: C: Disk Space Not Enough.");
                        return;
                    }
                    
                }
                DirectoryCopy(sCurrentFilePath + @"\ImageResource\", uninstallPath + @"\ImageResource\", true);
                DirectoryCopy(sCurrentFilePath + @"\Resource\", uninstallPath + @"\Resource\", true);
                File.Copy(sCurrentFilePath + @"\Setup.exe", uninstallPath + @"\Setup.exe", true);
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "CopyUninstallInformation");
            }
        }

        /// <summary>
        /// Recursively copies the files of sourceDirName into destDirName, overwriting existing
        /// files. It recurses into subfolders when copySubDirs is true. Each call has its own try
        /// block, so a failure in one subfolder is logged and the copy of the remaining sibling
        /// subfolders continues.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                DirectoryInfo[] dirs = dir.GetDirectories();

                // If the source directory does not exist, throw an exception.
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException(
                        "Source directory does not exist or could not be found: "
                        + sourceDirName);
                }

                // If the destination directory does not exist, create it.
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }

                // Get the file contents of the directory to copy.
                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    // Create the path to the new copy of the file.
                    string temppath = System.IO.Path.Combine(destDirName, file.Name);
                    // Copy the file.
                    file.CopyTo(temppath, true);

                }

                // If copySubDirs is true, copy the subdirectories.
                if (copySubDirs)
                {

                    foreach (DirectoryInfo subdir in dirs)
                    {
                        // Create the subdirectory.
                        string temppath = System.IO.Path.Combine(destDirName, subdir.Name);

                        // Copy the subdirectories.
                        DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "DirectoryCopy");
            }
        }

        /// <summary>
        /// Returns true only for OS version 6.1 as reported by Environment.OSVersion. Any other
        /// version, or an exception, returns false.
        /// </summary>
        private bool isOSWin7() //是否是安裝在windows 7 作業系統中
        {
            bool value = false;
            try
            {
                OperatingSystem osWin7 = System.Environment.OSVersion;
                int major = osWin7.Version.Major;
                int minor = osWin7.Version.Minor;
                if (major == 6 && minor == 1)
                {
                    value = true;
                }
                else
                {
                    value = false;
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "isOSWin7");
            }
            return value;
        }

        /// <summary>
        /// Runs the bundled installer from the application base folder with the "-s" argument and
        /// blocks the install worker until it exits. A missing installer file is logged and
        /// skipped, and the gadget installs continue.
        /// </summary>
        private void InstallNet4_5()  //Windows 7 - 須安裝Net4_5環境。
        {
            try
            {
                Logger.log_info("Start InstallNet4_5", "MainWindow", "InstallNet4_5");
                string instNet4 = AppDomain.CurrentDomain.BaseDirectory + @"4.5.50709_Net\BriveriaSetup.exe";
                if (!File.Exists(instNet4))
                {
                    Logger.log_error("Net4_5 Setup File missing...: " + instNet4, -1, "MainControl", "InstallNet4_5");
                    return;
                }

                Process instProcess = new Process();
                instProcess.StartInfo.FileName = instNet4;
                instProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(instNet4);
                instProcess.StartInfo.UseShellExecute = true;
                instProcess.StartInfo.Arguments = "-s";
                instProcess.StartInfo.WorkingDirectory = "";
                instProcess.Start();
                instProcess.WaitForExit();
                Logger.log_info("Finish InstallNet4_5", "MainWindow", "InstallNet4_5");
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "InstallNet4_5");
            }
        }

        /// <summary>
        /// Adds up the sizes of the selected gadgets in MB, rounding the running total to one
        /// decimal at each step. A size that does not parse as an invariant-culture number counts
        /// as 5 MB. For example, "12.34" and "n/a" give 12.3 and then 17.3.
        /// </summary>
        public void SumUpRequiredSpace() //計算須安裝的軟體數量（MB）
        {
            double needSpace = 0;
            try
            {
                foreach (GadgetControl gc in MainControl.Instance().GadgetControls)
                {
                    if (gc.IsSelected)
                    {
                        double temp;
                        if (!double.TryParse(gc.APSize, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out temp))
                        {
                            temp = 5;
                        }
                        needSpace = Math.Round(needSpace + temp, 1);
                    }
                }
                Calculate_Require_Space.Text = needSpace.ToString() + " MB";
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "SumUpRequiredSpace");
            }
        }

        /// <summary>
        /// Enables the Install button when at least one gadget is selected and disables it
        /// otherwise; the loop stops at the first selected gadget.
        /// </summary>
        public void checkEnableInstallBtn()
        {
            try
            {
                InstallBtn.IsEnabled = false;
                foreach (GadgetControl gc in MainControl.Instance().GadgetControls)
                {
                    if (gc.IsSelected)
                    {
                        InstallBtn.IsEnabled = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "checkEnableInstallBtn");
            }
        }

        /// <summary>
        /// Resets and recounts the selected gadgets of any status; the install worker later uses
        /// this count as its progress denominator.
        /// </summary>
        private void calculateSelectedGadgets()
        {
            try
            {
                totalSelectedGadgetsNumber = 0;
                foreach (GadgetControl gc in MainControl.Instance().GadgetControls)
                {
                    if (gc.IsSelected)
                    {
                        totalSelectedGadgetsNumber++;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "calculateSelectedGadgets");
            }
        }

        /// <summary>
        /// Turns the shown path into the install root. A path not containing "BRIVERIA Manager"
        /// gets a subfolder appended, chosen by whether it ends in a backslash. The folder is
        /// created if missing and stored as RootPath, both in MainControl and in the registry. It
        /// then writes the version, prepares a force upgrade if flagged, checks the password when
        /// an installed USB Lock is selected, and closes the running application.
        /// </summary>
        private void PrepareForInstall()
        {
            try
            {
                string sFolder = Install_Path_text.Text;
                if (!sFolder.Contains("BRIVERIA Manager"))
                {
                    if (sFolder.EndsWith(@"\"))
                    {
                        sFolder = sFolder + @"BRIVERIA Manager\";
                    }
                    else
                    {
                        sFolder = sFolder + @"\ASUS Manager\";
                    }
                }
                if (!Directory.Exists(sFolder))
                {
                    Directory.CreateDirectory(sFolder);
                }

                MainControl.Instance().RootPath = sFolder;
                MainControl.Instance().WriteRegistryKey("RootPath", sFolder);
                MainControl.Instance().WriteVersion();

                if (MainControl.Instance().IsForceUpgrade)
                {
                    MainControl.Instance().PrepareFroForceUpgrade();
                }

                if (USBLock_SelectedAndAlreadyExist())
                {
                    MainControl.Instance().CheckBRIVERIAManagerPassword();
                }
                MainControl.Instance().CloseABMApp();
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "PrepareForInstall");
            }
        }

        /// <summary>
        /// Looks only at the first gadget named "USB Lock". It returns true when that gadget is
        /// selected and its installed version is not "0.0.0", meaning a version is already present.
        /// It returns false when no such gadget exists.
        /// </summary>
        private bool USBLock_SelectedAndAlreadyExist()
        {
            bool result = false;
            try
            {
                foreach (GadgetControl gc in MainControl.Instance().GadgetControls)
                {
                    if (gc.APName == "USB Lock")
                    {
                        if (gc.IsSelected && gc.APInstalledVersion != "0.0.0")
                        {
                            result = true;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), -1, "MainWindow", "USBLock_SelectedAndAlreadyExist");
            }
            return result;
        }
    }
}
