/*
 * Drives HubBeaconManager through advertisements and registry values. Each test starts a manager
 * and calls Hear to raise Received on it, then checks BeaconList. Received is raised
 * synchronously, and Run either runs its action inline or uses the blocking Send, so the list is
 * updated by the time Hear returns. Registry values written by a test are recorded and deleted in
 * Dispose. Each test uses its own leading address byte, so the values one test writes cannot match
 * another test's hubs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using UniversalBeaconLibrary;
using Windows.Devices.Bluetooth.Advertisement;
using Xunit;

namespace WinDocker.Tests
{
    // All tests that write the registry stand in this class, one xunit collection, so none runs beside another.
    public class HubBeaconManagerTests : IDisposable
    {
        /// <summary>
        /// Each entry is a key path and a value name that Dispose deletes after the test.
        /// </summary>
        private readonly List<Tuple<string, string>> _written = new List<Tuple<string, string>>();

        private static HubBeaconManager StartedManager()
        {
            var manager = new HubBeaconManager();
            manager.Start();
            return manager;
        }

        /// <summary>
        /// Advertise reaches every watcher started so far, so managers from earlier tests hear the
        /// same hub too; each test checks only its own manager.
        /// </summary>
        private static void Hear(ulong address, short rssi)
        {
            BluetoothLEAdvertisementWatcher.Advertise(address, rssi, HubBeaconManager.HUB_LOCAL_NAME);
        }

        private void WriteValue(string keyPath, string address)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue(address, string.Empty);
            }
            _written.Add(Tuple.Create(keyPath, address));
        }

        public void Dispose()
        {
            foreach (var value in _written)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(value.Item1))
                {
                    key.DeleteValue(value.Item2, false);
                }
            }
        }

        [Fact]
        public void HeardHubIsListedReadyOnceWithItsStrength()
        {
            HubBeaconManager manager = StartedManager();
            // The second advertisement from the same address updates the RSSI of the existing row
            // (-75 becomes -60) and adds no row. 0x01B2C3D4E5F6 formats as X12 to 01B2C3D4E5F6 and
            // is then split into colon-joined pairs.
            Hear(0x01B2C3D4E5F6, -75);
            Hear(0x01B2C3D4E5F6, -60);
            Hear(0x01B2C3D4E5F7, -110);
            // Ignored because its local name is not HUB_LOCAL_NAME, so the count stays 2.
            BluetoothLEAdvertisementWatcher.Advertise(0x01B2C3D4E5F8, -50, "Headphones");

            Assert.Equal(2, manager.BeaconList.Count);
            HubBeacon hub = manager.BeaconList[0];
            Assert.Equal("01:B2:C3:D4:E5:F6", hub.BlueToothAddress);
            Assert.Equal(HubBeaconStatus.StatusReady, hub.Status);
            Assert.Equal(-60, hub.RSSI);
            // (-60 + 100) * 2 = 80; the -110 dBm hub gives (-10) * 2 = -20, which is clamped to 0.
            Assert.Equal(80, hub.RSSIStrength);
            Assert.Equal(0, manager.BeaconList[1].RSSIStrength);
        }

        [Fact]
        public void DisconnectedHubIsReadyWhenHeardAgain()
        {
            HubBeaconManager manager = StartedManager();
            Hear(0x02B2C3D4E5F6, -60);
            // Hearing a disconnected hub again in Watcher_Received sets it back to Ready.
            manager.BeaconList[0].Status = HubBeaconStatus.StatusDisconnected;

            Hear(0x02B2C3D4E5F6, -65);

            Assert.Equal(HubBeaconStatus.StatusReady, manager.BeaconList[0].Status);
        }

        [Fact]
        public void RefreshDropsHubsNotHeardSinceAndKeepsUserDefinedOnes()
        {
            WriteValue(HubBeaconManager.USERDEFINED_KEY_PATH, "03:00:00:00:00:01");
            HubBeaconManager manager = StartedManager();
            // The user-defined hub is added before the heard one, so it is index 0 and the heard
            // hub is index 1.
            manager.AddManualBeaconForRegistry();
            Hear(0x03B2C3D4E5F6, -60);
            manager.BeaconList[1].Status = HubBeaconStatus.StatusDisconnected;

            // The heard hub is in the heard set, so it is kept and made Ready; the user-defined
            // hub is kept even though it was never heard.
            manager.Refresh();
            Assert.Equal(new[] { "03:00:00:00:00:01", "03:B2:C3:D4:E5:F6" }, manager.BeaconList.Select(b => b.BlueToothAddress));
            Assert.Equal(HubBeaconStatus.StatusReady, manager.BeaconList[1].Status);

            // The first Refresh cleared the heard set, so the heard hub is dropped now and only
            // the user-defined hub remains.
            manager.Refresh();
            Assert.Equal("03:00:00:00:00:01", Assert.Single(manager.BeaconList).BlueToothAddress);
        }

        [Fact]
        public void FavoriteIsSeenByANewManagerUntilRemoved()
        {
            // AddFavorite writes this value itself, so it is recorded up front and Dispose deletes
            // it even if an assertion fails.
            _written.Add(Tuple.Create(HubBeaconManager.FAVORITES_KEY_PATH, "04:B2:C3:D4:E5:F6"));
            HubBeaconManager manager = StartedManager();
            Hear(0x04B2C3D4E5F6, -60);
            HubBeacon hub = manager.BeaconList[0];

            Assert.True(manager.AddFavorite(hub));
            Assert.True(hub.IsFavorite);
            // A fresh manager reads the favorites key when it first lists the hub, so IsFavorite
            // comes from the registry and not from the first manager's object.
            HubBeaconManager next = StartedManager();
            Hear(0x04B2C3D4E5F6, -60);
            Assert.True(next.BeaconList[0].IsFavorite);

            // The value is deleted from the registry, so the next new manager lists the hub as not
            // a favorite.
            Assert.True(next.DeleteFavorite(next.BeaconList[0]));
            Assert.False(next.BeaconList[0].IsFavorite);
            HubBeaconManager last = StartedManager();
            Hear(0x04B2C3D4E5F6, -60);
            Assert.False(last.BeaconList[0].IsFavorite);
        }

        [Fact]
        public void UserDefinedHubsFromTheRegistryAreListedOnce()
        {
            WriteValue(HubBeaconManager.USERDEFINED_KEY_PATH, "05:00:00:00:00:01");
            WriteValue(HubBeaconManager.USERDEFINED_KEY_PATH, "05:B2:C3:D4:E5:F6");
            WriteValue(HubBeaconManager.FAVORITES_KEY_PATH, "05:00:00:00:00:01");
            HubBeaconManager manager = StartedManager();
            // The heard hub is listed first; AddManualBeaconForRegistry then adds only
            // 05:00:00:00:00:01, because Find already finds the heard address.
            Hear(0x05B2C3D4E5F6, -60);

            manager.AddManualBeaconForRegistry();
            // The second call finds both addresses already listed and adds nothing.
            manager.AddManualBeaconForRegistry();

            Assert.Equal(2, manager.BeaconList.Count);
            HubBeacon manual = manager.BeaconList[1];
            Assert.Equal("05:00:00:00:00:01", manual.BlueToothAddress);
            Assert.Equal(HubBeaconStatus.StatusReady, manual.Status);
            Assert.Equal(0, manual.RSSI);
            // RSSI 0 is used for a hub that was not measured; IsFavorite comes from the favorites
            // value written above.
            Assert.True(manual.IsFavorite);
        }
    }
}
