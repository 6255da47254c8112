/*
 * Maps each HubBeacon's Status to one of four template keys and looks that template up from the
 * container's resources; an item that is not a HubBeacon gets null.
 */
using System.Windows;
using System.Windows.Controls;
using UniversalBeaconLibrary;

namespace WinDocker
{
    /// <summary>
    /// Picks a row's template from the window's resources by its hub's status.
    /// </summary>
    public class HubBeaconDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            HubBeacon beacon = item as HubBeacon;
            if (beacon == null)
            {
                return null;
            }
            string key;
            // NeedRestart shares the connecting template, Disconnecting stays on the active one,
            // and Ready falls to the default key.
            switch (beacon.Status)
            {
                case HubBeaconStatus.StatusConnecting:
                case HubBeaconStatus.StatusNeedRestart:
                    key = "ConnectingHubBeaconTemplate";
                    break;
                case HubBeaconStatus.StatusMirror:
                case HubBeaconStatus.StatusExtend:
                case HubBeaconStatus.StatusDisconnecting:
                    key = "ActiveHubBeaconTemplate";
                    break;
                case HubBeaconStatus.StatusDisconnected:
                    key = "InactiveHubBeaconTemplate";
                    break;
                default:
                    key = "HubBeaconTemplate";
                    break;
            }
            // FindResource searches upward from the container, so each key must be defined there
            // or above it; FindResource throws when a key is not found.
            return (container as FrameworkElement).FindResource(key) as DataTemplate;
        }
    }
}
