/*
 * A panel of package rows built from the shared controller's list, with a way to lock every row's
 * checkbox.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Setup.Controls
{
    /// <summary>
    /// Interaction logic for Gadgets_List.xaml
    /// </summary>
    public partial class Gadgets_List : UserControl
    {
        public Gadgets_List()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adds one row per controller to whatever the panel already holds, in list order, except
        /// that the manager package is inserted at index 0 so it always sits first. A null list
        /// adds nothing.
        /// </summary>
        public void AddGadgets()
        {
            try
            {
                if (MainControl.Instance().GadgetControls != null)
                {
                    foreach (GadgetControl ctrl in MainControl.Instance().GadgetControls)
                    {
                        Gadget_Item gadgetItem = new Gadget_Item(ctrl.APName, ctrl.APSize, ctrl.APNewVersion, ctrl.APInstalledVersion, ctrl.APStatus, ctrl.IsSelected);

                        // Add the ABM Gadget and pin it to the top
                        if (ctrl.APName == "BRIVERIA Business Manager")
                        {
                            ItemsPanel.Children.Insert(0, gadgetItem);
                        }
                        else
                        {
                            ItemsPanel.Children.Add(gadgetItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), (int)Logger.Building_Block.General, "Gadgets_List", "AddGadgets");
            }
        }

        public void DisableGadgets()
        {
            try 
            {
                // Casts each child to Gadget_Item; any other child throws, the catch logs it, and
                // the rows after it stay enabled.
                foreach (Gadget_Item gadget in ItemsPanel.Children)
                {
                    gadget.DisableSelectBtn();
                }
            }
            catch (Exception ex)
            {
                Logger.log_error("Exception occurs : " + ex.ToString(), (int)Logger.Building_Block.General, "Gadgets_List", "DisableGadgets");
            }
        }

    }
}
