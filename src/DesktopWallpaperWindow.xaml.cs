using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using VolumePilot.UI.Controls;

namespace VolumePilot.UI
{
    /// <summary>
    /// A borderless full-screen window kept behind all others, showing an image (or black) and a
    /// visualizer fed with the main window's spectrum.
    /// </summary>
    public partial class DesktopWallpaperWindow : Window
    {
        private static readonly IntPtr HwndBottom = new(1);
        private const uint NoSizeNoMoveNoActivate = 0x0001 | 0x0002 | 0x0010;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        public DesktopWallpaperWindow()
        {
            InitializeComponent();
            // Sent to the bottom once shown and again whenever it is activated, e.g. by a click.
            Loaded += (s, e) => SendToBack();
            Activated += (s, e) => SendToBack();
        }

        private void SendToBack() => SetWindowPos(new WindowInteropHelper(this).Handle, HwndBottom, 0, 0, 0, 0, NoSizeNoMoveNoActivate);

        /// <summary>
        /// Takes the names of MainWindow.SetBackgroundVisualizer; any other name shows none.
        /// </summary>
        public void SetVisualizerTheme(string name)
        {
            VisualizerHost.Content = name switch
            {
                "Wave" => new WaveVisualizer(),
                "Bars" => new BarsVisualizer(),
                "Hex" => new HexVisualizer(),
                "Pulse" => new PulseVisualizer(),
                "Dots" => new DotsVisualizer(),
                "Circular" => new CircularSpectrumVisualizer(),
                "Particles" => new ParticleVisualizer(),
                _ => null
            };
        }

        /// <summary>
        /// An empty path leaves the black background.
        /// </summary>
        public void SetBackgroundImage(string path)
        {
            try { BackgroundImage.Source = string.IsNullOrEmpty(path) ? null : new BitmapImage(new Uri(path)); }
            catch { BackgroundImage.Source = null; }
        }

        public void PushSpectrumData(double[] levels) => (VisualizerHost.Content as IVisualizerTheme)?.UpdateLevels(levels);
    }
}
