/*
 * Runs a tray-resident WPF window that lists nearby hub beacons and starts or stops a display
 * connection to one of them through DockerApi. The constructor builds the tray icon, three
 * filtered live views over the beacon manager's BeaconList, and a one-second timer. Each
 * HubBeacon's Status and IsFavorite values decide which view shows it, so setting Status is how a
 * hub moves between the lists. Casting starts from the Mirror and Extend buttons through
 * StartDisplayConnectionAsync, which records the hub in _connectedBeacon. It ends through
 * DisconnectConnectedHub, DockerApi's status callback, a weak-signal countdown in TimerAction, or
 * a lid-close power message caught in WndProc, and registry values under the current user set the
 * signal threshold and the lid behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UniversalBeaconLibrary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using NativeHelpers;
using System.Diagnostics;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Timers;
using WinDocker.Properties;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Media.Animation;

namespace WinDocker
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : DockerDPIWindow
    {
        /// <summary>
        /// Three views over the same BeaconList: Ready or Connecting hubs, hubs that are casting or
        /// disconnecting, and favourites.
        /// </summary>
        private System.Windows.Data.CollectionViewSource _inactiveBeaconList;
        private System.Windows.Data.CollectionViewSource _activeBeaconList;
        private System.Windows.Data.CollectionViewSource _favoriteBeaconList;
        /// <summary>
        /// Owns BeaconList, the single collection every view, the timer and the status callback
        /// search.
        /// </summary>
        private readonly HubBeaconManager _beaconManager;
        private System.Windows.Forms.NotifyIcon _systrayIcon;
        private System.Windows.Forms.ContextMenu _systrayContextMenu;
        private System.Windows.Forms.MenuItem _exitMenuItem;
        private System.Windows.Forms.MenuItem _manualMenuItem;
        /// <summary>
        /// Kept in a field so the delegate handed to DockerApi.SetStatusChangeNotify stays
        /// reachable for as long as DockerApi may call it.
        /// </summary>
        private DockerApi.StatusChangeCallback _statusChangeCallback;
        private System.Timers.Timer _disconnectTimer;

        /// <summary>
        /// Set while a refresh runs on a worker task, so a second Refresh click is ignored until
        /// the first finishes.
        /// </summary>
        private bool _bInRefreshing;
        /// <summary>
        /// Environment.TickCount taken when the window last lost focus; the tray click handler
        /// compares against it.
        /// </summary>
        private int lastDeactivateTick;
        private bool lastDeactivateValid;
        /// <summary>
        /// RSSI threshold used when the registry holds no usable value; it is also what gets
        /// written when the key is missing.
        /// </summary>
        private int _disconnectValueDefault = -75;
        private int _disconnectValue;
        /// <summary>
        /// Window size passed to the DockerDPIWindow base constructor.
        /// </summary>
        private const int WIDTH = 300;
        private const int HEIGHT = 478;
        /// <summary>
        /// Weak-signal ticks left before the connected hub is dropped; TimerAction counts it down
        /// and sets it back to 3.
        /// </summary>
        private int countTime = 3;
        /// <summary>
        /// Both registry paths are opened under HKEY_CURRENT_USER, so each Windows user has their
        /// own settings.
        /// </summary>
        private const string AUTODISCONNECT_KEY_PATH = @"Software\Obrotro\WorkspaceHub\Docker\AutoDisconnectRSSI";
        private const string LIDCONFIGURE_KEY_PATH = @"Software\Obrotro\WorkspaceHub\Docker\LidStatusDisconnectConfigure";
        /// <summary>
        /// Whether a lid-close power broadcast disconnects the hub; it starts as true, and that
        /// value is written when the key is missing.
        /// </summary>
        private bool _lidStatusConfigure = true;
        /// <summary>
        /// The hub currently casting, or null; TimerAction watches only this one.
        /// </summary>
        private HubBeacon _connectedBeacon = null;

        /// <summary>
        /// Static, so every MainWindow instance shares one LidStatus, and each constructor replaces
        /// it.
        /// </summary>
        static LidStatus _lidStatus;
        const int WM_POWERBROADCAST = 0x0218;

        /// <summary>
        /// Frees a native icon handle made by Bitmap.GetHicon, which the Icon wrapper does not free
        /// itself.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Order matters here. The tray icon exists before InitializeComponent, the views are bound
        /// only after the XAML list views exist, and the manager is started only once its list has
        /// views attached. The callback, lid helper and timer come last.
        /// </summary>
        public MainWindow() : base(WIDTH, HEIGHT)
        {
            // Keeps the window docked at the primary screen's bottom-right corner after a
            // resolution or monitor change.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged +=
                (s, e) =>
                {
                    
                    // WorkingArea is in device pixels and excludes the taskbar.
                    var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    var hostVisible = this.IsVisible;
                    // A visible window is hidden while it moves and is shown again afterwards; a
                    // hidden one stays hidden.
                    if (hostVisible == true)
                    {
                        this.Hide();
                    }
                    // Dividing by WpfDPI / 96 turns device pixels into WPF units. With WpfDPI 192
                    // and a working-area right edge of 3840, Left = 3840 / 2 - 300 = 1620 for an
                    // ActualWidth of 300.
                    if (this.WpfDPI > 0)
                    {
                        Left = workingArea.Right / (this.WpfDPI / 96) - ActualWidth;
                        Top = workingArea.Bottom / (this.WpfDPI / 96) - ActualHeight;
                    }

                    if (hostVisible == true)
                    {
                        Show();
                    }
                    ShowDpi();
                    Trace.WriteLine($"DisplaySettings Changed, change position to ({this.Left},{this.Top}), Current resolution is ({System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width} x {System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height}), Window size: {this.ActualWidth} x {this.ActualHeight}, Working Area: {workingArea.Width} x {workingArea.Height}");
                    Trace.WriteLine("DisplaySettings Changed!");
                };

            // Only traced; the layout work happens in DisplaySettingsChanged.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanging +=
                (s, e) =>
                {
                    Trace.WriteLine("DisplaySettings Changing");
                   
                };

            ShowInTaskbar = false;

            // The tray icon is the window's only entry point, because ShowInTaskbar is false and
            // the window starts hidden.
            _systrayIcon = new System.Windows.Forms.NotifyIcon();
            // GetHicon makes a new native handle each call; the DPIChanged handler below swaps it
            // for a fresh one and destroys the old one.
            _systrayIcon.Icon = System.Drawing.Icon.FromHandle(WinDocker.Resources.wsh_line_512_new.GetHicon());
            _systrayIcon.Visible = true;
            _systrayIcon.Click += new EventHandler(DockerSysTrayIcon_OnClick);
            _systrayContextMenu = new System.Windows.Forms.ContextMenu();
             // Tray menu order comes from Index: the manual hub entry first, then Exit.
             _manualMenuItem = new System.Windows.Forms.MenuItem();
            _manualMenuItem.Index = 0;
            // These two menu texts are read before Resources.Culture is set below, so they use the
            // resource manager's default culture lookup.
            _manualMenuItem.Text = WinDocker.Properties.Resources.ManageBeaconManually;
            _manualMenuItem.Click += new EventHandler(ManualMenuItem_Click);
            _systrayContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { this._manualMenuItem });
            _exitMenuItem = new System.Windows.Forms.MenuItem();
            _exitMenuItem.Index = 1;
            _exitMenuItem.Text = WinDocker.Properties.Resources.Exit;
            _exitMenuItem.Click += new EventHandler(ExitMenuItem_Click);
            _systrayContextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { this._exitMenuItem });
            _systrayIcon.ContextMenu = _systrayContextMenu;
            _systrayIcon.BalloonTipTitle = WinDocker.Properties.Resources.WorkspaceHubTitle;
            _systrayIcon.BalloonTipText = WinDocker.Properties.Resources.BalloonTipDesc;
            // Clicking the balloon behaves like clicking the tray icon.
            _systrayIcon.BalloonTipClicked += new EventHandler(NotifyIcon_BalloonTipClicked);
            this.DPIChanged += (s, e) =>
            {
                if (_systrayIcon.Icon != null)
                {
                    // Icon.FromHandle does not own the handle, so the old one is destroyed here.
                    System.Drawing.Icon oldIcon = _systrayIcon.Icon;
                    _systrayIcon.Icon = System.Drawing.Icon.FromHandle(WinDocker.Resources.wsh_line_512_new.GetHicon());
                    DestroyIcon(oldIcon.Handle);
                    oldIcon.Dispose();
                }

            };
            // Later Properties.Resources lookups use the current formatting culture rather than
            // the default UI culture lookup.
            WinDocker.Properties.Resources.Culture = System.Globalization.CultureInfo.CurrentCulture;
            InitializeComponent();
            

            // The window starts hidden and appears only from a tray-icon or balloon click.
            Hide();

            // The balloon is requested with a 2000 ms timeout.
            _systrayIcon.ShowBalloonTip(2000);
            _beaconManager = new HubBeaconManager();


            _inactiveBeaconList = new CollectionViewSource();
            // Live filtering on Status moves a hub in or out of this view as soon as its Status
            // changes. Live sorting on RSSIStrength keeps the strongest signal on top as readings
            // change.
            _inactiveBeaconList.IsLiveFilteringRequested = true;
            _inactiveBeaconList.IsLiveSortingRequested = true;
            _inactiveBeaconList.LiveFilteringProperties.Add("Status");
            _inactiveBeaconList.LiveSortingProperties.Add("RSSIStrength");
            _inactiveBeaconList.SortDescriptions.Add(new SortDescription("RSSIStrength", ListSortDirection.Descending));

            // Source must be set before View is used, because View is null until a source exists.
            _inactiveBeaconList.Source = _beaconManager.BeaconList;
            _inactiveBeaconList.View.Filter = delegate (object x)
            {
                // A hub in NeedRestart, Disconnected or any other state matches neither this
                // filter nor the active one, so it leaves both lists.
                return ((HubBeacon)x).Status == HubBeaconStatus.StatusReady || ((HubBeacon)x).Status == HubBeaconStatus.StatusConnecting;
            };
            InActiveBeaconListListView.ItemsSource = _inactiveBeaconList.View;
            
            _activeBeaconList = new CollectionViewSource();
            // Live filtering only; without live sorting, RSSI changes do not reorder this view
            // until it is refreshed.
            _activeBeaconList.IsLiveFilteringRequested = true;
            _activeBeaconList.LiveFilteringProperties.Add("Status");
            _activeBeaconList.SortDescriptions.Add(new SortDescription("RSSIStrength", ListSortDirection.Descending));

            _activeBeaconList.Source = _beaconManager.BeaconList;
            _activeBeaconList.View.Filter = delegate (object x)
            {
                // Disconnecting is kept here so a hub stays listed as active until
                // StopDisplayConnection returns. Any item here also blocks the Mirror and Extend
                // buttons.
                return ((HubBeacon)x).Status == HubBeaconStatus.StatusExtend || ((HubBeacon)x).Status == HubBeaconStatus.StatusMirror ||((HubBeacon)x).Status == HubBeaconStatus.StatusDisconnecting ;
            };
            ActiveBeaconListListView.ItemsSource = _activeBeaconList.View;

            _favoriteBeaconList = new CollectionViewSource();
            _favoriteBeaconList.IsLiveFilteringRequested = true;
            _favoriteBeaconList.IsLiveSortingRequested = true;
            // Filtered on IsFavorite alone, so a favourite appears in this list whatever its
            // Status, alongside the inactive or active list.
            _favoriteBeaconList.LiveFilteringProperties.Add("IsFavorite");
            _favoriteBeaconList.LiveSortingProperties.Add("RSSIStrength");
            _favoriteBeaconList.SortDescriptions.Add(new SortDescription("RSSIStrength", ListSortDirection.Descending));

            _favoriteBeaconList.Source = _beaconManager.BeaconList;
            _favoriteBeaconList.View.Filter = delegate (object x)
            {
                return ((HubBeacon)x).IsFavorite;
            };

            FavoriteBeaconListListView.ItemsSource = _favoriteBeaconList.View;

            // Started only after all three views are attached to BeaconList.
            _beaconManager.Start();
            _statusChangeCallback = StatusChangeCallback;
            // DockerApi reports hub status changes through StatusChangeCallback, which marshals
            // them onto the UI thread.
            DockerApi.SetStatusChangeNotify(_statusChangeCallback);
            _lidStatus = new LidStatus();
            // Read once here and again before each connection in StartDisplayConnectionAsync.
            _lidStatusConfigure = ReadLidConfigureFromRegistry();
            // Every second the connected hub's signal is checked on the UI thread, against the
            // threshold read once here.
            _disconnectValue = ReadDisconnectValueFromRegistry();
            _disconnectTimer = new System.Timers.Timer(1000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the work is queued
            // onto the window's Dispatcher. BeginInvoke does not wait, so ticks queue up if the UI
            // thread is busy.
            _disconnectTimer.Elapsed += (s, e) => Dispatcher.BeginInvoke(new Action(() => TimerAction(s, e)));
            _disconnectTimer.Start();
        }

		/// <summary>
		/// ManageHubDialog.Show blocks until the dialog closes and reports through its out argument
		/// whether a hub was configured by hand.
		/// </summary>
		private void ManualMenuItem_Click(object sender, EventArgs e)
		{
            bool isManualConfig = false;
            ManageHubDialog.Show(out isManualConfig);
            Trace.WriteLine(string.Format("is added {0}", isManualConfig));
            if (isManualConfig)
            {
                this._beaconManager.AddManualBeaconForRegistry();
            }
		}

        /// <summary>
        /// Returns the stored threshold, creating the key with -75 when it is missing. If the value
        /// is absent or not a DWORD, unboxing throws and the catch returns -75; for example, a
        /// stored -60 is returned as -60.
        /// </summary>
        private int ReadDisconnectValueFromRegistry()
        {
            try
            {
                // Opened writable, though this branch only reads.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AUTODISCONNECT_KEY_PATH, true))
                {
                    if (key != null)
                    {
                        return (int)key.GetValue("DisconnectDistance");
                    }
                    else
                    {
                        // This key is created with write access.
                        using (RegistryKey configKey = Registry.CurrentUser.CreateSubKey(AUTODISCONNECT_KEY_PATH, true))
                        {
                            configKey.SetValue("DisconnectDistance", _disconnectValueDefault);
                        }
                        return _disconnectValueDefault;

                    }
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Unexpected error happens when trying to read disconnect configure");
                return _disconnectValueDefault;
            }
        }

        /// <summary>
        /// Returns the lid setting stored as the string "True" or "False". The comparison is exact,
        /// so "true" or any other text reads as false. A missing value throws on the null cast
        /// result, and the catch then returns the field's current value, not a fixed default.
        /// </summary>
        private bool ReadLidConfigureFromRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LIDCONFIGURE_KEY_PATH, true))
                {
                    if (key != null)
                    {
                        return ((string)key.GetValue("LidStatusDisconnectEnable")).Equals("True");
                    }
                    else
                    {
                        using (RegistryKey configKey = Registry.CurrentUser.CreateSubKey(LIDCONFIGURE_KEY_PATH, true))
                        {
                            // bool.ToString writes "True" or "False", the same form the read
                            // branch compares against.
                            configKey.SetValue("LidStatusDisconnectEnable", _lidStatusConfigure.ToString());
                        }
                        return _lidStatusConfigure;

                    }
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Unexpected error happens when trying to read disconnect configure");
                return _lidStatusConfigure;
            }
        }

        /// <summary>
        /// Setting Disconnecting before the await guards re-entry. A second call while
        /// StopDisplayConnection is running sees that status and does nothing, and the active list
        /// keeps showing the hub meanwhile.
        /// </summary>
        public async void DisconnectConnectedHub (HubBeacon beacon)
        {

            
            if (beacon != null)
            {
                if (beacon.Status != HubBeaconStatus.StatusDisconnecting)
                {
                    beacon.Status = HubBeaconStatus.StatusDisconnecting;
                    // StopDisplayConnection runs on a worker thread; the code after the await
                    // resumes on the UI thread, so the Status writes and the template change below
                    // stay on the UI thread.
                    await Task.Run(() =>
                    {
                        DockerApi.StopDisplayConnection(beacon.BlueToothAddress);
                    });
                    Trace.WriteLine("DisplayConnection has been disconnected!");
                    // Disconnected matches neither the inactive nor the active filter, so the hub
                    // leaves both lists.
                    beacon.Status = HubBeaconStatus.StatusDisconnected;
                    // Only one hub is cast to at a time, so the RSSI timer has none left to watch.
                    _connectedBeacon = null;
                    // Only the favourites row gets its template reset here. ContainerFromItem is
                    // null when no row was generated for the beacon, and then the step is skipped.
                    ListViewItem item = FavoriteBeaconListListView.ItemContainerGenerator.ContainerFromItem(beacon) as ListViewItem;
                    if (item != null)
                    {
                        item.ContentTemplate = this.Resources["HubBeaconTemplate"] as DataTemplate;
                    }
                }
            }
            // Runs whether or not anything was disconnected, including when beacon is null or was
            // already disconnecting.
            _lidStatus.AllowMonitorPowerdown();
        }
        /// <summary>
        /// A timer tick checks the connected hub. Each tick where its RSSI is below the registry's
        /// threshold (-75 by default), or where it has left BeaconList, takes one from countTime.
        /// On reaching zero the hub is disconnected and the count goes back to 3.
        /// </summary>
        private void TimerAction(Object sender, ElapsedEventArgs e)
        {
            if (_connectedBeacon != null)
            {
                Trace.WriteLine($"connect beacon Rssi is {_connectedBeacon.RSSI} and contains {_beaconManager.BeaconList.Contains(_connectedBeacon)}");
                // Worked example with the default -75: readings of -80, -70, -80, -82 go 3, 2, 2,
                // 1, 0, and the hub is dropped on the fourth tick. A strong tick leaves the count
                // unchanged, so the three weak ticks need not be in a row.
                if (_connectedBeacon.RSSI < _disconnectValue || _beaconManager.BeaconList.Contains(_connectedBeacon) == false)
                {
                    countTime--;
                }
                if (countTime <= 0)
                {
                    countTime = 3;
                    // DisconnectConnectedHub is async void and clears _connectedBeacon only after
                    // its await, so the next tick can still see this hub. It will find it in
                    // Disconnecting and skip it.
                    DisconnectConnectedHub(_connectedBeacon);
                }
            }
            else
            {
                // With no hub connected, the count is kept full so a new connection starts from 3.
                countTime = 3;
            }
        }

        /// <summary>
        /// Losing focus hides the window like a flyout, and the tick is recorded so the tray click
        /// that caused it does not reopen the window at once.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            lastDeactivateTick = Environment.TickCount;
            lastDeactivateValid = true;
            Hide();
        }



        /// <summary>
        /// Runs once the native window handle exists. Lid notifications need that handle, and
        /// WndProc is hooked here to receive them. _lidStatus must already exist, which the
        /// constructor ensures.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            _lidStatus.RegisterLidEventNotifications(hwnd);
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource != null)
            {
                hwndSource.AddHook(WndProc);
            }
        }

        /// <summary>
        /// handled is never set and IntPtr.Zero is returned, so WPF still processes every message
        /// after this hook sees it.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // 0x10 is WM_CLOSE. The app shuts down as on Exit.
            if (msg == 0x10)
            {
                Trace.WriteLine("WinDocker: Get Close message");
                ExitMenuItem_Click(this, EventArgs.Empty);
            }

            else if (_lidStatusConfigure && msg == WM_POWERBROADCAST)
            {
                // Reacts only when OnPowerBroadcast returns true for the broadcast. With no hub
                // connected, DisconnectConnectedHub receives null and only re-allows monitor
                // power-down.
                if (_lidStatus.OnPowerBroadcast(wParam, lParam))
                {
                    Trace.WriteLine("Windocker: Notebook Lid Close message");
                    DisconnectConnectedHub(_connectedBeacon);
                }
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// TransformToDevice holds the scale from WPF units to device pixels. A factor of 1.25 is
        /// traced as 120, because 1.25 × 96 = 120.
        /// </summary>
        private void ShowDpi()
        {
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null)
            {
                Trace.WriteLine(string.Format("dpiX: {0}, dpiY:{1} ", source.CompositionTarget.TransformToDevice.M11 * 96,
                source.CompositionTarget.TransformToDevice.M22 * 96));
            }
        }

        /// <summary>
        /// Falls back to 96 when the window has no presentation source yet, for example before it
        /// was first shown.
        /// </summary>
        double GetDpiX()
        {
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null)
            {
                return source.CompositionTarget.TransformToDevice.M11 * 96;
            }
            return 96;
        }
        double GetDpiY()
        {
            PresentationSource source = PresentationSource.FromVisual(this);
            if (source != null)
            {
                return source.CompositionTarget.TransformToDevice.M22 * 96;
            }
            return 96;
        }
       
        /// <summary>
        /// Swaps in the selected template for Ready hubs and back again on deselection. Hubs in
        /// other states keep the template they already have.
        /// </summary>
        private void BeaconList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach(var item in e.AddedItems)
            {
                // The container is null for rows not generated yet, such as virtualised ones, and
                // those are skipped.
                ListViewItem listViewItem = (sender as ListView).ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (listViewItem != null)
                {
                    if (listViewItem.Content != null)
                    {
                        if ((listViewItem.Content as HubBeacon).Status == HubBeaconStatus.StatusReady)
                        {
                            // FindResource searches up the element tree and the application
                            // resources, while the removal branch reads only this window's
                            // Resources dictionary.
                            listViewItem.ContentTemplate = FindResource("HubBeaconSelectedTemplate") as DataTemplate;
                        }
                    } 
                }
            }
            foreach (var item in e.RemovedItems)
            {
                ListViewItem listViewItem = (sender as ListView).ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (listViewItem != null)
                {
                    if (listViewItem.Content != null)
                    {
                        if ((listViewItem.Content as HubBeacon).Status == HubBeaconStatus.StatusReady)
                        {
                            listViewItem.ContentTemplate = Resources["HubBeaconTemplate"] as DataTemplate;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The manager's Refresh runs on a worker thread. The flag is set and cleared on the UI
        /// thread around the await, so it cannot be raced by another click.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (_beaconManager != null && _bInRefreshing != true)
            {
                _bInRefreshing = true;
                await Task.Run(() =>
                {
                    _beaconManager.Refresh();
                });
                _bInRefreshing = false;
            }
        }

        /// <summary>
        /// The button's DataContext is the HubBeacon of its row. A DataContext of another type
        /// gives null, which DisconnectConnectedHub ignores.
        /// </summary>
        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("Disconnect Entry");
            Button button = sender as Button;
            if (button.DataContext != null)
            {
                HubBeacon beacon = button.DataContext as HubBeacon;
                DisconnectConnectedHub(beacon);
                // Clearing the selections raises SelectionChanged, which puts Ready rows back on
                // their normal template.
                this.InActiveBeaconListListView.UnselectAll();
                this.FavoriteBeaconListListView.UnselectAll();
            }
        }

        private async void MirrorButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button.DataContext != null)
            {
				// Any item in the active list, including one still Disconnecting, counts as a
				// session in progress. StartDisplayConnectionAsync checks the whole BeaconList
				// again.
				if (this.ActiveBeaconListListView.HasItems)
				{
					this.DisplayErrorMessage(CastingError.ErrorCastingInProgress);
					return;
				}

				HubBeacon beacon = button.DataContext as HubBeacon;
                if (beacon != null)
                {
                    await StartDisplayConnectionAsync(beacon, DockerApi.DisplayOutputMode.Mirror);
                }
                this.InActiveBeaconListListView.UnselectAll();
                this.FavoriteBeaconListListView.UnselectAll();
            }
        }

        /// <summary>
        /// When an already selected Ready row is clicked and its template is not the selected one,
        /// the selected template is put back. SelectionChanged does not fire for a row that stays
        /// selected.
        /// </summary>
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListViewItem listViewItem = sender as ListViewItem;
            if (listViewItem != null && listViewItem.IsSelected == true)
            {
                if (listViewItem.ContentTemplate != Resources["HubBeaconSelectedTemplate"] as DataTemplate)
                {
                    var beacon = listViewItem.DataContext as HubBeacon;
                    if (beacon != null && beacon.Status == HubBeaconStatus.StatusReady)
                    {
                        listViewItem.ContentTemplate = Resources["HubBeaconSelectedTemplate"] as DataTemplate;
                    }
                }
            }             
        }

        /// <summary>
        /// ErrorSuccess, and any value without a case here, shows nothing. Busy, wrong-status,
        /// mouse and keyboard failures appear as warnings; the rest appear as errors.
        /// </summary>
        private void DisplayErrorMessage(CastingError error)
        {
            switch(error)
            {
                case CastingError.ErrorSuccess:
                default:
                    break;
                case CastingError.ErrorCompressorError:
                    MessageBox.Show(WinDocker.Properties.Resources.CodecInitializationError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case CastingError.ErrorDisplayCaptureFailure:
                    MessageBox.Show(WinDocker.Properties.Resources.CaptureError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case CastingError.ErrorSocketConnectionFailure:
                    MessageBox.Show(WinDocker.Properties.Resources.ConnectionError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case CastingError.ErrorWrongHubStatus:
                    MessageBox.Show(WinDocker.Properties.Resources.StatusError, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case CastingError.ErrorUnknown:
                    MessageBox.Show(WinDocker.Properties.Resources.UnexpectedError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case CastingError.ErrorVirtualDisplayCreationFailure:
                    MessageBox.Show(WinDocker.Properties.Resources.SecondaryDisplayError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case CastingError.ErrorCastingInProgress:
                    MessageBox.Show(WinDocker.Properties.Resources.SessionBusyError, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case CastingError.ErrorMouseConnectionFailure:
                    MessageBox.Show(WinDocker.Properties.Resources.MouseConnectionFailureError, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case CastingError.ErrorKeyboardConnectionFailure:
					MessageBox.Show(WinDocker.Properties.Resources.KeyboardConnectionFailureError, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
					break;
			}
        }
        /// <summary>
        /// Called by DockerApi, possibly off the UI thread; everything is queued to the application
        /// dispatcher. The hub is matched by exact BlueToothAddress, and reports for an unknown
        /// address are dropped.
        /// </summary>
        private void StatusChangeCallback(string pMacAddr, HubBeaconStatus status, CastingError error)
        {
            Trace.WriteLine("StatusCallback Entry");
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                HubBeacon pBeacon = null;
                foreach (HubBeacon beacon in _beaconManager.BeaconList)
                {
                    if (beacon.BlueToothAddress == pMacAddr)
                    {
                        pBeacon = beacon;
                        break;
                    }
                }
                if (pBeacon != null)
                {
                    Trace.WriteLine("StatusCallback: Found target hub");
                    // A Ready report means the hub ended the session. It is stopped on this side
                    // too, the reported error is shown, the hub is marked Disconnected, and, as in
                    // DisconnectConnectedHub, the RSSI timer and lid handling let it go.
                    if (status == HubBeaconStatus.StatusReady)
                    {
                        Trace.WriteLine("StatusCallback: hub display connection is disconnected!");
                        pBeacon.Status = HubBeaconStatus.StatusDisconnecting;
                        DockerApi.StopDisplayConnection(pBeacon.BlueToothAddress);
                        DisplayErrorMessage(error);
                        pBeacon.Status = HubBeaconStatus.StatusDisconnected;
                        _connectedBeacon = null;
                        _lidStatus.AllowMonitorPowerdown();
                        // Setting the selector to null and back makes WPF choose templates again
                        // for every favourites row; assigning the same selector once would not
                        // trigger that.
                        this.FavoriteBeaconListListView.ItemTemplateSelector = null;
                        this.FavoriteBeaconListListView.ItemTemplateSelector = Resources["HubBeaconDataTemplateSelector"] as DataTemplateSelector;

                    }
                    else if (status == HubBeaconStatus.StatusNeedRestart)
                    {
                        // The session is stopped and started again in its current mode. These
                        // DockerApi calls run on the UI thread here, unlike in the button paths.
                        Trace.WriteLine("StatusCallback: hub display connection needs restart!");
                        
                        DockerApi.StopDisplayConnection(pBeacon.BlueToothAddress);
                        if (pBeacon.Status == HubBeaconStatus.StatusMirror)
                        {
                            // NeedRestart matches neither the active nor the inactive filter, so
                            // the hub drops out of both lists while it restarts.
                            pBeacon.Status = HubBeaconStatus.StatusNeedRestart;

                            CastingError castingError = DockerApi.StartDisplayConnection(pBeacon.BlueToothAddress, DockerApi.DisplayOutputMode.Mirror);
                            if (castingError != CastingError.ErrorSuccess)
                            {
                                DisplayErrorMessage(castingError);
                                pBeacon.Status = HubBeaconStatus.StatusDisconnected;
                            }
                            else
                            {
                                pBeacon.Status = HubBeaconStatus.StatusMirror;
                            }
                        }
                        else if (pBeacon.Status == HubBeaconStatus.StatusExtend)
                        {
                            // As in ExtendButton_Click, the window is hidden and moved to 0,0
                            // while the extended display is set up, then moved back to the
                            // bottom-right corner and shown.
                            Hide();
                            Left = 0;
                            Top = 0;
                            pBeacon.Status = HubBeaconStatus.StatusNeedRestart;
                            CastingError castingError = DockerApi.StartDisplayConnection(pBeacon.BlueToothAddress, DockerApi.DisplayOutputMode.Extend);
                            if (castingError != CastingError.ErrorSuccess)
                            {
                                DisplayErrorMessage(castingError);
                                pBeacon.Status = HubBeaconStatus.StatusDisconnected;
                            }
                            else
                            {
                                pBeacon.Status = HubBeaconStatus.StatusExtend;
                            }
                            var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                            if (this.WpfDPI > 0)
                            {
                                Left = workingArea.Right / (this.WpfDPI / 96) - ActualWidth;
                                Top = workingArea.Bottom / (this.WpfDPI / 96) - ActualHeight;
                            }
                            Show();
                            
                        }
                        else
                        {
                            // A restart request for a hub that is neither mirroring nor extending
                            // is reported as an unknown error after the stop.
                            DisplayErrorMessage(CastingError.ErrorUnknown);
                        }
                        this.FavoriteBeaconListListView.ItemTemplateSelector = null;
                        this.FavoriteBeaconListListView.ItemTemplateSelector = Resources["HubBeaconDataTemplateSelector"] as DataTemplateSelector;
                    }
                    else
                    {
                        // Other reports are ignored, except a mouse failure while the hub is still
                        // connecting.
                        if (pBeacon.Status == HubBeaconStatus.StatusConnecting && error == CastingError.ErrorMouseConnectionFailure)
						{
                            DisplayErrorMessage(error);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Returns DockerApi's result after updating the hub's Status, its row templates,
        /// _connectedBeacon and the monitor power state. Callers handle the busy case themselves
        /// before calling, and the error message is shown here.
        /// </summary>
        private async Task<CastingError> StartDisplayConnectionAsync(HubBeacon beacon, DockerApi.DisplayOutputMode outputMode)
        {
            // Re-read before each connection, so a change in the registry applies from the next
            // session onward.
            _lidStatusConfigure = ReadLidConfigureFromRegistry();
            foreach (HubBeacon each in _beaconManager.BeaconList)
			{
                // Every hub in BeaconList, the requested one included, must be Ready; a single hub
                // in any other state stops the connection before anything changes.
                if (each.Status != HubBeaconStatus.StatusReady)
				{
                    this.DisplayErrorMessage(CastingError.ErrorCastingInProgress);
                    return CastingError.ErrorCastingInProgress;
                }
			}
            // Connecting keeps the hub in the inactive list, and its rows switch to the connecting
            // template while DockerApi works.
            beacon.Status = HubBeaconStatus.StatusConnecting;

            ListViewItem favoriteListItem = FavoriteBeaconListListView.ItemContainerGenerator.ContainerFromItem(beacon) as ListViewItem;
			if (favoriteListItem != null)
			{
                favoriteListItem.ContentTemplate = Resources["ConnectingHubBeaconTemplate"] as DataTemplate;
			}

            ListViewItem inactiveListItem = InActiveBeaconListListView.ItemContainerGenerator.ContainerFromItem(beacon) as ListViewItem;
			if (inactiveListItem != null)
			{
                inactiveListItem.ContentTemplate = Resources["ConnectingHubBeaconTemplate"] as DataTemplate;
            }
            // StartDisplayConnection runs on a worker thread; the result is handled back on the UI
            // thread.
            CastingError castingError = await Task.Run(()=> DockerApi.StartDisplayConnection(beacon.BlueToothAddress, outputMode));
            switch (castingError)
            {
                case CastingError.ErrorSuccess:
                {
                    if (outputMode == DockerApi.DisplayOutputMode.Mirror)
                    {
                        beacon.Status = HubBeaconStatus.StatusMirror;
                    }
                    else
                    {
                        beacon.Status = HubBeaconStatus.StatusExtend;
                    }
                    // From here TimerAction watches this hub's signal, and monitor power-down is
                    // blocked until a disconnect re-allows it.
                    _connectedBeacon = beacon;
                    _lidStatus.PreventMonitorPowerdown();

                    ListViewItem item = FavoriteBeaconListListView.ItemContainerGenerator.ContainerFromItem(beacon) as ListViewItem;
                    if (item != null)
                    {
                        item.ContentTemplate = Resources["ActiveHubBeaconTemplate"] as DataTemplate;
                    }
                    break;
                }
                // A mouse failure still leaves the display session up, so the hub gets the casting
                // status and the active template after the message.
                case CastingError.ErrorMouseConnectionFailure:
                {
                    DisplayErrorMessage(castingError);
                    if (outputMode == DockerApi.DisplayOutputMode.Mirror)
                    {
                        beacon.Status = HubBeaconStatus.StatusMirror;
                    }
                    else
                    {
                        beacon.Status = HubBeaconStatus.StatusExtend;
                    }
                    ListViewItem item = FavoriteBeaconListListView.ItemContainerGenerator.ContainerFromItem(beacon) as ListViewItem;
                    if (item != null)
                    {
                        item.ContentTemplate = Resources["ActiveHubBeaconTemplate"] as DataTemplate;
                    }
                    break;
                }
                default:
				{
                    // Disconnected takes the hub out of the inactive list. Both row templates are
                    // reset in case their containers are still realised.
                    beacon.Status = HubBeaconStatus.StatusDisconnected;
                    ListViewItem item = FavoriteBeaconListListView.ItemContainerGenerator.ContainerFromItem(beacon) as ListViewItem;
					if (item != null)
					{
                        item.ContentTemplate = Resources["InactiveHubBeaconTemplate"] as DataTemplate;
                    }
                    item = InActiveBeaconListListView.ItemContainerGenerator.ContainerFromItem(beacon) as ListViewItem;
                    if (item != null)
                    {
                        item.ContentTemplate = Resources["InactiveHubBeaconTemplate"] as DataTemplate;
                    }
                    DisplayErrorMessage(castingError);
                    break;
				}
            }            
            return castingError;
        }

        /// <summary>
        /// The window is hidden and moved to 0,0 before the connection starts. Whatever the result,
        /// it goes back to the bottom-right of the primary working area and is shown again.
        /// </summary>
        private async void ExtendButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button.DataContext != null)
            {
                if (this.ActiveBeaconListListView.HasItems)
				{
                    this.DisplayErrorMessage(CastingError.ErrorCastingInProgress);
                    return;
				}
                Hide();
                Left = 0;
                Top = 0;
                HubBeacon beacon = button.DataContext as HubBeacon;
                if (beacon != null)
                {
                    await StartDisplayConnectionAsync(beacon, DockerApi.DisplayOutputMode.Extend);                    
                }
                this.InActiveBeaconListListView.UnselectAll();
                this.FavoriteBeaconListListView.UnselectAll();
                var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                if (this.WpfDPI > 0)
                {
                    // With WpfDPI 96 the factor is 1, so a working area ending at 1920 × 1040 and
                    // an ActualHeight of 478 give Left 1620 and Top 562 for an ActualWidth of 300.
                    Left = workingArea.Right / (this.WpfDPI / 96) - ActualWidth;
                    Top = workingArea.Bottom / (this.WpfDPI / 96) - ActualHeight;
                }
                Show();
            }
        }

        /// <summary>
        /// Gives the lists the height the active-hub border leaves free. A border 100 high leaves
        /// MaxHeight 323.5 for the tab control and inactive list and 220 for the favourites list.
        /// </summary>
        private void ActiveBeaconListViewBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            TabControl beaconListPivot = this.FindName("BeaconListPivot") as TabControl;
            beaconListPivot.MaxHeight = 423.5 - (sender as System.Windows.Controls.Border).ActualHeight;
            ListView inActiveBeaconListListView = this.FindName("InActiveBeaconListListView") as ListView;
            inActiveBeaconListListView.MaxHeight = 423.5 - (sender as System.Windows.Controls.Border).ActualHeight;
            ListView favoriteBeaconListListView = this.FindName("FavoriteBeaconListListView") as ListView;
            favoriteBeaconListListView.MaxHeight = 320 - (sender as System.Windows.Controls.Border).ActualHeight;
        }

        /// <summary>
        /// Shows the window at the bottom-right of the primary working area and gives it focus.
        /// Focus is needed so that OnDeactivated later hides it when the user clicks elsewhere.
        /// </summary>
        void DockerSysTrayIcon_OnClick(object sender, EventArgs e)
        {
            Trace.WriteLine("DockerSysTrayIcon_OnClick");
            //update the registry because registry is not updated timely in the line for user defined beacon
            this._beaconManager.AddManualBeaconForRegistry();

            // Environment.TickCount wraps, but the int subtraction still gives the right gap
            // across the wrap.
            if (lastDeactivateValid && (Environment.TickCount - lastDeactivateTick < 500) //Window will be last deactive along with systrayicon click, prevent window reopened.
               )
            {
                
                return;
            }

          
            var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;          
            Show();

            if (this.WpfDPI > 0)
            {
                Left = workingArea.Right / (this.WpfDPI / 96) - ActualWidth;
                Top = workingArea.Bottom / (this.WpfDPI / 96) - ActualHeight;
            }
            ShowDpi();
            Trace.WriteLine($"Windows is NOT visible, show it at ({this.Left},{this.Top}), Current Primary Screen Rolustion: ({System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width} x {System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height}, Window Size: {this.Width} x {this.Height}), Working Area {workingArea.Width} x {workingArea.Height}");
            // Show runs again after the move and is followed by Activate, so the repositioned
            // window comes to the front with focus.
            Show();
            Activate();
            Trace.WriteLine($"Current Window information After systray icon click : IsActive:{this.IsActive}, IsEnabled:{this.IsEnabled}, IsFocused: {this.IsFocused}, IsVisible:{this.IsVisible}, IsLoaded:{this.IsLoaded}");
        }

        void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            DockerSysTrayIcon_OnClick(sender, e);
        }

        /// <summary>
        /// Also reached from WndProc on WM_CLOSE. Every display connection is stopped and lid
        /// notifications are released before the tray icon is removed and the application shuts
        /// down.
        /// </summary>
        void ExitMenuItem_Click(object sender, EventArgs e)
        {
            DockerApi.StopAllDisplayConnections();
            _lidStatus.UnregisterLidEventNotifications();
            _systrayIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// The checkbox that raised the event supplies the HubBeacon through its DataContext, and
        /// the sender's IsChecked chooses between adding and removing. The favourites view updates
        /// through live filtering on IsFavorite.
        /// </summary>
        private void FavoriteButton_OnClick(object sender, RoutedEventArgs e)
        {
            var beacon = (e.OriginalSource as System.Windows.Controls.CheckBox).DataContext as HubBeacon;
            if (beacon != null)
            {
                if ((sender as System.Windows.Controls.CheckBox).IsChecked == true)
                {
                    if (!_beaconManager.AddFavorite(beacon))
                    {
                        MessageBox.Show(WinDocker.Properties.Resources.FavoritesAddError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    // A false return from AddFavorite or DeleteFavorite is reported with a message
                    // box; the checkbox keeps its new state.
                    if (!_beaconManager.DeleteFavorite(beacon))
                    {
                        MessageBox.Show(WinDocker.Properties.Resources.FavoritesRemoveError, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
