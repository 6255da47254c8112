using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Windows.Devices.Bluetooth.Advertisement;

namespace UniversalBeaconLibrary
{
    /// <summary>
    /// Lists the hubs heard over Bluetooth LE and those the user defined in the registry. Every
    /// change to BeaconList and to its hubs goes through the SynchronizationContext that was
    /// current when the manager was created, since the window binds the list on its UI thread.
    /// </summary>
    public class HubBeaconManager
    {
        /// <summary>The local name that hubs advertise.</summary>
        public const string HUB_LOCAL_NAME = "WorkspaceHub";
        private const string DOCKER_KEY_PATH = @"Software\Obrotro\WorkspaceHub\Docker\";
        public const string FAVORITES_KEY_PATH = DOCKER_KEY_PATH + "FavoriteHubs";
        /// <summary>The user-defined hubs: value names are their addresses.</summary>
        public const string USERDEFINED_KEY_PATH = DOCKER_KEY_PATH + "UserDefinedHubs";

        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly HashSet<string> _heardSinceRefresh = new HashSet<string>();
        private BluetoothLEAdvertisementWatcher _watcher;

        public ObservableCollection<HubBeacon> BeaconList { get; } = new ObservableCollection<HubBeacon>();

        public void Start()
        {
            _watcher = new BluetoothLEAdvertisementWatcher();
            _watcher.Received += Watcher_Received;
            _watcher.Start();
        }

        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            if (args.Advertisement.LocalName != HUB_LOCAL_NAME)
            {
                return;
            }
            string hex = args.BluetoothAddress.ToString("X12");
            string address = string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
            Run(() =>
            {
                _heardSinceRefresh.Add(address);
                HubBeacon beacon = Find(address);
                if (beacon == null)
                {
                    BeaconList.Add(new HubBeacon(address, args.RawSignalStrengthInDBm, ReadValueNames(FAVORITES_KEY_PATH).Contains(address)));
                    return;
                }
                beacon.RSSI = args.RawSignalStrengthInDBm;
                // A hub heard again after a disconnect can be started again.
                if (beacon.Status == HubBeaconStatus.StatusDisconnected)
                {
                    beacon.Status = HubBeaconStatus.StatusReady;
                }
            });
        }

        /// <summary>
        /// Drops each hub not heard since the previous Refresh, unless the user defined it, and
        /// makes each disconnected hub that stays Ready again.
        /// </summary>
        public void Refresh()
        {
            Run(() =>
            {
                HashSet<string> userDefined = ReadValueNames(USERDEFINED_KEY_PATH);
                foreach (HubBeacon beacon in BeaconList.ToList())
                {
                    if (!_heardSinceRefresh.Contains(beacon.BlueToothAddress) && !userDefined.Contains(beacon.BlueToothAddress))
                    {
                        BeaconList.Remove(beacon);
                    }
                    else if (beacon.Status == HubBeaconStatus.StatusDisconnected)
                    {
                        beacon.Status = HubBeaconStatus.StatusReady;
                    }
                }
                _heardSinceRefresh.Clear();
            });
        }

        public bool AddFavorite(HubBeacon beacon)
        {
            return WriteFavorite(beacon, true);
        }

        public bool DeleteFavorite(HubBeacon beacon)
        {
            return WriteFavorite(beacon, false);
        }

        /// <summary>Lists each user-defined hub from the registry that is not listed yet.</summary>
        public void AddManualBeaconForRegistry()
        {
            Run(() =>
            {
                HashSet<string> favorites = ReadValueNames(FAVORITES_KEY_PATH);
                foreach (string address in ReadValueNames(USERDEFINED_KEY_PATH))
                {
                    if (Find(address) == null)
                    {
                        // RSSI 0: not measured, so the auto-disconnect never counts it weak.
                        BeaconList.Add(new HubBeacon(address, 0, favorites.Contains(address)));
                    }
                }
            });
        }

        private bool WriteFavorite(HubBeacon beacon, bool isFavorite)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FAVORITES_KEY_PATH))
                {
                    if (isFavorite)
                    {
                        key.SetValue(beacon.BlueToothAddress, string.Empty);
                    }
                    else
                    {
                        key.DeleteValue(beacon.BlueToothAddress, false);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            Run(() => beacon.IsFavorite = isFavorite);
            return true;
        }

        private static HashSet<string> ReadValueNames(string keyPath)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                return new HashSet<string>(key == null ? new string[0] : key.GetValueNames());
            }
        }

        private HubBeacon Find(string address)
        {
            return BeaconList.FirstOrDefault(beacon => beacon.BlueToothAddress == address);
        }

        private void Run(Action action)
        {
            if (_context == null)
            {
                action();
            }
            else
            {
                _context.Send(state => action(), null);
            }
        }
    }
}
