using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using UniversalBeaconLibrary;

namespace WinDocker
{
    /// <summary>
    /// Lists, adds and removes the user-defined hubs, which HubBeaconManager lists beside the
    /// hubs heard nearby.
    /// </summary>
    public partial class ManageHubDialog : Window
    {
        private static readonly Regex AddressPattern = new Regex("^([0-9A-F]{2}:){5}[0-9A-F]{2}$");
        private bool _changed;

        public ManageHubDialog()
        {
            InitializeComponent();
            ShowHubs();
        }

        /// <summary>
        /// Shows the dialog modally. changed tells whether the user-defined hubs key was changed.
        /// </summary>
        public static void Show(out bool changed)
        {
            ManageHubDialog dialog = new ManageHubDialog();
            dialog.ShowDialog();
            changed = dialog._changed;
        }

        private void ShowHubs()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(HubBeaconManager.USERDEFINED_KEY_PATH))
            {
                HubListBox.ItemsSource = key == null ? new string[0] : key.GetValueNames();
            }
        }

        /// <summary>
        /// The address is stored upper-case, the form in which HubBeaconManager lists hubs.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            string address = AddressTextBox.Text.Trim().ToUpperInvariant();
            if (!AddressPattern.IsMatch(address))
            {
                MessageBox.Show(WinDocker.Properties.Resources.InvalidHubAddressError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(HubBeaconManager.USERDEFINED_KEY_PATH))
            {
                key.SetValue(address, string.Empty);
            }
            _changed = true;
            AddressTextBox.Clear();
            ShowHubs();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            string address = HubListBox.SelectedItem as string;
            if (address != null)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(HubBeaconManager.USERDEFINED_KEY_PATH))
                {
                    key.DeleteValue(address, false);
                }
                _changed = true;
                ShowHubs();
            }
        }
    }
}
