/*
 * A modal confirmation dialog whose message and buttons depend on an install status string from
 * the caller, returning true only when the confirm button closes it. Its size follows the primary
 * screen, scaled from a 1600 by 900 layout, both when the window is built and whenever display
 * settings change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Setup.Controls
{
    /// <summary>
    /// Interaction logic for ConfirmWindow.xaml
    /// </summary>
    public partial class ConfirmWindow : Window
    {
        /// <summary>
        /// Translated once when the window object is constructed, so the language in effect at that
        /// moment is used for the whole dialog.
        /// </summary>
        private string ConfirmCloseWizard = MultiLanguage.Translate("It will close the BRIVERIA Business Manager installation wizard. Are you sure you want to continue?");
        private string ConfirmWaitingWizard = MultiLanguage.Translate("Installing, please wait…");
        private string ConfirmCompleteWizard = MultiLanguage.Translate("The system needs to reboot to complete the BRIVERIA Business Manager installation. Click \"Yes\" to reboot or \"No\" to cancel.");
        
        private string MainWindowInstallStatus = "";
        
        /// <summary>
        /// Starts false and only ConfirmBtn_Click sets it true, so closing the window any other way
        /// reports a refusal.
        /// </summary>
        private bool returnResult;

        
        public ConfirmWindow()
        {
            InitializeComponent();

            MainWindowInstallStatus = "";
            returnResult = false;

            Uri iconUri = new Uri("pack://siteoforigin:,,,/resource/SetupIcon.ico", UriKind.RelativeOrAbsolute);
            this.Icon = BitmapFrame.Create(iconUri);

            ConfirmWindow_Title.Text = MultiLanguage.Translate("BRIVERIA Business Manager");

            //Setup the same layout as MainWindow
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);


            double _ScreenHeight = SystemParameters.PrimaryScreenHeight;
            double _ScreenWidth = SystemParameters.PrimaryScreenWidth;

            // Scales the 610 by 330 design size by the ratio of the screen to 1600 by 900; a 1920
            // by 1080 screen gives 732 by 396.
            Main_Viewbox.Width = (_ScreenWidth / 1600) * 610;
            Main_Viewbox.Height = (_ScreenHeight / 900) * 330;


            this.Width = (_ScreenWidth / 1600) * 610;
            this.Height = (_ScreenHeight / 900) * 330;

        }

        /// <summary>
        /// Repeats the constructor sizing so the dialog keeps its proportion after a resolution
        /// change.
        /// </summary>
        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            double _ScreenHeight = SystemParameters.PrimaryScreenHeight;
            double _ScreenWidth = SystemParameters.PrimaryScreenWidth;

            Main_Viewbox.Width = (_ScreenWidth / 1600) * 610;
            Main_Viewbox.Height = (_ScreenHeight / 900) * 330;


            this.Width = (_ScreenWidth / 1600) * 610;
            this.Height = (_ScreenHeight / 900) * 330;
        }

        public bool ShowWPFMessageBox(string installStatus)
        {
            MainWindowInstallStatus = installStatus;

            // The three known statuses are matched exactly, including case; any other value shows
            // an error text and leaves the button labels and visibility as they were.
            if (installStatus == "BeforeInstall")
            {
                Confirm_Desc_text.Text = ConfirmCloseWizard;
                ConfirmBtn.Content = MultiLanguage.Translate("Yes");
                CanaelBtn.Content = MultiLanguage.Translate("No");
                CanaelBtn.Visibility = System.Windows.Visibility.Visible;
            }
            else if (installStatus == "Installing")
            {
                Confirm_Desc_text.Text = ConfirmWaitingWizard;
                ConfirmBtn.Content = MultiLanguage.Translate("Ok");
                // While installing there is nothing to decline, so the cancel button is hidden and
                // only the OK button can close the dialog through a button.
                CanaelBtn.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (installStatus == "InstallComplete")
            {
                Confirm_Desc_text.Text = ConfirmCompleteWizard;
                ConfirmBtn.Content = MultiLanguage.Translate("Yes");
                CanaelBtn.Content = MultiLanguage.Translate("No");
                CanaelBtn.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                Confirm_Desc_text.Text = "ERROR: Unknown Install Status!";
                Setup.Controls.Logger.log_error("InstallStatus ERROR", (int)Setup.Controls.Logger.Building_Block.General, "ConfirmWindow", "ShowWPFMessageBox");
            }

            // Blocks until a button or the window itself closes the dialog, then the stored result
            // is returned.
            ShowDialog();

            return returnResult;
        }

        #region Command Option

        protected void Window_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            returnResult = true;

            // The status is empty only when ShowWPFMessageBox was called with an empty string;
            // that case is logged but the click still counts.
            if (MainWindowInstallStatus == "")
            {
                Setup.Controls.Logger.log_error("MainWindowInstallStatus ERROR", (int)Setup.Controls.Logger.Building_Block.General, "ConfirmWindow", "ConfirmBtn_Click");
            }

            Close();
        }

        private void CanaelBtn_Click(object sender, RoutedEventArgs e)
        {
            returnResult = false;

            if (MainWindowInstallStatus == "")
            {
                Setup.Controls.Logger.log_error("MainWindowInstallStatus ERROR", (int)Setup.Controls.Logger.Building_Block.General, "ConfirmWindow", "CanaelBtn_Click");
            }

            Close();
        }

        #endregion

    }
}
