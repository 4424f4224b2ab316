/*
 * One row of the package list: the constructor shows a package's details and sets its checkbox,
 * and the check handlers copy the choice back to every package controller with the same name, then
 * ask the hosting window to recount the required space and refresh the install button.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Setup.Controls
{
    /// <summary>
    /// Interaction logic for Gadget_Item.xaml
    /// </summary>
    public partial class Gadget_Item : UserControl
    {
        private MainWindow parentWindow;

        public Gadget_Item(string szName, string szSize, string szAvilVer, string szInstVer, string szStatus, bool isSelected)
        {
            InitializeComponent();

            Gadget_Name.Text = szName;
            Gadget_Size.Text = szSize;
            Gadget_AvilVer.Text = szAvilVer;

            // "0.0.0" is the value stored for a package with no installed version, so it is shown
            // as None.
            if(szInstVer == "0.0.0")
                Gadget_InstVer.Text = MultiLanguage.Translate("None");
            else
                Gadget_InstVer.Text = szInstVer;

            Gadget_Status.Text = MultiLanguage.Translate(szStatus);

            if (isSelected)
                GadgetSelected_Chkbx.IsChecked = true;
            else
                GadgetSelected_Chkbx.IsChecked = false;

            // A Ready package has nothing newer to install, so its box is locked in whatever state
            // isSelected gave it.
            if(szStatus == "Ready")
                GadgetSelected_Chkbx.IsEnabled = false;
            
            // If ABM is not installed yet. Disable the checkbox
            if (szName == "BRIVERIA Business Manager" && szInstVer == "0.0.0")
                GadgetSelected_Chkbx.IsEnabled = false;
            
        }

        public void DisableSelectBtn()
        {
            GadgetSelected_Chkbx.IsEnabled = false;
        }
        
        #region Action Handler

        protected void CheckBox_Checked(object sender, EventArgs e)
        {
            try
            {

                // Matches by the displayed name, so every controller with that name is updated.
                foreach (GadgetControl ctrl in MainControl.Instance().GadgetControls)
                {
                    if (ctrl.APName == Gadget_Name.Text)
                        ctrl.IsSelected = true;
                }

                // In silent mode the window is not refreshed; the unchecked handler below
                // refreshes without this check.
                if (!MainControl.Instance().IsSilentInstall)
                {
                    // GetWindow returns null when the row is not hosted in a window, which the
                    // null check covers; a host that is not a MainWindow fails the cast and is
                    // only logged.
                    parentWindow = (MainWindow)Window.GetWindow(this);

                    if (parentWindow != null)
                    {
                        parentWindow.SumUpRequiredSpace();
                        parentWindow.checkEnableInstallBtn();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), (int)Logger.Building_Block.General, "Gadget_Item", "CheckBox_Checked");
            }
        }

        protected void CheckBox_Unchecked(object sender, EventArgs e)
        {
            try
            {

                foreach (GadgetControl ctrl in MainControl.Instance().GadgetControls)
                {
                    if (ctrl.APName == Gadget_Name.Text)
                        ctrl.IsSelected = false;
                }


                parentWindow = (MainWindow)Window.GetWindow(this);

                if (parentWindow != null)
                {
                    parentWindow.SumUpRequiredSpace();
                    parentWindow.checkEnableInstallBtn();
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), (int)Logger.Building_Block.General, "Gadget_Item", "CheckBox_Unchecked");
            }
        }

        #endregion
    }
}
