/*
 * Shows a live spectrum visualizer in its own window. Frames arrive through PushSpectrumData into
 * two 64-value buffers, one for input and one for output. A 16 ms dispatcher timer picks the
 * buffer named by MainWindow's source index, scales a copy by the sensitivity and hands it to the
 * hosted visualizer control. Locks on the two buffers are shared between the push path, the timer
 * and the source switch.
 */
using System;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using VolumePilot.UI.Controls;

namespace VolumePilot.UI
{
    public partial class VisualizerWindow : FluentWindow
    {
        private DispatcherTimer _uiTimer;
        /// <summary>
        /// Resolved from Application.Current on every access, and the cast throws if the main
        /// window is not a MainWindow.
        /// </summary>
        private MainWindow Main => (MainWindow)System.Windows.Application.Current.MainWindow;

        private double[] _inputSpectrum = new double[64];
        private double[] _outputSpectrum = new double[64];

        public VisualizerWindow()
        {
            InitializeComponent();
            Wpf.Ui.Appearance.SystemThemeWatcher.Watch(this);
            
            CmbVisSource.SelectedIndex = Main.VisSourceIndex;
            SliderVisSens.Value = Main.VisSensitivity;

            // 16 ms gives about 62 ticks per second. The timer runs on the UI thread, so the tick
            // can touch controls directly.
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _uiTimer.Tick += UiTimer_Tick;
            _uiTimer.Start();

            UpdateTheme();
        }

        /// <summary>
        /// Both arrays passed in must hold at least 64 values, or Array.Copy throws. The data is
        /// copied under the locks of both the passed array and this window's buffer, so neither
        /// the sender's writers nor the timer ever see a half-written frame.
        /// </summary>
        public void PushSpectrumData(double[] inputSpectrum, double[] outputSpectrum)
        {
            lock (inputSpectrum) lock (_inputSpectrum) { Array.Copy(inputSpectrum, _inputSpectrum, 64); }
            lock (outputSpectrum) lock (_outputSpectrum) { Array.Copy(outputSpectrum, _outputSpectrum, 64); }
        }

        private void UiTimer_Tick(object? sender, EventArgs e)
        {
            // While the hosted content is not an IVisualizerTheme, a tick does nothing at all, not
            // even the settings sync below.
            if (VisualizerContainer.Content is IVisualizerTheme theme)
            {
                Main.VisSourceIndex = CmbVisSource.SelectedIndex;
                Main.VisSensitivity = SliderVisSens.Value;

                // Index 0 reads the input buffer and any other index the output buffer. Each value
                // is then multiplied by the sensitivity, e.g. a bin of 0.3 at sensitivity 2
                // becomes 0.6.
                double[] currentData = Main.VisSourceIndex == 0 ? _inputSpectrum : _outputSpectrum;
                double sens = Main.VisSensitivity;

                // We need a simple scaled copy for safety across threads
                double[] data = new double[64];
                lock (currentData)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        data[i] = currentData[i] * sens;
                    }
                }

                theme.UpdateLevels(data);
            }
        }

        private void CmbTheme_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateTheme();
        }

        private void CmbVisSource_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Both buffers are zeroed so the view starts from silence until the next push, instead
            // of showing the last frame from either source.
            lock (_inputSpectrum) { Array.Clear(_inputSpectrum, 0, 64); }
            lock (_outputSpectrum) { Array.Clear(_outputSpectrum, 0, 64); }
        }

        private void UpdateTheme()
        {
            // Can be reached from SelectionChanged while InitializeComponent is still building the
            // window, before VisualizerContainer is assigned.
            if (VisualizerContainer == null) return;

            int selectedTheme = CmbTheme.SelectedIndex;
            
            // PRO Check for Visualizer Themes (Indices 2 and above are Pro)
            if (selectedTheme >= 2)
            {
                var viewModel = Main.DataContext as ViewModels.MainViewModel;
                // A null view model skips the check. Resetting SelectedIndex to 0 raises
                // SelectionChanged again, which re-enters this method and hosts the Waves control
                // before this call returns.
                if (viewModel != null && !viewModel.License.IsPro)
                {
                    System.Windows.MessageBox.Show("This visualizer theme requires VolumePilot PRO.\n\nPlease upgrade to unlock all premium visualizers.", "PRO Feature", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    CmbTheme.SelectedIndex = 0; // Revert to first theme
                    return;
                }
            }

            // Each change builds a new control instance that replaces the previous one. Unknown
            // indices, including -1 when nothing is selected, fall back to Waves.
            switch (selectedTheme)
            {
                case 0: // Waves
                    VisualizerContainer.Content = new WaveVisualizer();
                    break;
                case 1: // Bars
                    VisualizerContainer.Content = new BarsVisualizer();
                    break;
                case 2: // Hexdump
                    VisualizerContainer.Content = new HexVisualizer();
                    break;
                case 3: // Cybernetic Pulse
                    VisualizerContainer.Content = new PulseVisualizer();
                    break;
                case 4: // 3D Dots
                    VisualizerContainer.Content = new DotsVisualizer();
                    break;
                case 5: // Circular Spectrum
                    VisualizerContainer.Content = new CircularSpectrumVisualizer();
                    break;
                case 6: // Particles
                    VisualizerContainer.Content = new ParticleVisualizer();
                    break;
                default:
                    VisualizerContainer.Content = new WaveVisualizer();
                    break;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping the timer ends the ticks that would otherwise keep writing to MainWindow
            // after this window closes.
            _uiTimer?.Stop();
            base.OnClosed(e);
        }
    }
}
