using System;
using System.Windows;

namespace NativeHelpers
{
    /// <summary>
    /// A window that knows its DPI: WpfDPI is 0 until the window has a presentation source, and
    /// DPIChanged is raised when Windows moves it to another scale.
    /// </summary>
    public class DockerDPIWindow : Window
    {
        public event EventHandler DPIChanged;

        public DockerDPIWindow(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public double WpfDPI { get; private set; }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WpfDPI = 96 * PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            WpfDPI = newDpi.PixelsPerInchX;
            DPIChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
