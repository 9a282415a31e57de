/*
 * Connects a microphone monitor, an output loopback monitor, a volume controller and a ducking
 * engine to a view model, and saves the user's choices as JSON in the roaming application data
 * folder. The constructor builds the commands, the layout and fixed-length placeholder meter data.
 * MainWindow_Loaded then creates the audio objects, loads settings and the selected profile, and
 * enumerates devices and sessions at background dispatcher priority before starting a 50 ms UI
 * timer. View-model changes pass through ViewModel_PropertyChanged into the engine and the
 * settings, and _isLoadingProfile mutes that path while LoadProfile writes values. Monitor events
 * fill two spectrum buffers under locks, and the timer reads them; a user close only minimizes to
 * the tray unless ExitApplication set the closing flag first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Windows;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using VolumePilot.Core;
using VolumePilot.UI.ViewModels;

namespace VolumePilot.UI
{
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Stays null until MainWindow_Loaded, so handlers that can run earlier, such as view-model
        /// property changes and commands, null-check it before use.
        /// </summary>
        private VolumeController _volumeController;
        private AudioMonitor _monitor;
        private DuckingEngine _engine;
        /// <summary>
        /// Feeds _outputSpectrum. It starts monitoring right after creation in MainWindow_Loaded,
        /// whether or not ducking runs, and is disposed only on a real close.
        /// </summary>
        private LoopbackMonitor _loopbackMonitor;
        
        /// <summary>
        /// Holds the latest 64 microphone spectrum bins, overwritten in place by the monitor's
        /// SpectrumChanged handler and read by UiTimer_Tick. The array itself is the lock object
        /// shared by both sides, so it must never be reassigned.
        /// </summary>
        private double[] _inputSpectrum = new double[64];
        /// <summary>
        /// Output-side counterpart of _inputSpectrum, filled from the loopback monitor and locked
        /// on itself in the same way.
        /// </summary>
        private double[] _outputSpectrum = new double[64];
        
        /// <summary>
        /// Created only at the end of the deferred enumeration block in MainWindow_Loaded, so it
        /// stays null if that block throws; the close path stops it through a null-conditional.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _uiTimer;

        // Flag to indicate we are doing an automatic target selection (not user-clicked)
        private bool _isAutoDetecting = false;

        // Visualizer window
        private VisualizerWindow _visualizerWindow;
        /// <summary>
        /// Non-null exactly while a settings window is open. BtnSettings_Click uses it to refuse a
        /// second instance, and the window's Closed handler resets it and hides the overlay.
        /// </summary>
        private SettingsWindow _settingsWindow;
        /// <summary>
        /// Exists only while the wallpaper mode is not Disabled. ApplyDesktopWallpaperState creates
        /// and closes it, and UiTimer_Tick pushes spectrum frames to it whenever it is non-null.
        /// </summary>
        private DesktopWallpaperWindow _desktopWallpaperWindow;
        /// <summary>
        /// SaveSettings creates the folder before each write, so a missing folder on first run is
        /// not an error.
        /// </summary>
        private string _settingsPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "VolumePilot", "settings.json");
        /// <summary>
        /// Null until LoadSettings runs in MainWindow_Loaded. Handlers that fire before that skip
        /// persisting, and LoadProfile returns without doing anything.
        /// </summary>
        private AppSettings _settings;

        // Core state
        public string CurrentTheme { get; private set; } = "DefaultDark";
        /// <summary>
        /// The Current* values record what was actually applied after license fallback, so they can
        /// differ from the name a caller passed in.
        /// </summary>
        public string CurrentBackground { get; private set; } = "Aurora";
        public string CurrentEffect { get; private set; } = "None";
        public string CurrentLayoutName { get; private set; } = "Default";
        public string CurrentIndicator { get; private set; } = "Blocks";
        public string CurrentSlider { get; private set; } = "Cyber";
        public string CurrentKnobStyle { get; private set; } = "Cyber";
        public double CurrentCornerRadius { get; private set; } = 8.0;
        /// <summary>
        /// Read by ApplyDesktopWallpaperState when it first builds the wallpaper window, where None
        /// is replaced by the Wave theme.
        /// </summary>
        public string CurrentBackgroundVisualizer { get; private set; } = "None";
        /// <summary>
        /// Restored from settings in MainWindow_Loaded, and replaced by Disabled when the license
        /// check for the stored mode fails.
        /// </summary>
        public string CurrentDesktopWallpaperMode { get; private set; } = "Disabled";
        public string CurrentDesktopWallpaperImage { get; private set; } = "";

        /// <summary>
        /// Chooses which buffer UiTimer_Tick scales for the background and wallpaper visualizers: 0
        /// reads _inputSpectrum, and any other value reads _outputSpectrum.
        /// </summary>
        public int VisSourceIndex { get; set; } = 1; // 0=Mic, 1=Output
        /// <summary>
        /// Each bin is multiplied by this before it is pushed, so with 2.0 a bin of 0.3 is sent as
        /// 0.6.
        /// </summary>
        public double VisSensitivity { get; set; } = 2.0; 

        private MainViewModel _viewModel;
        public MainViewModel ViewModel => _viewModel;
        
        /// <summary>
        /// Set only by ExitApplication. While it is false, MainWindow_Closing cancels the close and
        /// minimizes instead.
        /// </summary>
        private bool _isActuallyClosing;
        /// <summary>
        /// Makes the minimize-to-tray balloon appear only on the first minimize of a run.
        /// </summary>
        private bool _hasShownTrayHint;
        
        // Prevents SelectionChanged events firing during a programmatic profile load
        private bool _isLoadingProfile;

        /// <summary>
        /// Built-in profiles, keyed by the names shown in the profile list. LoadProfile uses these
        /// when no license-permitted override exists, and uses Streaming for unknown names.
        /// Sensitivity becomes the engine threshold, and InputBoost becomes the capture monitor's
        /// gain.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, ProfileModel> _defaultProfiles = new()
        {
            { "Dictation", new ProfileModel { Sensitivity = 0.05f, InputBoost = 1.0f, DuckingAmount = 0.05f, AttackTime = 50, ReleaseTime = 300, HoldTime = 500, Hysteresis = 0.8f, Smoothing = 0.3f } },
            { "Music", new ProfileModel { Sensitivity = 0.15f, InputBoost = 1.5f, DuckingAmount = 0.50f, AttackTime = 300, ReleaseTime = 1500, HoldTime = 2000, Hysteresis = 0.50f, Smoothing = 0.8f } },
            { "Gaming", new ProfileModel { Sensitivity = 0.20f, InputBoost = 1.0f, DuckingAmount = 0.20f, AttackTime = 50, ReleaseTime = 200, HoldTime = 500, Hysteresis = 0.9f, Smoothing = 0.1f } },
            { "Streaming", new ProfileModel { Sensitivity = 0.10f, InputBoost = 1.0f, DuckingAmount = 0.20f, AttackTime = 100, ReleaseTime = 500, HoldTime = 1000, Hysteresis = 0.8f, Smoothing = 0.2f } },
            { "Meetings", new ProfileModel { Sensitivity = 0.08f, InputBoost = 1.0f, DuckingAmount = 0.10f, AttackTime = 50, ReleaseTime = 200, HoldTime = 300, Hysteresis = 0.9f, Smoothing = 0.2f } }
        };

        public MainWindow()
        {
            InitializeComponent();

            // The view model must exist before SetLayout and SetKnobStyle below, because both read
            // its License.
            _viewModel = new MainViewModel();
            DataContext = _viewModel;

            // Only syncs the tray menu check mark with the current Run registry entry; it never
            // writes the registry.
            InitializeAutoStart();

            // Listen for the background update check to finish
            VolumePilot.Core.UpdateManager.UpdateAvailable += (info) =>
            {
                // Ensure UI updates happen on the main thread
                Dispatcher.Invoke(() => BadgeUpdate.Visibility = Visibility.Visible);
            };
            // Start the silent check
            VolumePilot.Core.UpdateManager.CheckForUpdatesAsync("0.3.0");

            // Each command forwards to a handler below. The FindPlayingApp lambda is async, so the
            // peak sampling in DoTargetAutoSelection awaits its delays without blocking the UI
            // thread.
            _viewModel.ToggleCommand = new RelayCommand(_ => BtnToggle_Click());
            _viewModel.RefreshCommand = new RelayCommand(_ => BtnRefresh_Click());
            _viewModel.FindPlayingAppCommand = new RelayCommand(async _ => await BtnFindPlayingApp_ClickAsync());
            // Passes this window and a fresh RoutedEventArgs so the click handler can also serve
            // the command.
            _viewModel.ShowAboutCommand = new RelayCommand(_ => BtnAbout_Click(this, new RoutedEventArgs()));
            _viewModel.SaveProfileCommand = new RelayCommand(_ => SaveCurrentProfile());
            _viewModel.ResetProfileCommand = new RelayCommand(_ => ResetCurrentProfile());
            // The layout binds to the commands when it is placed, so it comes after them.
            SetLayout("Default");

            // The list holds the five built-in names, plus Custom when the Profiles feature is
            // licensed, giving six entries in that case.
            var profiles = _defaultProfiles.Keys.ToList();
            if (_viewModel.License.CheckFeature("Profiles") && !profiles.Contains("Custom")) profiles.Add("Custom");
            foreach(var p in profiles) _viewModel.Profiles.Add(p);

            // Applied at startup so the knob resources exist before any knob renders; if Cyber is
            // not licensed, SetKnobStyle falls back to Minimal.
            SetKnobStyle("Cyber");

            // Seeds 40 bars at the floor height 2.0. The level handlers remove one bar and add one
            // per update, so these histories keep their length of 40.
            for (int i = 0; i < 40; i++) _viewModel.VisualizerData.Add(2.0);
            for (int i = 0; i < 40; i++) _viewModel.TargetVisualizerData.Add(2.0);

            // Twenty cells per meter channel, all at the dim value 0.15. The meter updaters write
            // by index 0–19, so each collection must already hold 20 items.
            for (int i = 0; i < 20; i++) 
            {
                _viewModel.MicVuDataL.Add(0.15);
                _viewModel.MicVuDataR.Add(0.15);
                _viewModel.TargetVuDataL.Add(0.15);
                _viewModel.TargetVuDataR.Add(0.15);
            }

            // Makes the window follow the system light or dark theme, with a Mica backdrop.
            Wpf.Ui.Appearance.SystemThemeWatcher.Watch(this, Wpf.Ui.Controls.WindowBackdropType.Mica, true);
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            StateChanged += MainWindow_StateChanged;
            // Hooks application exit so that RestoreVolumeNow also runs there, not only on this
            // window's real close.
            System.Windows.Application.Current.Exit += Application_Exit;

            // From this point on, every view-model property change passes through
            // ViewModel_PropertyChanged.
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
        
        /// <summary>
        /// Dispatches view-model changes by property name. A new mic starts capture on that device,
        /// a new target retargets the engine and is saved, and a new profile is saved and loaded.
        /// Each tuning value is copied to the engine and then offered to MarkCustomProfile. All of
        /// this is skipped while _isLoadingProfile is set, which is why LoadProfile pushes its
        /// values to the engine directly.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_isLoadingProfile) return; // Prevent firing during load from settings

            if (e.PropertyName == nameof(MainViewModel.SelectedMic))
            {
                // Any exception from starting capture on the chosen device is swallowed, so an
                // unusable device produces no message.
                if (_viewModel.SelectedMic is MMDevice device) { try { _monitor?.StartMonitoring(device); } catch { } }
            }
            else if (e.PropertyName == nameof(MainViewModel.SelectedTarget))
            {
                var session = _viewModel.SelectedTarget;
                // The master-volume entry clears TargetSessionName and saves the fixed label that
                // DoTargetAutoSelection compares against on the next startup.
                if (session != null && session.IsSystemMasterVolume)
                {
                    if (_engine != null) 
                    { 
                        // RestoreVolumeNow runs before the target fields change, so it is called
                        // while the engine still holds the previous target.
                        if (_engine.IsRunning) _engine.RestoreVolumeNow(); 
                        _engine.TargetSessionName = null; 
                    }
                    if (_settings != null) 
                    { 
                        _settings.LastTarget = "System Master Volume"; 
                        SaveSettings(); 
                    }
                    // The hint appears only for user picks while an engine exists and is stopped.
                    // A null engine makes the comparison null == false, which is false, and
                    // auto-detection writes its own status text.
                    if (!_isAutoDetecting && _engine?.IsRunning == false) SetTargetStatus("Press START DUCKING to begin.");
                }
                else if (session != null)
                {
                    if (_engine != null) 
                    { 
                        if (_engine.IsRunning) _engine.RestoreVolumeNow(); 
                        // Both name and session identifier go to the engine, but only the name is
                        // saved, so on restart a saved target is matched by name alone.
                        _engine.TargetSessionName = session.Name; 
                        _engine.TargetSessionId = session.SessionIdentifier;
                    }
                    if (_settings != null) 
                    { 
                        _settings.LastTarget = session.Name; 
                        SaveSettings(); 
                    }
                    if (!_isAutoDetecting && _engine?.IsRunning == false) SetTargetStatus("Press START DUCKING to begin.");
                }
                // Runs for any SelectedTarget change, including a change to null, so the toggle
                // reflects the engine after retargeting.
                UpdateStartStopButton();
            }
            else if (e.PropertyName == nameof(MainViewModel.SelectedProfile))
            {
                // The name is saved before LoadProfile, so MarkCustomProfile's check against the
                // stored name sees the new selection as soon as loading ends.
                if (_settings != null && _viewModel.SelectedProfile != null)
                {
                    _settings.SelectedProfileName = _viewModel.SelectedProfile;
                    SaveSettings();
                    LoadProfile(_viewModel.SelectedProfile);
                }
            }
            else if (e.PropertyName == nameof(MainViewModel.Threshold))
            {
                // Each tuning branch follows the same pattern: copy the value to the engine,
                // casting doubles to float where the engine takes float, then let
                // MarkCustomProfile persist it when the Custom profile is active.
                if (_engine != null) _engine.Threshold = (float)_viewModel.Threshold;
                MarkCustomProfile();
            }
            else if (e.PropertyName == nameof(MainViewModel.DuckingAmount))
            {
                if (_engine != null) _engine.DuckingAmount = (float)_viewModel.DuckingAmount;
                MarkCustomProfile();
            }
            else if (e.PropertyName == nameof(MainViewModel.AttackTime))
            {
                if (_engine != null) _engine.AttackTimeMs = _viewModel.AttackTime;
                MarkCustomProfile();
            }
            else if (e.PropertyName == nameof(MainViewModel.ReleaseTime))
            {
                if (_engine != null) _engine.ReleaseTimeMs = _viewModel.ReleaseTime;
                MarkCustomProfile();
            }
            else if (e.PropertyName == nameof(MainViewModel.HoldTime))
            {
                if (_engine != null) _engine.HoldTimeMs = _viewModel.HoldTime;
                MarkCustomProfile();
            }
            else if (e.PropertyName == nameof(MainViewModel.Hysteresis))
            {
                if (_engine != null) _engine.HysteresisMultiplier = (float)_viewModel.Hysteresis;
                MarkCustomProfile();
            }
            else if (e.PropertyName == nameof(MainViewModel.Smoothing))
            {
                if (_engine != null) _engine.SmoothingFactor = (float)_viewModel.Smoothing;
                MarkCustomProfile();
            }
        }

        /// <summary>
        /// Reverses the tray minimize. Show undoes the Hide from MainWindow_StateChanged, resetting
        /// WindowState leaves the minimized state, and Activate brings the window forward.
        /// </summary>
        private void ShowWindow()
        {
            Show(); WindowState = WindowState.Normal; Activate();
        }

        // --- Settings Persistence ---
        private void LoadSettings()
        {
            // A missing file, JSON that deserializes to null, or any exception all produce default
            // settings. A file that fails to parse is therefore overwritten with defaults, plus
            // any later changes, on the next save.
            try { _settings = File.Exists(_settingsPath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath)) ?? new AppSettings() : new AppSettings(); }
            catch { _settings = new AppSettings(); }
        }
        private void SaveSettings()
        {
            // Writes the whole settings object every time. Exceptions are ignored, so callers get
            // no signal when a change was not persisted.
            try { Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!); File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_settings)); }
            catch { }
        }

        private void SetTargetStatus(string msg)
        {
            _viewModel.TargetStatusText = msg;
        }

        /// <summary>
        /// Does nothing until the engine exists. Copies IsRunning into the view model, the ACTIVE
        /// or STANDBY label, one of two brushes, and the tray menu item text.
        /// </summary>
        private void UpdateStartStopButton()
        {
            if (_engine == null) return;
            bool isRunning = _engine.IsRunning;
            _viewModel.IsRunning = isRunning;
            _viewModel.ToggleStateText = isRunning ? "ACTIVE" : "STANDBY";
            _viewModel.ToggleStateForeground = isRunning ? 
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 204)) : 
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 148, 158));
            
            if (TrayStartStopItem != null) 
                TrayStartStopItem.Header = isRunning ? "Stop Ducking" : "Start Ducking";
        }

        /// <summary>
        /// Keeps at most one visualizer window. Its Closed handler clears the field so the next
        /// click creates a new one; otherwise the open one is brought forward.
        /// </summary>
        private void BtnOpenVisualizer_Click(object sender, RoutedEventArgs e)
        {
            if (_visualizerWindow == null)
            {
                _visualizerWindow = new VisualizerWindow();
                _visualizerWindow.Closed += (s, ev) => _visualizerWindow = null;
                _visualizerWindow.Show();
            }
            else
            {
                _visualizerWindow.Activate();
            }
        }

        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Dynamic Background Tilt
            // Map offset from [-width/2, width/2] to [-1, 1]
            var mousePos = e.GetPosition(this);
            var centerX = this.ActualWidth / 2;
            var centerY = this.ActualHeight / 2;
            
            // Offsets are divided by half the window size. With a width of 1150, centerX is 575,
            // so a cursor at X = 862.5 gives rx = 0.5 and moves the background 10 pixels left,
            // away from the cursor.
            var rx = (mousePos.X - centerX) / centerX;
            var ry = (mousePos.Y - centerY) / centerY;

            // Max translation of 20 pixels
            BgTranslate.X = -rx * 20;
            BgTranslate.Y = -ry * 20;
        }

        /// <summary>
        /// Counts a session as this app's own when its process id matches the current process or
        /// its lowercased name equals one of a few fixed names. This keeps it out of the target
        /// list and out of playing-app detection.
        /// </summary>
        private bool IsSelfSession(AudioSessionModel session)
        {
            if (session.ProcessId == Environment.ProcessId) return true;
            // A null name stays null and matches none of the fixed names, so only the process id
            // can flag such a session.
            var name = session.Name?.ToLowerInvariant();
            if (name == "volumepilot" || name == "volume pilot" || name == "voiceduck")
                return true;
            return false;
        }

        private void PopulateAvailableTargets(IEnumerable<AudioSessionModel> sessions)
        {
            // The master-volume entry is always placed at index 0, which the AvailableTargets[0]
            // fallbacks elsewhere depend on. Without the PerAppDucking feature, or when sessions
            // is null, it is the only entry.
            _viewModel.AvailableTargets.Clear(); _viewModel.AvailableTargets.Add(AudioSessionModel.CreateSystemMasterVolume());
            if (!_viewModel.License.CheckFeature("PerAppDucking") || sessions == null) return;

            foreach (var session in sessions)
            {
                if (!IsSelfSession(session))
                {
                    _viewModel.AvailableTargets.Add(session);
                }
            }
        }   

        /// <summary>
        /// Shared notice for gated actions that refuse to run; the other setters fall back silently
        /// to a default instead.
        /// </summary>
        public void ShowProFeatureMessage(string featureName)
        {
            System.Windows.MessageBox.Show($"{featureName} is a PRO feature.\n\nPlease upgrade to unlock it.", "PRO Feature", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Chooses a target and a status text. When the controller exists, the sessions argument is
        /// replaced by a fresh query and the target list is rebuilt. Unlicensed per-app ducking
        /// forces master volume. A startup call restores the saved target by name, and a manual
        /// call samples live peaks to find the app that is playing.
        /// </summary>
        private async System.Threading.Tasks.Task DoTargetAutoSelection(List<AudioSessionModel> sessions, bool isManualDetect)
        {
            if (_volumeController != null)
            {
                sessions = _volumeController.GetActiveSessions();
                PopulateAvailableTargets(sessions);
            }

            // A null list, which happens only when there is no controller and null was passed,
            // leaves the current selection unchanged.
            if (sessions == null) return;

            if (!_viewModel.License.CheckFeature("PerAppDucking"))
            {
                // Index 0 is the master-volume entry that PopulateAvailableTargets inserts first.
                _viewModel.SelectedTarget = _viewModel.AvailableTargets[0];
                SetTargetStatus("Press START DUCKING to use System Master Volume.");
                UpdateStartStopButton();
                return;
            }

            if (!isManualDetect)
            {
                // On startup, a saved master-volume label wins outright. Otherwise the first
                // session whose name equals the saved name is chosen, and if none matches, or
                // nothing was saved, master volume is used.
                if (!string.IsNullOrEmpty(_settings?.LastTarget))
                {
                    if (_settings?.LastTarget == "System Master Volume")
                    {
                        SetTargetStatus("Press START DUCKING to begin.");
                        _viewModel.SelectedTarget = _viewModel.AvailableTargets[0];
                        UpdateStartStopButton();
                        return;
                    }

                    // Matches by display name only, so when two sessions share the saved name, the
                    // first one returned by the controller is taken.
                    var match = sessions.FirstOrDefault(s => s.Name == _settings?.LastTarget);
                    if (match != null)
                    {
                        SetTargetStatus("Press START DUCKING to begin.");
                        _viewModel.SelectedTarget = match;
                        UpdateStartStopButton();
                        return;
                    }
                }
                SetTargetStatus("Press START DUCKING to begin.");
                _viewModel.SelectedTarget = _viewModel.AvailableTargets[0];
                UpdateStartStopButton();
                return;
            }

            // Manual detect: sample peaks asynchronously
            var sessionMaxPeaks = new Dictionary<AudioSessionModel, float>();
            foreach (var s in sessions)
            {
                sessionMaxPeaks[s] = 0.0f;
            }

            // Five samples 100 ms apart cover about half a second. Only the highest peak per
            // session is kept, so one short burst during that time is enough.
            for (int iter = 0; iter < 5; iter++)
            {
                foreach (var session in sessions)
                {
                    try
                    {
                        // Inactive sessions and sessions without a session object are skipped. A
                        // meter read that throws is ignored for that sample only.
                        if (session.Session != null && session.Session.State == AudioSessionState.AudioSessionStateActive)
                        {
                            float peak = session.Session.AudioMeterInformation.MasterPeakValue;
                            if (peak > sessionMaxPeaks[session])
                                sessionMaxPeaks[session] = peak;
                        }
                    }
                    catch { }
                }
                // Async wait — does not block UI thread
                await System.Threading.Tasks.Task.Delay(100);
            }

            // A session counts as playing when its best peak is above 0.01 on the meter's 0–1
            // scale and it is not this app.
            var activeSessions = sessions.Where(s => sessionMaxPeaks[s] > 0.01f && !IsSelfSession(s)).ToList();

            // Grouping by name counts several sessions of one app as a single candidate. For
            // example, two sessions with the same name give a count of 1, and the first of them is
            // selected.
            var distinctAppNames = activeSessions.GroupBy(s => s.Name).ToList();
            // While this is set, ViewModel_PropertyChanged skips its own status hint, so the
            // messages written below are the ones shown.
            _isAutoDetecting = true;
            if (distinctAppNames.Count == 1)
            {
                var detected = distinctAppNames.First().First();
                _viewModel.SelectedTarget = detected;
                SetTargetStatus("Press START DUCKING to begin.");
            }
            else if (distinctAppNames.Count > 1)
            {
                // When several apps or no apps are playing, the saved target is preferred if it is
                // present, otherwise master volume, and the status text says which case occurred.
                var match = sessions.FirstOrDefault(s => s.Name == _settings?.LastTarget);
                if (match != null) _viewModel.SelectedTarget = match;
                else _viewModel.SelectedTarget = _viewModel.AvailableTargets[0];
                SetTargetStatus("Multiple apps detected. Select one app, or keep System Volume.");
            }
            else
            {
                var match = sessions.FirstOrDefault(s => s.Name == _settings?.LastTarget);
                if (match != null) _viewModel.SelectedTarget = match;
                else _viewModel.SelectedTarget = _viewModel.AvailableTargets[0];
                SetTargetStatus("No playing app detected. Using System Master Volume or saved target.");
            }
            _isAutoDetecting = false;
            UpdateStartStopButton();
        }

        // --- Main Logic ---

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The engine is built from the monitor and the controller, so both must be created
            // before it.
            _volumeController = new VolumeController();
            _monitor = new AudioMonitor();
            _loopbackMonitor = new LoopbackMonitor();
            _engine = new DuckingEngine(_monitor, _volumeController);

            // Copies at most 64 bins into the fixed buffer under its lock; a shorter spectrum
            // leaves the upper bins with older values. Both buffers are then pushed to the
            // visualizer window if one is open.
            _monitor.SpectrumChanged += (s, spectrum) => 
            {
                lock(_inputSpectrum)
                {
                    Array.Copy(spectrum, _inputSpectrum, Math.Min(spectrum.Length, 64));
                }
                _visualizerWindow?.PushSpectrumData(_inputSpectrum, _outputSpectrum);
            };
            _loopbackMonitor.SpectrumChanged += (s, spectrum) => 
            {
                lock(_outputSpectrum)
                {
                    Array.Copy(spectrum, _outputSpectrum, Math.Min(spectrum.Length, 64));
                }
                _visualizerWindow?.PushSpectrumData(_inputSpectrum, _outputSpectrum);
            };
            // Loopback capture starts here, independent of whether ducking is running.
            _loopbackMonitor.StartMonitoring();

            // Settings first
            LoadSettings();

            // The saved name is replaced by Streaming when it is empty, when it is Custom without
            // the Profiles feature, or when it names no built-in profile; a stored unknown name
            // such as Podcast therefore loads Streaming.
            string profileName = _settings?.SelectedProfileName;
            if (string.IsNullOrEmpty(profileName) || (profileName == "Custom" && !_viewModel.License.CheckFeature("Profiles")) || (profileName != "Custom" && !_defaultProfiles.ContainsKey(profileName)))
            {
                profileName = "Streaming";
            }
            if (_settings != null) _settings.SelectedProfileName = profileName;
            // The explicit LoadProfile after this assignment loads the profile whether or not the
            // assignment raised a change notification.
            _viewModel.SelectedProfile = profileName;
            LoadProfile(profileName);

            string wallpaperMode = _settings?.DesktopWallpaperMode ?? "Disabled";
            // The mode name doubles as the license feature key. An unlicensed stored mode becomes
            // Disabled, and then no wallpaper window is created.
            CurrentDesktopWallpaperMode = _viewModel.License.CheckFeature(wallpaperMode) ? wallpaperMode : "Disabled";
            CurrentDesktopWallpaperImage = _settings?.DesktopWallpaperImage ?? "";
            ApplyDesktopWallpaperState();

            // The level and state handlers are attached only after the profile is applied. Both
            // handlers post their UI work to the dispatcher.
            _monitor.AudioLevelChanged += Monitor_AudioLevelChanged;
            _engine.StateChanged += Engine_StateChanged;

            // Enumerate devices and sessions at background dispatcher priority
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Runs at background priority, after the window can render. If anything in
                    // this block throws, the catch ends it silently and the UI timer never starts.
                    var mics = _volumeController?.GetCaptureDevices();
                    var sessions = _volumeController?.GetActiveSessions(); // all categories initially

                    _viewModel.AvailableMics.Clear();
                    if (mics != null) foreach (var m in mics) _viewModel.AvailableMics.Add(m);
                    // When any capture device exists, the first one is selected, and through the
                    // SelectedMic handler monitoring starts on it.
                    if (_viewModel.AvailableMics.Count > 0) _viewModel.SelectedMic = _viewModel.AvailableMics[0];

                    PopulateAvailableTargets(sessions);

                    // A null list is passed as an empty one, and DoTargetAutoSelection queries
                    // sessions again anyway when the controller exists.
                    await DoTargetAutoSelection(sessions ?? new(), false);

                    // The timer starts only after a target has been chosen. A 50 ms interval gives
                    // about 20 meter updates per second.
                    _uiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                    _uiTimer.Tick += UiTimer_Tick;
                    _uiTimer.Start();
                }
                catch { }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // The null-conditional covers an exit that happens before MainWindow_Loaded created
            // the engine.
            _engine?.RestoreVolumeNow();
        }

        private void BtnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // Modal and owned by this window, so the main window is blocked until the upgrade
            // window closes.
            var win = new UpgradeWindow { Owner = this };
            win.ShowDialog();
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            var win = new AboutWindow { Owner = this };
            win.ShowDialog();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // A second request while settings are open focuses and shakes the open window instead
            // of creating another.
            if (_settingsWindow != null)
            {
                _settingsWindow.Activate();
                ShakeWindow(_settingsWindow);
                return;
            }

            // The overlay covers the main window while settings are open, and
            // SettingsOverlay_MouseDown sends clicks on it back to the settings window.
            SettingsOverlay.Visibility = Visibility.Visible;

            _settingsWindow = new SettingsWindow(this);
            _settingsWindow.Owner = this;
            _settingsWindow.Closed += (s, ev) => 
            {
                _settingsWindow = null;
                SettingsOverlay.Visibility = Visibility.Collapsed;
            };
            _settingsWindow.Show();
        }

        private void SettingsOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_settingsWindow != null)
            {
                _settingsWindow.Activate();
                ShakeWindow(_settingsWindow);
            }
        }

        /// <summary>
        /// Animates the render transform's X from 0 to 10 and back. Each leg takes 50 ms, and
        /// AutoReverse with three repeats gives three back-and-forth cycles in about 300 ms.
        /// </summary>
        private void ShakeWindow(System.Windows.Window win)
        {
            // An existing render transform of another type is replaced by a new
            // TranslateTransform, not combined with it.
            var transform = win.RenderTransform as System.Windows.Media.TranslateTransform;
            if (transform == null)
            {
                transform = new System.Windows.Media.TranslateTransform();
                win.RenderTransform = transform;
            }

            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 10,
                Duration = TimeSpan.FromMilliseconds(50),
                AutoReverse = true,
                RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(3)
            };

            transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
        }

        // --- Timers & Events ---

        private void UiTimer_Tick(object sender, EventArgs e)
        {
            // Each tick reads the target's meter, updates the target level, its scrolling history
            // and both VU channels, then scales the background and feeds the visualizers. Nothing
            // happens until the engine exists.
            if (_engine == null) return;

            float targetPeak = 0f;
            float tL = 0f, tR = 0f;

            var session = _viewModel.SelectedTarget;
            // A target with a session object reads that session's meter. With no selection, or a
            // target without a session, the controller's master peak is used for both channels.
            if (session != null && session.Session != null)
            {
                try 
                { 
                    targetPeak = session.Session.AudioMeterInformation.MasterPeakValue;
                    // Sessions reporting fewer than two channel peaks show the master peak on both
                    // sides; with more than two channels, only the first two are shown.
                    if (session.Session.AudioMeterInformation.PeakValues.Count >= 2)
                    {
                        tL = session.Session.AudioMeterInformation.PeakValues[0];
                        tR = session.Session.AudioMeterInformation.PeakValues[1];
                    }
                    else
                    {
                        tL = tR = targetPeak;
                    }
                } 
                catch { }
            }
            else if (_volumeController != null)
            {
                targetPeak = tL = tR = _volumeController?.GetMasterPeak() ?? 0f;
            }

            _viewModel.TargetLevel = targetPeak;
            if (_viewModel.TargetVisualizerData.Count > 0)
            {
                _viewModel.TargetVisualizerData.RemoveAt(0);
                // Peaks from 0 to 1 become bar heights up to 90, with a floor of 2. A peak of 0.5
                // gives 45, and a peak of 0.01 gives 0.9, which is raised to 2.
                _viewModel.TargetVisualizerData.Add(Math.Max(2.0, targetPeak * 90.0));
            }

            // The number of lit cells is the peak times 20, truncated. A peak of 0.47 gives 9.4,
            // so cells 0–8 are set to 1.0 and the rest stay at 0.15.
            int dotsL = (int)(tL * 20);
            int dotsR = (int)(tR * 20);
            for (int i = 0; i < 20; i++)
            {
                _viewModel.TargetVuDataL[i] = i < dotsL ? 1.0 : 0.15;
                _viewModel.TargetVuDataR[i] = i < dotsR ? 1.0 : 0.15;
            }

            // Every background effect below sits inside this check, so none of them update while
            // the scale element is absent.
            if (BgScale != null)
            {
                // Scale background aurora
                double targetScale = 1.0 + (targetPeak * 0.05); // scale 1.0 to 1.05
                BgScale.ScaleX = targetScale;
                BgScale.ScaleY = targetScale;

                // Propagate audio level to effect overlays
                if (EdgeGlowOverlay != null) EdgeGlowOverlay.AudioLevel = targetPeak;
                if (AuroraOverlay != null) AuroraOverlay.AudioLevel = targetPeak;

                // Push live audio spectrum to BackgroundVisualizerContainer
                if (BackgroundVisualizerContainer != null && BackgroundVisualizerContainer.Visibility == Visibility.Visible)
                {
                    var bgTheme = BackgroundVisualizerContainer.Content as VolumePilot.UI.Controls.IVisualizerTheme;
                    if (bgTheme != null)
                    {
                        // The background visualizer gets its own scaled copy, built under the
                        // source lock so a monitor event cannot overwrite the buffer partway
                        // through the loop.
                        double[] source = VisSourceIndex == 0 ? _inputSpectrum : _outputSpectrum;
                        double[] scaled = new double[64];
                        lock(source)
                        {
                            for (int i = 0; i < 64; i++) scaled[i] = source[i] * VisSensitivity;
                        }
                        bgTheme.UpdateLevels(scaled);
                    }
                }
                
                // Push live audio spectrum to Desktop Wallpaper Window
                if (_desktopWallpaperWindow != null)
                {
                    // Repeats the same copy-and-scale separately, so the wallpaper window and the
                    // background visualizer receive distinct arrays.
                    double[] source = VisSourceIndex == 0 ? _inputSpectrum : _outputSpectrum;
                    double[] scaled = new double[64];
                    lock(source)
                    {
                        for (int i = 0; i < 64; i++) scaled[i] = source[i] * VisSensitivity;
                    }
                    _desktopWallpaperWindow.PushSpectrumData(scaled);
                }
            }
        }

        /// <summary>
        /// Minimizing hides the window completely, leaving only the tray icon; ShowWindow reverses
        /// this.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized) 
            { 
                Hide(); 
                if (!_hasShownTrayHint) 
                { 
                    TrayIcon?.ShowBalloonTip("VolumePilot", "VolumePilot is still running in the tray.", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info); 
                    _hasShownTrayHint = true; 
                } 
            }
        }

        /// <summary>
        /// A user close becomes a minimize, which MainWindow_StateChanged then hides. On a real
        /// close, the timer stops first, RestoreVolumeNow runs before the engine stops, both
        /// monitors are disposed with errors ignored, and the wallpaper window is closed
        /// explicitly.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isActuallyClosing) { e.Cancel = true; WindowState = WindowState.Minimized; return; }

            _uiTimer?.Stop();
            _engine?.RestoreVolumeNow();
            _engine?.Stop();
            try { _loopbackMonitor?.Dispose(); } catch { }
            try { _monitor?.Dispose(); } catch { }
            if (_desktopWallpaperWindow != null)
            {
                _desktopWallpaperWindow.Close();
                _desktopWallpaperWindow = null;
            }
        }

        // --- Button Handlers ---

        private void BtnRefresh_Click()
        {
            try
            {
                // The names are captured before the lists are cleared, so the selections can be
                // restored by name after enumerating again.
                var oldTargetName = _viewModel.SelectedTarget?.Name;
                string oldMicName = _viewModel.SelectedMic?.FriendlyName;

                var mics = _volumeController?.GetCaptureDevices();
                var sessions = _volumeController?.GetActiveSessions();

                _viewModel.AvailableMics.Clear();
                if (mics != null) foreach (var m in mics) _viewModel.AvailableMics.Add(m);
                // If the previous mic is gone, the first device is selected instead. With no
                // previous mic, the first device is chosen only when nothing is selected.
                if (oldMicName != null)
                {
                    var match = _viewModel.AvailableMics.FirstOrDefault(m => m.FriendlyName == oldMicName);
                    if (match != null) _viewModel.SelectedMic = match;
                    else if (_viewModel.AvailableMics.Count > 0) _viewModel.SelectedMic = _viewModel.AvailableMics[0];
                }
                else if(_viewModel.AvailableMics.Count > 0 && _viewModel.SelectedMic == null)
                {
                    _viewModel.SelectedMic = _viewModel.AvailableMics[0];
                }

                PopulateAvailableTargets(sessions);
                // A vanished target falls back to master volume at index 0. With no previous
                // target, SelectedTarget is not assigned here.
                if (oldTargetName != null)
                {
                    var match = _viewModel.AvailableTargets.FirstOrDefault(t => t.Name == oldTargetName);
                    if (match != null) 
                    {
                        _viewModel.SelectedTarget = match;
                    }
                    else 
                    {
                        _viewModel.SelectedTarget = _viewModel.AvailableTargets[0];
                    }
                }
                // Reached only when every step above succeeded; an exception jumps to the catch
                // and leaves the previous status text.
                SetTargetStatus("Refreshed apps list");
            }
            catch { }
        }

        /// <summary>
        /// Gated on FindPlayingApp. It refreshes the lists, then snapshots the targets with ToList,
        /// because DoTargetAutoSelection rebuilds AvailableTargets while it runs and, when the
        /// controller exists, replaces this list with a fresh query.
        /// </summary>
        private async System.Threading.Tasks.Task BtnFindPlayingApp_ClickAsync()
        {
            if (!_viewModel.License.CheckFeature("FindPlayingApp"))
            {
                ShowProFeatureMessage("Find Playing App");
                return;
            }

            // Refresh the list
            BtnRefresh_Click();

            // Run manual detect process
            var activeSessions = _viewModel.AvailableTargets.ToList();
            await DoTargetAutoSelection(activeSessions, true);
        }

        private void BtnRestoreNow_Click(object sender, RoutedEventArgs e) => _engine?.RestoreVolumeNow();

        /// <summary>
        /// Engine state changes are posted to the UI thread before the toggle and status are
        /// updated. Monitoring shows Listening while running, Ready when stopped with a target
        /// selected, and Idle otherwise; Ducking and Holding share one label.
        /// </summary>
        private void Engine_StateChanged(object? sender, DuckingState state)
        {
            Dispatcher.InvokeAsync(() =>
            {
                UpdateStartStopButton();

                switch (state)
                {
                    case DuckingState.Monitoring:
                        if (_engine?.IsRunning ?? false) 
                        { 
                            TxtStatus.Text = "Listening"; 
                            TxtStatus.Foreground = System.Windows.Media.Brushes.DeepSkyBlue; 
                            ShapeStatus.Fill = System.Windows.Media.Brushes.DeepSkyBlue; 
                        }
                        else
                        {
                            // We want the status to say "Ready" if stopped
                            if (_viewModel.SelectedTarget != null) 
                            { 
                                TxtStatus.Text = "Ready"; 
                                TxtStatus.Foreground = System.Windows.Media.Brushes.DeepSkyBlue; 
                                ShapeStatus.Fill = System.Windows.Media.Brushes.DeepSkyBlue; 
                            }
                            else 
                            { 
                                TxtStatus.Text = "Idle"; 
                                TxtStatus.Foreground = System.Windows.Media.Brushes.Gray; 
                                ShapeStatus.Fill = System.Windows.Media.Brushes.Gray; 
                            }
                        }
                        break;
                    case DuckingState.VoiceDetected: TxtStatus.Text = "Voice detected"; TxtStatus.Foreground = System.Windows.Media.Brushes.MediumSeaGreen; ShapeStatus.Fill = System.Windows.Media.Brushes.MediumSeaGreen; break;
                    case DuckingState.Ducking: case DuckingState.Holding: TxtStatus.Text = "Ducking active"; TxtStatus.Foreground = System.Windows.Media.Brushes.MediumSlateBlue; ShapeStatus.Fill = System.Windows.Media.Brushes.MediumSlateBlue; break;
                    case DuckingState.Releasing: TxtStatus.Text = "Restoring"; TxtStatus.Foreground = System.Windows.Media.Brushes.DarkOrange; ShapeStatus.Fill = System.Windows.Media.Brushes.DarkOrange; break;
                    case DuckingState.Error: TxtStatus.Text = "Needs attention"; TxtStatus.Foreground = System.Windows.Media.Brushes.Red; ShapeStatus.Fill = System.Windows.Media.Brushes.Red; break;
                }
            });
        }

        /// <summary>
        /// The mic level drives the same 40-bar history and 20-cell meter arithmetic as the target
        /// in UiTimer_Tick. Both channels get the single level, so left and right always match.
        /// </summary>
        private void Monitor_AudioLevelChanged(object sender, float level)
        {
            Dispatcher.InvokeAsync(() => 
            { 
                if (_viewModel.VisualizerData.Count > 0) 
                { 
                    _viewModel.VisualizerData.RemoveAt(0); 
                    _viewModel.VisualizerData.Add(Math.Max(2.0, level * 90.0)); 
                } 

                int dots = (int)(level * 20); 
                for (int i = 0; i < 20; i++) 
                { 
                    _viewModel.MicVuDataL[i] = i < dots ? 1.0 : 0.15; 
                    _viewModel.MicVuDataR[i] = i < dots ? 1.0 : 0.15; 
                } 
            });
        }

        /// <summary>
        /// Toggles according to the engine's own IsRunning, then refreshes the button;
        /// Engine_StateChanged refreshes it again when the engine reports a new state.
        /// </summary>
        private void BtnToggle_Click()
        {
            if (_engine?.IsRunning ?? false) _engine?.Stop(); else _engine?.Start();
            UpdateStartStopButton();
        }

        // --- Profile Handling ---
        private void LoadProfile(string profileName)
        {
            // Does nothing before settings exist. It takes the first available source in this
            // order: the Custom profile for licensed users, a saved override for the name, the
            // built-in profile, then Streaming. For example, Music with a saved override loads the
            // override when licensed, and the built-in Music when not.
            if (_settings == null) return;

            // Both guards are set before any view-model value is written and cleared in finally,
            // so an exception cannot leave property changes ignored for good.
            _isLoadingProfile = true;
            _viewModel.SuppressProfileModified = true;
            try
            {
                ProfileModel profile;
                var canLoadProfiles = _viewModel.License.CheckFeature("Profiles");
                // Without the Profiles feature, a Custom request skips the first two branches and,
                // since no built-in is named Custom, ends up on Streaming.
                if (profileName == "Custom" && canLoadProfiles) profile = _settings.CustomProfile;
                else if (canLoadProfiles && _settings.ProfileOverrides != null && _settings.ProfileOverrides.ContainsKey(profileName))
                    profile = _settings.ProfileOverrides[profileName];
                else if (_defaultProfiles.ContainsKey(profileName)) profile = _defaultProfiles[profileName];
                else profile = _defaultProfiles["Streaming"];

                _viewModel.Threshold = profile.Sensitivity;
                _viewModel.DuckingAmount = profile.DuckingAmount;
                _viewModel.AttackTime = profile.AttackTime;
                _viewModel.ReleaseTime = profile.ReleaseTime;
                _viewModel.HoldTime = profile.HoldTime;
                _viewModel.Hysteresis = profile.Hysteresis;
                _viewModel.Smoothing = profile.Smoothing;

                // InputBoost goes straight to the monitor's gain; it is not written to the view
                // model here.
                if (_monitor != null) _monitor.GainMultiplier = profile.InputBoost;
                // The guard keeps ViewModel_PropertyChanged from passing these on, so the engine gets
                // them here.
                if (_engine != null)
                {
                    _engine.Threshold = profile.Sensitivity; _engine.DuckingAmount = profile.DuckingAmount;
                    _engine.AttackTimeMs = profile.AttackTime; _engine.ReleaseTimeMs = profile.ReleaseTime; _engine.HoldTimeMs = profile.HoldTime;
                    _engine.HysteresisMultiplier = profile.Hysteresis; _engine.SmoothingFactor = profile.Smoothing;
                }
            }
            finally
            {
                _isLoadingProfile = false;
                _viewModel.SuppressProfileModified = false;
                // Cleared after the guards are lifted, so a freshly loaded profile reads as
                // unmodified.
                _viewModel.IsProfileModified = false;
            }
        }

        /// <summary>
        /// Saves the current values as an override for the selected built-in profile. Custom is
        /// excluded because MarkCustomProfile already saves its edits as they happen. InputBoost
        /// comes from the monitor's current gain, or 1 when there is no monitor.
        /// </summary>
        private void SaveCurrentProfile()
        {
            if (!_viewModel.License.CheckFeature("Profiles")) { ShowProFeatureMessage("Saving profile changes"); return; }
            if (_settings == null || _viewModel.SelectedProfile == "Custom") return;
            var profile = new ProfileModel
            {
                Sensitivity = (float)_viewModel.Threshold,
                DuckingAmount = (float)_viewModel.DuckingAmount,
                AttackTime = _viewModel.AttackTime,
                ReleaseTime = _viewModel.ReleaseTime,
                HoldTime = _viewModel.HoldTime,
                Hysteresis = (float)_viewModel.Hysteresis,
                Smoothing = (float)_viewModel.Smoothing,
                InputBoost = _monitor?.GainMultiplier ?? 1f
            };
            if (_settings.ProfileOverrides == null) _settings.ProfileOverrides = new();
            // Any earlier override with the same name is replaced.
            _settings.ProfileOverrides[_viewModel.SelectedProfile] = profile;
            SaveSettings();
            _viewModel.IsProfileModified = false;
        }

        /// <summary>
        /// Removes the saved override, if there is one, then reloads, which falls through to the
        /// built-in values.
        /// </summary>
        private void ResetCurrentProfile()
        {
            if (!_viewModel.License.CheckFeature("Profiles")) { ShowProFeatureMessage("Resetting saved profile changes"); return; }
            if (_settings == null || _viewModel.SelectedProfile == "Custom") return;
            if (_settings.ProfileOverrides != null && _settings.ProfileOverrides.ContainsKey(_viewModel.SelectedProfile))
            {
                _settings.ProfileOverrides.Remove(_viewModel.SelectedProfile);
                SaveSettings();
            }
            LoadProfile(_viewModel.SelectedProfile);
        }

        /// <summary>
        /// Copies each tuning edit into the Custom profile and saves it, but only while Custom is
        /// the name stored in settings and the feature is licensed. Edits to a built-in profile
        /// stay unsaved until SaveCurrentProfile runs.
        /// </summary>
        private void MarkCustomProfile()
        {
            if (_isLoadingProfile || _settings == null || !_viewModel.License.CheckFeature("Profiles")) return;
            if (_settings.SelectedProfileName == "Custom")
            {
                _settings.CustomProfile.Sensitivity = (float)_viewModel.Threshold;
                _settings.CustomProfile.DuckingAmount = (float)_viewModel.DuckingAmount;
                _settings.CustomProfile.AttackTime = _viewModel.AttackTime;
                _settings.CustomProfile.ReleaseTime = _viewModel.ReleaseTime;
                _settings.CustomProfile.HoldTime = _viewModel.HoldTime;
                _settings.CustomProfile.Hysteresis = (float)_viewModel.Hysteresis;
                _settings.CustomProfile.Smoothing = (float)_viewModel.Smoothing;
                SaveSettings();
            }
        }

        // --- Tray Events ---
        private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e) => ShowWindow();
        private void TrayMenuItem_Open_Click(object sender, RoutedEventArgs e) => ShowWindow();
        private void TrayMenuItem_About_Click(object sender, RoutedEventArgs e) { var w = new AboutWindow { Owner = this }; w.ShowDialog(); }
        private void TrayMenuItem_Toggle_Click(object sender, RoutedEventArgs e) => BtnToggle_Click();
        private void TrayMenuItem_Exit_Click(object sender, RoutedEventArgs e) => ExitApplication();
        /// <summary>
        /// The flag is set before Close so that MainWindow_Closing runs its cleanup instead of
        /// minimizing.
        /// </summary>
        public void ExitApplication()
        {
            _isActuallyClosing = true;
            Close();
        }

        // --- Outside API: Themes ---
        public void SetTheme(string themeName)
        {
            // The theme name is the license key. An unlicensed theme falls back to DefaultDark,
            // and CurrentTheme records the fallback.
            if (!_viewModel.License.CheckFeature(themeName))
            {
                themeName = "DefaultDark";
            }
            CurrentTheme = themeName;
            VolumePilot.UI.Themes.ThemeManager.ApplyTheme(themeName);
        }

        public void SetCustomThemeColor()
        {
            if (!_viewModel.License.CheckFeature("Custom"))
            {
                ShowProFeatureMessage("Custom accent colors");
                return;
            }

            // The chosen colour is copied channel by channel, alpha included, into a WPF colour
            // and replaces the shared accent brush resource. Cancelling the dialog changes
            // nothing.
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                dialog.FullOpen = true;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = dialog.Color;
                    var wpfColor = System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
                    System.Windows.Application.Current.Resources["AccentCyan"] = new System.Windows.Media.SolidColorBrush(wpfColor);
                }
            }
        }
        
        /// <summary>
        /// Unlicensed layouts become Default. Each known layout sets fixed size limits and creates
        /// a new layout instance, which is placed into LayoutHost. A licensed name outside the four
        /// cases updates CurrentLayoutName but keeps the previous layout object.
        /// </summary>
        public void SetLayout(string layout) 
        { 
            if (!_viewModel.License.CheckFeature(layout))
            {
                layout = "Default";
            }

            CurrentLayoutName = layout;
            // Default clears the minimum width that another layout may have set.
            if (layout == "Default") { MinWidth = 0; Width = 1150; MinHeight = 450; Height = 750; _viewModel.CurrentLayout = new VolumePilot.UI.Controls.Layouts.DefaultLayout(); }
            else if (layout == "Compact") { MinWidth = 280; Width = 320; MinHeight = 400; Height = 505; _viewModel.CurrentLayout = new VolumePilot.UI.Controls.Layouts.CompactLayout(); }
            else if (layout == "Studio") { MinWidth = 1200; Width = 1200; MinHeight = 850; Height = 850; _viewModel.CurrentLayout = new VolumePilot.UI.Controls.Layouts.StudioLayout(); } 
            else if (layout == "Modern") { MinWidth = 1100; Width = 1150; MinHeight = 768; Height = 792; _viewModel.CurrentLayout = new VolumePilot.UI.Controls.Layouts.ModernLayout(); } 
            LayoutHost.Content = _viewModel.CurrentLayout;
        }

        /// <summary>
        /// Stored as an application-wide resource, so elements that reference it dynamically pick
        /// up the new radius.
        /// </summary>
        public void SetCornerRadius(double radius) {
            CurrentCornerRadius = radius;
            System.Windows.Application.Current.Resources["GlobalCornerRadius"] = new CornerRadius(radius);
        }

        /// <summary>
        /// A knob style is expressed as three shared numeric resources. An unlicensed style becomes
        /// Minimal, and a licensed name other than Cyber or Minimal changes only CurrentKnobStyle.
        /// </summary>
        public void SetKnobStyle(string style) {
            if (!_viewModel.License.CheckFeature(style))
            {
                style = "Minimal";
            }

            CurrentKnobStyle = style;
            if (style == "Cyber") {
                System.Windows.Application.Current.Resources["KnobGlowRadius"] = 5.0;
                System.Windows.Application.Current.Resources["KnobArcOpacity"] = 0.8;
                System.Windows.Application.Current.Resources["KnobRingOpacity"] = 1.0;
            }
            else if (style == "Minimal") {
                System.Windows.Application.Current.Resources["KnobGlowRadius"] = 0.0;
                System.Windows.Application.Current.Resources["KnobArcOpacity"] = 1.0;
                System.Windows.Application.Current.Resources["KnobRingOpacity"] = 0.0;
            }
        }

        // --- Outside API: Background ---
        public void SetBackground(string bg)
        {
            // CurrentBackground is recorded before the branch runs, so it becomes Custom even when
            // the file dialog is cancelled. The Tron and Custom modes share one image element.
            CurrentBackground = bg;
            
            if (bg == "Aurora")
            {
                if (TronBgImage != null) TronBgImage.Visibility = Visibility.Collapsed;
                if (AnimatedAuroraBg != null) AnimatedAuroraBg.Visibility = Visibility.Visible;
            }
            else if (bg == "Tron")
            {
                try { TronBgImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/tron_bg.jpg")); } catch { }
                TronBgImage.Visibility = Visibility.Visible;
                if (AnimatedAuroraBg != null) AnimatedAuroraBg.Visibility = Visibility.Collapsed;
            }
            else if (bg == "Custom")
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Select Custom Background", Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All Files|*.*" };
                if (dlg.ShowDialog() == true)
                {
                    // A failed image load shows a message and leaves the previous background
                    // visible.
                    try 
                    { 
                        TronBgImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(dlg.FileName));
                        TronBgImage.Visibility = Visibility.Visible;
                        if (AnimatedAuroraBg != null) AnimatedAuroraBg.Visibility = Visibility.Collapsed;
                    } 
                    catch { System.Windows.MessageBox.Show("Could not load the image."); }
                }
            }
            else if (bg == "None")
            {
                TronBgImage.Visibility = Visibility.Collapsed;
                if (AnimatedAuroraBg != null) AnimatedAuroraBg.Visibility = Visibility.Collapsed;
            }
        }

        public void SetEffect(string effect)
        {
            // At most one overlay is visible at a time; any other effect name hides both.
            CurrentEffect = effect;
            if (EdgeGlowOverlay != null) EdgeGlowOverlay.Visibility = effect == "EdgeGlow" ? Visibility.Visible : Visibility.Collapsed;
            if (AuroraOverlay != null) AuroraOverlay.Visibility = effect == "Aurora" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Creates a new visualizer control on each call and discards the previous one. Unlicensed
        /// names become None, and a licensed name without a case hides the container just as None
        /// does.
        /// </summary>
        public void SetBackgroundVisualizer(string themeName)
        {
            if (!_viewModel.License.CheckFeature(themeName))
            {
                themeName = "None";
            }

            CurrentBackgroundVisualizer = themeName;
            if (themeName == "None")
            {
                BackgroundVisualizerContainer.Visibility = Visibility.Collapsed;
                BackgroundVisualizerContainer.Content = null;
            }
            else
            {
                BackgroundVisualizerContainer.Visibility = Visibility.Visible;
                switch(themeName)
                {
                    case "Wave": BackgroundVisualizerContainer.Content = new VolumePilot.UI.Controls.WaveVisualizer(); break;
                    case "Bars": BackgroundVisualizerContainer.Content = new VolumePilot.UI.Controls.BarsVisualizer(); break;
                    case "Hex": BackgroundVisualizerContainer.Content = new VolumePilot.UI.Controls.HexVisualizer(); break;
                    case "Pulse": BackgroundVisualizerContainer.Content = new VolumePilot.UI.Controls.PulseVisualizer(); break;
                    case "Dots": BackgroundVisualizerContainer.Content = new VolumePilot.UI.Controls.DotsVisualizer(); break;
                    case "Circular": BackgroundVisualizerContainer.Content = new VolumePilot.UI.Controls.CircularSpectrumVisualizer(); break;
                    case "Particles": BackgroundVisualizerContainer.Content = new VolumePilot.UI.Controls.ParticleVisualizer(); break;
                    default: BackgroundVisualizerContainer.Content = null; BackgroundVisualizerContainer.Visibility = Visibility.Collapsed; break;
                }
            }
        }
        
        // --- Outside API: Appearance ---
        public void SetIndicator(string style) 
        {
            if (!_viewModel.License.CheckFeature(style))
            {
                style = "Blocks";
            }

            // Switches the meter template by pointing one shared resource key at a named template.
            // A licensed style with no match keeps the previous template.
            CurrentIndicator = style;
            if (style == "Blocks") System.Windows.Application.Current.Resources["VuMeterTemplate"] = System.Windows.Application.Current.Resources["VuMeterBlockTemplate"];
            else if (style == "Dots") System.Windows.Application.Current.Resources["VuMeterTemplate"] = System.Windows.Application.Current.Resources["VuMeterDotTemplate"];
            else if (style == "Lines") System.Windows.Application.Current.Resources["VuMeterTemplate"] = System.Windows.Application.Current.Resources["VuMeterLineTemplate"];
        }
        
        public void SetSlider(string style) 
        { 
            if (!_viewModel.License.CheckFeature(style))
            {
                style = "Minimal";
            }

            CurrentSlider = style;
            // Replaces the implicit Slider style keyed by type, so sliders that use the default
            // style switch to the chosen one.
            if (style == "Cyber") System.Windows.Application.Current.Resources[typeof(System.Windows.Controls.Slider)] = System.Windows.Application.Current.Resources["CyberSliderStyle"];
            else if (style == "Minimal") System.Windows.Application.Current.Resources[typeof(System.Windows.Controls.Slider)] = System.Windows.Application.Current.Resources["MinimalSliderStyle"];
            else if (style == "Studio") System.Windows.Application.Current.Resources[typeof(System.Windows.Controls.Slider)] = System.Windows.Application.Current.Resources["StudioFaderStyle"];
        }

        // --- Outside API: System Settings ---
        public void SetAutoStart(bool enable)
        {
            // Adds or removes a quoted executable path under the current user's Run key. Removal
            // does not throw when the value is missing, and other failures are shown to the user.
            if (TrayAutoStartItem != null) TrayAutoStartItem.IsChecked = enable;
            try {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)) {
                    if (key != null) {
                        // ProcessPath can be null, in which case the path is built from the
                        // application base directory.
                        string exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "VolumePilot.exe");
                        if (enable) key.SetValue("VolumePilot", $"\"{exePath}\"");
                        else key.DeleteValue("VolumePilot", false);
                    }
                }
            } catch (Exception ex) { System.Windows.MessageBox.Show("Failed to change auto-start: " + ex.Message); }
        }

        private void InitializeAutoStart()
        {
            try {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false)) {
                    // Only the presence of the value matters; its path is not compared with the
                    // running executable.
                    bool isEnabled = key?.GetValue("VolumePilot") != null;
                    if (TrayAutoStartItem != null) TrayAutoStartItem.IsChecked = isEnabled;
                }
            } catch { }
        }

        private void System_AutoStart_Click(object sender, RoutedEventArgs e)
        {
            // Passes the menu item's current IsChecked as the desired auto-start state.
            if (sender is System.Windows.Controls.MenuItem item) SetAutoStart(item.IsChecked);
        }

        // --- Desktop Wallpaper Mode ---
        public void SetDesktopWallpaperMode(string mode)
        {
            // The mode name is the license key. Unlicensed modes become Disabled, and the choice
            // is saved before the window state is applied.
            if (!_viewModel.License.CheckFeature(mode))
            {
                mode = "Disabled";
            }

            CurrentDesktopWallpaperMode = mode;
            if (_settings != null) { _settings.DesktopWallpaperMode = mode; SaveSettings(); }
            ApplyDesktopWallpaperState();
        }

        public void SetDesktopWallpaperImage()
        {
            // Gated on the Image feature. The chosen path is saved and applied, but it affects the
            // wallpaper window only while the mode is Image.
            if (!_viewModel.License.CheckFeature("Image"))
            {
                ShowProFeatureMessage("Desktop Wallpaper Mode");
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Select Background Image", Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All Files|*.*" };
            if (dlg.ShowDialog() == true)
            {
                CurrentDesktopWallpaperImage = dlg.FileName;
                if (_settings != null) { _settings.DesktopWallpaperImage = dlg.FileName; SaveSettings(); }
                ApplyDesktopWallpaperState();
            }
        }

        /// <summary>
        /// Closes the wallpaper window for Disabled. Otherwise it creates the window when first
        /// needed, with the current background visualizer (Wave when that is None), then sets the
        /// background: the stored image path for Image, or an empty path for Black. Later
        /// background-visualizer changes do not reach a wallpaper window that is already open.
        /// </summary>
        private void ApplyDesktopWallpaperState()
        {
            if (CurrentDesktopWallpaperMode == "Disabled")
            {
                if (_desktopWallpaperWindow != null) { _desktopWallpaperWindow.Close(); _desktopWallpaperWindow = null; }
                return;
            }

            if (_desktopWallpaperWindow == null)
            {
                _desktopWallpaperWindow = new DesktopWallpaperWindow();
                _desktopWallpaperWindow.SetVisualizerTheme(CurrentBackgroundVisualizer == "None" ? "Wave" : CurrentBackgroundVisualizer);
                _desktopWallpaperWindow.Show();
            }

            if (CurrentDesktopWallpaperMode == "Image") _desktopWallpaperWindow.SetBackgroundImage(CurrentDesktopWallpaperImage);
            else if (CurrentDesktopWallpaperMode == "Black") _desktopWallpaperWindow.SetBackgroundImage(""); 
        }
    }
}
