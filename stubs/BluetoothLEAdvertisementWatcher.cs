// Stand-in for the Bluetooth LE radio: the Windows Runtime advertisement watcher is neither
// served nor backed by a radio on this machine. It holds only the members HubBeaconManager
// calls; Advertise hands an advertisement to every started watcher, as a hub in range would.
using System.Collections.Generic;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; set; }
        public short RawSignalStrengthInDBm { get; set; }
        public BluetoothLEAdvertisement Advertisement { get; set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private static readonly List<BluetoothLEAdvertisementWatcher> Started = new List<BluetoothLEAdvertisementWatcher>();

        public event Windows.Foundation.TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            lock (Started)
            {
                Started.Add(this);
            }
        }

        public static void Advertise(ulong bluetoothAddress, short rawSignalStrengthInDBm, string localName)
        {
            var args = new BluetoothLEAdvertisementReceivedEventArgs
            {
                BluetoothAddress = bluetoothAddress,
                RawSignalStrengthInDBm = rawSignalStrengthInDBm,
                Advertisement = new BluetoothLEAdvertisement { LocalName = localName }
            };
            BluetoothLEAdvertisementWatcher[] watchers;
            lock (Started)
            {
                watchers = Started.ToArray();
            }
            foreach (BluetoothLEAdvertisementWatcher watcher in watchers)
            {
                watcher.Received?.Invoke(watcher, args);
            }
        }
    }
}
