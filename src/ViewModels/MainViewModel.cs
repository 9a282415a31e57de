/*
 * Holds the main window's bindable state: running status, ducking parameters, device and target
 * choices, visualizer series, profiles and commands. Parameter setters store values through
 * ViewModelBase.SetProperty and mark the current profile modified when a value changes. Advanced
 * parameters first need the "AdvancedTuning" feature, and choosing a non-master target needs
 * "PerAppDucking". When a check fails, the setter raises PropertyChanged without storing anything,
 * so bound controls snap back to the old value. The commands start as null and must be assigned
 * before binding uses them.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.CoreAudioApi;
using VolumePilot.Core;
using VolumePilot.Core.Services;

namespace VolumePilot.UI.ViewModels;

public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// These are computed on each read, and nothing here raises change notification for them.
    /// </summary>
    public bool IsPro => License.IsPro;
    public bool IsFreeVersion => !License.IsPro;

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            SetProperty(ref _isRunning, value);
            // IsNotRunning is derived, so it is announced on every set, even when the value is
            // unchanged.
            OnPropertyChanged(nameof(IsNotRunning));
        }
    }

    public bool IsNotRunning => !IsRunning;

    private bool _isProfileModified;
    public bool IsProfileModified { get => _isProfileModified; set => SetProperty(ref _isProfileModified, value); }
    /// <summary>
    /// While true, parameter changes neither mark the profile nor go through the AdvancedTuning
    /// check.
    /// </summary>
    public bool SuppressProfileModified { get; set; } = false;

    private void MarkProfileModified()
    {
        // Only license holders with "Profiles" get the flag, and the "Custom" profile is never
        // marked modified.
        if (!SuppressProfileModified && License.CheckFeature("Profiles") && SelectedProfile != "Custom")
        {
            IsProfileModified = true;
        }
    }

    /// <summary>
    /// When it refuses, the re-raised notification makes bindings re-read the unchanged field; for
    /// example, a slider dragged without the license jumps back.
    /// </summary>
    private bool CanChangeAdvancedTuning(string propertyName)
    {
        if (SuppressProfileModified || License.CheckFeature("AdvancedTuning")) return true;
        OnPropertyChanged(propertyName);
        return false;
    }

    private string _targetStatusText = "No target selected";
    public string TargetStatusText { get => _targetStatusText; set => SetProperty(ref _targetStatusText, value); }

    private string _toggleStateText = "STANDBY";
    public string ToggleStateText { get => _toggleStateText; set => SetProperty(ref _toggleStateText, value); }

    private Brush _toggleStateForeground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 148, 158));
    public Brush ToggleStateForeground { get => _toggleStateForeground; set => SetProperty(ref _toggleStateForeground, value); }

    private double _threshold = 0.35;
    /// <summary>
    /// The profile is marked only when SetProperty reports a real change, so assigning the same
    /// value again does not flag it.
    /// </summary>
    public double Threshold { get => _threshold; set { if (SetProperty(ref _threshold, value)) MarkProfileModified(); } }
    private double _duckingAmount = 0.20;
    public double DuckingAmount { get => _duckingAmount; set { if (SetProperty(ref _duckingAmount, value)) MarkProfileModified(); } }
    private double _hysteresis = 0.8;
    /// <summary>
    /// The license check runs first, so a rejected value never reaches the field.
    /// </summary>
    public double Hysteresis { get => _hysteresis; set { if (!CanChangeAdvancedTuning(nameof(Hysteresis))) return; if (SetProperty(ref _hysteresis, value)) MarkProfileModified(); } }
    private double _smoothing = 0.2;
    public double Smoothing { get => _smoothing; set { if (!CanChangeAdvancedTuning(nameof(Smoothing))) return; if (SetProperty(ref _smoothing, value)) MarkProfileModified(); } }

    private int _attackTime = 100;
    public int AttackTime { get => _attackTime; set { if (!CanChangeAdvancedTuning(nameof(AttackTime))) return; if (SetProperty(ref _attackTime, value)) MarkProfileModified(); } }
    private int _releaseTime = 500;
    public int ReleaseTime { get => _releaseTime; set { if (!CanChangeAdvancedTuning(nameof(ReleaseTime))) return; if (SetProperty(ref _releaseTime, value)) MarkProfileModified(); } }
    private int _holdTime = 1000;
    public int HoldTime { get => _holdTime; set { if (!CanChangeAdvancedTuning(nameof(HoldTime))) return; if (SetProperty(ref _holdTime, value)) MarkProfileModified(); } }

    private MMDevice? _selectedMic;
    public MMDevice? SelectedMic 
    { 
        get => _selectedMic; 
        // Raising RequerySuggested makes every RelayCommand re-evaluate CanExecute, for example so
        // a command that needs a microphone can enable.
        set { SetProperty(ref _selectedMic, value); CommandManager.InvalidateRequerySuggested(); }
    }

    private AudioSessionModel? _selectedTarget;
    public AudioSessionModel? SelectedTarget 
    {
        get => _selectedTarget;
        set 
        {
            // Clearing to null and picking the system master volume are always allowed; other
            // sessions need the feature.
            if (value != null && !value.IsSystemMasterVolume && !License.CheckFeature("PerAppDucking"))
            {
                OnPropertyChanged(nameof(SelectedTarget));
                return;
            }
            SetProperty(ref _selectedTarget, value);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ObservableCollection<MMDevice> AvailableMics { get; } = new();
    public ObservableCollection<AudioSessionModel> AvailableTargets { get; } = new();
    /// <summary>
    /// These collections are get-only, so bindings keep the same instances and only their contents
    /// change.
    /// </summary>
    public ObservableCollection<double> VisualizerData { get; } = new();
    public ObservableCollection<double> TargetVisualizerData { get; } = new();
    public ObservableCollection<double> MicVuDataL { get; } = new();
    public ObservableCollection<double> MicVuDataR { get; } = new();
    public ObservableCollection<double> TargetVuDataL { get; } = new();
    public ObservableCollection<double> TargetVuDataR { get; } = new();
    public ObservableCollection<string> Profiles { get; } = new();

    private string _selectedProfile = "Streaming";
    public string SelectedProfile 
    { 
        get => _selectedProfile; 
        // Changing the profile does not clear IsProfileModified.
        set => SetProperty(ref _selectedProfile, value); 
    }
    private double _targetLevel = 0;
    public double TargetLevel { get => _targetLevel; set => SetProperty(ref _targetLevel, value); }

    /// <summary>
    /// A license service instance is created with each view model.
    /// </summary>
    public ILicenseService License { get; } = new LicenseService();

    public ICommand ToggleCommand { get; set; } = null!;
    public ICommand RefreshCommand { get; set; } = null!;
    public ICommand FindPlayingAppCommand { get; set; } = null!;
    public ICommand ShowAboutCommand { get; set; } = null!;
    public ICommand UpgradeCommand { get; set; } = null!;
    public ICommand SaveProfileCommand { get; set; } = null!;
    public ICommand ResetProfileCommand { get; set; } = null!;
    public ICommand DuplicateProfileCommand { get; set; } = null!;
    public ICommand DeleteProfileCommand { get; set; } = null!;

    private object? _currentLayout;
    public object? CurrentLayout
    {
        get => _currentLayout;
        set => SetProperty(ref _currentLayout, value);
    }
}
