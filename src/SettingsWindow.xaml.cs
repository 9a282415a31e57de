/*
 * Lets the user view and change the main window's look, visualizer input, autostart and update
 * state. The constructor seeds every control from MainWindow, from the registry Run key and from
 * any update already found, while _isLoaded is false so the change handlers stay silent. After
 * that, each handler forwards the new value to a MainWindow setter. Options that need a licence go
 * through CheckProFeature first, which reverts the combo to a fallback and applies that fallback
 * instead. The update buttons work through the static UpdateManager, reading its LatestUpdate and
 * listening to its UpdateAvailable event only while this window is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using System.Windows.Media;
using VolumePilot.Core;

namespace VolumePilot.UI
{
    public partial class SettingsWindow : FluentWindow
    {
        /// <summary>
        /// Every setting is read from and written to this MainWindow; the dialog keeps no copy of
        /// its own beyond the controls.
        /// </summary>
        private MainWindow _main;
        /// <summary>
        /// False means a control change comes from code, not the user, and every handler returns
        /// early. It is false during the constructor and briefly inside CheckProFeature's revert.
        /// </summary>
        private bool _isLoaded = false;

        public SettingsWindow(MainWindow main)
        {
            InitializeComponent();
            _main = main;

            // An update found before this window opened is shown at once, since the event below
            // only reports later finds.
            if (VolumePilot.Core.UpdateManager.LatestUpdate != null)
            {
                ShowUpdateAvailable(VolumePilot.Core.UpdateManager.LatestUpdate);
            }
            // The handler is detached on close, so the static event does not keep this window alive.
            VolumePilot.Core.UpdateManager.UpdateAvailable += ShowUpdateAvailable;
            Closed += (_, _) => VolumePilot.Core.UpdateManager.UpdateAvailable -= ShowUpdateAvailable;

            try
            {
                // The key is opened read-only. A missing key gives null and leaves the box
                // unchecked, as does a missing value. This runs while _isLoaded is still false, so
                // the Checked handler does not write the setting back.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
                ChkAutoStart.IsChecked = (key?.GetValue("VolumePilot") != null);
            }
            catch { /* Ignore registry exceptions */ }

            // Setting SelectedItem, SelectedIndex and Value here raises the change handlers
            // synchronously. They all return early because _isLoaded is set only after this call.
            SetInitialSelections();

            _isLoaded = true;
        }

        private void SetInitialSelections()
        {
            SelectByTag(CmbTheme, _main.CurrentTheme);
            SelectByTag(CmbBackground, _main.CurrentBackground);
            SelectByTag(CmbEffect, _main.CurrentEffect);
            SelectByTag(CmbBackgroundVisualizer, _main.CurrentBackgroundVisualizer);
            SelectByTag(CmbDesktopWallpaperMode, _main.CurrentDesktopWallpaperMode);
            CmbVisSource.SelectedIndex = _main.VisSourceIndex;
            SliderVisSens.Value = _main.VisSensitivity;
            SelectByTag(CmbLayout, _main.CurrentLayoutName);
            SelectByTag(CmbIndicator, _main.CurrentIndicator);
            SelectByTag(CmbSlider, _main.CurrentSlider);
            SelectByTag(CmbKnob, _main.CurrentKnobStyle);
            CornerSlider.Value = _main.CurrentCornerRadius;
        }

        /// <summary>
        /// Selects the first item whose Tag text equals tag, so a duplicate tag resolves to the
        /// earlier item. With no match the current selection is left as it is. Every item must be a
        /// ComboBoxItem, or the cast in the loop throws.
        /// </summary>
        private void SelectByTag(System.Windows.Controls.ComboBox cmb, string tag)
        {
            foreach (System.Windows.Controls.ComboBoxItem item in cmb.Items)
            {
                if (item.Tag?.ToString() == tag)
                {
                    cmb.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true for a null tag or a feature the licence allows. Otherwise it resets the
        /// combo to fallbackTag with _isLoaded cleared, so the resulting SelectionChanged is
        /// ignored. It then applies fallbackTag through applyFallback, shows the upgrade message
        /// and returns false so the caller stops. Example: picking a locked layout resets CmbLayout
        /// to "Default" and calls SetLayout("Default").
        /// </summary>
        private bool CheckProFeature(string? tag, System.Windows.Controls.ComboBox cmb, string fallbackTag, Action<string> applyFallback, string featureName)
        {
            if (tag == null || _main.ViewModel.License.CheckFeature(tag)) return true;
            
            _isLoaded = false;
            SelectByTag(cmb, fallbackTag);
            _isLoaded = true;
            applyFallback(fallbackTag);
            _main.ShowProFeatureMessage(featureName);
            return false;
        }

        private void CmbTheme_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbTheme.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();
            
            if (!CheckProFeature(tag, CmbTheme, "DefaultDark", _main.SetTheme, "Premium themes")) return;
            
            // The "Custom" entry goes to SetCustomThemeColor rather than being passed to SetTheme
            // as a theme name.
            if (tag == "Custom")
            {
                _main.SetCustomThemeColor();
            }
            else if (tag != null)
            {
                _main.SetTheme(tag);
            }
        }

        private void SliderBgOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isLoaded) return;
            // Only a solid brush is adjusted; any other brush type leaves the resource untouched.
            // NewValue is treated as 0–1 and scaled to the alpha byte, e.g. 0.5 gives 127 because
            // the cast truncates 127.5. A new brush is stored under the key so references to the
            // resource pick up the change.
            if (Application.Current.Resources["ApplicationBackground"] is SolidColorBrush brush)
            {
                var color = brush.Color;
                color.A = (byte)(e.NewValue * 255);
                Application.Current.Resources["ApplicationBackground"] = new SolidColorBrush(color);
            }
        }

        private void CmbBackground_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbBackground.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();
            // Background and effect have no licence check; any non-null tag goes straight to
            // MainWindow.
            if (tag != null)
            {
                _main.SetBackground(tag);
            }
        }
        
        private void CmbEffect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbEffect.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();
            if (tag != null)
            {
                _main.SetEffect(tag);
            }
        }

        private void CmbBackgroundVisualizer_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbBackgroundVisualizer.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();
            
            if (!CheckProFeature(tag, CmbBackgroundVisualizer, "None", _main.SetBackgroundVisualizer, "Advanced visualizers")) return;

            if (tag != null)
            {
                _main.SetBackgroundVisualizer(tag);
            }
        }

        private void CmbDesktopWallpaperMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbDesktopWallpaperMode.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();

            // A denied mode falls back to "Disabled", so the image picker button is hidden as
            // well.
            if (!CheckProFeature(tag, CmbDesktopWallpaperMode, "Disabled", _main.SetDesktopWallpaperMode, "Desktop Wallpaper Mode"))
            {
                BtnDesktopWallpaperImage.Visibility = Visibility.Collapsed;
                return;
            }

            if (tag != null)
            {
                _main.SetDesktopWallpaperMode(tag);
                // The image picker button is shown only in "Image" mode.
                BtnDesktopWallpaperImage.Visibility = tag == "Image" ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void BtnDesktopWallpaperImage_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            _main.SetDesktopWallpaperImage();
        }

        private void CmbVisSource_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            // The index is stored as is. VisualizerWindow reads 0 as the input spectrum and any
            // other value as the output spectrum.
            _main.VisSourceIndex = CmbVisSource.SelectedIndex;
        }

        private void SliderVisSens_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isLoaded) return;
            _main.VisSensitivity = SliderVisSens.Value;
        }

        private void CmbLayout_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbLayout.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();
            if (!CheckProFeature(tag, CmbLayout, "Default", _main.SetLayout, "Premium layouts")) return;
            if (tag != null)
            {
                _main.SetLayout(tag);
            }
        }

        private void CmbIndicator_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbIndicator.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();
            if (!CheckProFeature(tag, CmbIndicator, "Blocks", _main.SetIndicator, "Premium indicator styles")) return;
            if (tag != null)
            {
                _main.SetIndicator(tag);
            }
        }

        private void CmbSlider_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbSlider.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();
            if (!CheckProFeature(tag, CmbSlider, "Minimal", _main.SetSlider, "Premium slider styles")) return;
            if (tag != null)
            {
                _main.SetSlider(tag);
            }
        }

        private void CmbKnob_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isLoaded) return;
            var item = CmbKnob.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var tag = item?.Tag?.ToString();
            if (!CheckProFeature(tag, CmbKnob, "Minimal", _main.SetKnobStyle, "Premium knob styles")) return;
            if (tag != null)
            {
                _main.SetKnobStyle(tag);
            }
        }

        private void CornerSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isLoaded) return;
            _main.SetCornerRadius(e.NewValue);
        }
        
        private void ChkAutoStart_Checked(object sender, RoutedEventArgs e)
        {
            // Checked and Unchecked are both handled so the setting follows either direction. The
            // guard skips the state set from the registry in the constructor.
            if (_isLoaded) _main.SetAutoStart(true);
        }

        private void ChkAutoStart_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isLoaded) _main.SetAutoStart(false);
        }

        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled for the length of the check, and neither branch below
            // re-enables it.
            BtnCheckUpdate.IsEnabled = false;
            BtnCheckUpdate.Content = "Checking...";

            await VolumePilot.Core.UpdateManager.CheckForUpdatesAsync("0.3.0");
            
            // The result is read from the static LatestUpdate rather than from a return value.
            // When it is set, the check button is hidden in favour of the install panel.
            if (VolumePilot.Core.UpdateManager.LatestUpdate != null)
            {
                ShowUpdateAvailable(VolumePilot.Core.UpdateManager.LatestUpdate);
            }
            else
            {
                BtnCheckUpdate.Content = "Up to date";
            }
        }

        private async void BtnInstallUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Returns quietly if no update is known, so the button does nothing until a check has
            // found one.
            if (VolumePilot.Core.UpdateManager.LatestUpdate == null) return;
            
            BtnInstallUpdate.IsEnabled = false;
            TxtUpdateProgress.Visibility = Visibility.Visible;
            
            try 
            {
                // The progress callback goes through Dispatcher.Invoke so the text can be updated
                // whichever thread reports progress. Only the failure path restores the button and
                // hides the progress text.
                await VolumePilot.Core.UpdateManager.DownloadAndInstallUpdateAsync(VolumePilot.Core.UpdateManager.LatestUpdate, (progress) => {
                     Dispatcher.Invoke(() => TxtUpdateProgress.Text = $"Downloading... {progress}%");
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error downloading update");
                BtnInstallUpdate.IsEnabled = true;
                TxtUpdateProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Public so it can serve as the UpdateAvailable handler, and Dispatcher.Invoke lets it run
        /// from whatever thread raises that static event. It swaps the check button for the install
        /// panel and puts the version in the install button label.
        /// </summary>
        public void ShowUpdateAvailable(VolumePilot.Core.UpdateInfo info)
        {
            Dispatcher.Invoke(() => 
            {
                BtnCheckUpdate.Visibility = Visibility.Collapsed;
                PanelUpdateAvailable.Visibility = Visibility.Visible;
                BtnInstallUpdate.Content = $"Install Update (v{info.Version})";
            });
        }
    }
}
