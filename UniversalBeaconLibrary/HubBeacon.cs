using System;
using System.ComponentModel;

namespace UniversalBeaconLibrary
{
    /// <summary>
    /// A docking hub heard nearby or defined by the user. Status, IsFavorite, RSSI and
    /// RSSIStrength notify their changes, since the window's views filter and sort on them live.
    /// </summary>
    public class HubBeacon : INotifyPropertyChanged
    {
        private int _rssi;
        private HubBeaconStatus _status = HubBeaconStatus.StatusReady;
        private bool _isFavorite;

        public event PropertyChangedEventHandler PropertyChanged;

        public HubBeacon(string blueToothAddress, int rssi, bool isFavorite)
        {
            BlueToothAddress = blueToothAddress;
            _rssi = rssi;
            _isFavorite = isFavorite;
        }

        /// <summary>Six upper-case hex bytes joined by colons, AA:BB:CC:DD:EE:FF.</summary>
        public string BlueToothAddress { get; }

        /// <summary>The signal strength in dBm.</summary>
        public int RSSI
        {
            get { return _rssi; }
            set
            {
                _rssi = value;
                OnPropertyChanged(nameof(RSSI));
                OnPropertyChanged(nameof(RSSIStrength));
            }
        }

        /// <summary>0 at -100 dBm or weaker, 100 at -50 dBm or stronger, linear between.</summary>
        public int RSSIStrength
        {
            get { return Math.Max(0, Math.Min(100, (_rssi + 100) * 2)); }
        }

        public HubBeaconStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public bool IsFavorite
        {
            get { return _isFavorite; }
            set
            {
                _isFavorite = value;
                OnPropertyChanged(nameof(IsFavorite));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
