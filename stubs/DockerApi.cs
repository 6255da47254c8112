// Stand-in for the display-casting engine: the engine that captures and encodes the display,
// opens the socket to the hub, creates the virtual display for Extend and carries mouse and
// keyboard is a device and renderer that can't be had here. It keeps only the sessions that
// MainWindow opens and closes, one hub at a time.
using System.Collections.Generic;
using System.Linq;
using UniversalBeaconLibrary;

namespace NativeHelpers
{
    public enum CastingError
    {
        ErrorSuccess,
        ErrorCompressorError,
        ErrorDisplayCaptureFailure,
        ErrorSocketConnectionFailure,
        ErrorWrongHubStatus,
        ErrorUnknown,
        ErrorVirtualDisplayCreationFailure,
        ErrorCastingInProgress,
        ErrorMouseConnectionFailure,
        ErrorKeyboardConnectionFailure
    }

    public static class DockerApi
    {
        public enum DisplayOutputMode
        {
            Mirror,
            Extend
        }

        public delegate void StatusChangeCallback(string macAddress, HubBeaconStatus status, CastingError error);

        private static readonly HashSet<string> Sessions = new HashSet<string>();
        private static StatusChangeCallback _statusChangeCallback;

        public static void SetStatusChangeNotify(StatusChangeCallback callback)
        {
            _statusChangeCallback = callback;
        }

        public static CastingError StartDisplayConnection(string address, DisplayOutputMode mode)
        {
            lock (Sessions)
            {
                if (Sessions.Any(session => session != address))
                {
                    return CastingError.ErrorCastingInProgress;
                }
                Sessions.Add(address);
                return CastingError.ErrorSuccess;
            }
        }

        public static void StopDisplayConnection(string address)
        {
            lock (Sessions)
            {
                Sessions.Remove(address);
            }
        }

        public static void StopAllDisplayConnections()
        {
            lock (Sessions)
            {
                Sessions.Clear();
            }
        }
    }
}
