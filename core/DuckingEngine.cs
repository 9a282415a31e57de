/*
 * Turns each microphone level from AudioMonitor into a volume factor and writes it through
 * VolumeController. Levels come from the capture's DataAvailable handler and pass through
 * smoothing, a threshold with hysteresis, a hold timer and linear ramps, all under one lock shared
 * with Start, Stop and RestoreVolumeNow. Each volume is remembered on its first write, so every
 * factor scales the original volume instead of compounding.
 */
namespace VolumePilot.Core;

/// <summary>
/// Follows the microphone level and lowers the target's volume while the user speaks: down over
/// the attack time, held after the voice ends, then back over the release time.
/// </summary>
public class DuckingEngine
{
    private readonly VolumeController _controller;
    /// <summary>
    /// The lock is re-entrant, so Stop can call RestoreVolumeNow while holding it.
    /// </summary>
    private readonly object _lock = new();

    // Volumes as they were before ducking, by session identifier ("" for the master volume); a
    // target is remembered the first time it is lowered and forgotten once it is back.
    private readonly Dictionary<string, float> _remembered = new();
    private DuckingState _state = DuckingState.Monitoring;
    /// <summary>
    /// Kept apart from _state so that Error can be raised without changing the state machine, and
    /// so that repeated states are not raised twice.
    /// </summary>
    private DuckingState _reported = DuckingState.Monitoring;
    private float _smoothed;
    private bool _voice;
    private long _holdStart;
    private float _factor = 1f, _rampFrom = 1f, _rampTo = 1f;
    private long _rampStart;
    private int _rampMs;

    public float Threshold { get; set; } = 0.1f;
    public float DuckingAmount { get; set; } = 0.2f;
    public float HysteresisMultiplier { get; set; } = 0.8f;
    public float SmoothingFactor { get; set; } = 0.2f;
    public int AttackTimeMs { get; set; } = 100;
    public int ReleaseTimeMs { get; set; } = 500;
    public int HoldTimeMs { get; set; } = 1000;
    /// <summary>
    /// Null targets the device's master volume.
    /// </summary>
    public string? TargetSessionName { get; set; }
    public string? TargetSessionId { get; set; }

    public bool IsRunning { get; private set; }

    public event EventHandler<DuckingState>? StateChanged;

    public DuckingEngine(AudioMonitor monitor, VolumeController controller)
    {
        _controller = controller;
        monitor.AudioLevelChanged += (s, level) => OnLevel(level);
    }

    public void Start()
    {
        lock (_lock)
        {
            IsRunning = true;
            Reset();
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            RestoreVolumeNow();
            IsRunning = false;
            Reset();
        }
    }

    /// <summary>
    /// Puts every remembered volume back at once; nothing happens when nothing is lowered.
    /// </summary>
    public void RestoreVolumeNow()
    {
        lock (_lock)
        {
            if (_remembered.Count == 0) return;
            try
            {
                Apply(1f);
                // Cleared only after every write succeeds; a failed write reports Error and keeps
                // the volumes for a later try.
                _remembered.Clear();
                Reset();
            }
            catch { Report(DuckingState.Error); }
        }
    }

    /// <summary>
    /// Keeps the remembered volumes, and always raises Monitoring, even when Report would skip it
    /// as a repeat.
    /// </summary>
    private void Reset()
    {
        _voice = false;
        _smoothed = 0f;
        _factor = 1f;
        _state = DuckingState.Monitoring;
        _reported = DuckingState.Monitoring;
        StateChanged?.Invoke(this, DuckingState.Monitoring);
    }

    private void OnLevel(float level)
    {
        lock (_lock)
        {
            if (!IsRunning) return;
            try
            {
                long now = Environment.TickCount64;
                // With SmoothingFactor 0.2, a previous 0 and a level of 0.5 this gives 0.4; a
                // factor of 0 follows the level exactly.
                _smoothed = _smoothed * SmoothingFactor + level * (1 - SmoothingFactor);

                // Voice starts at Threshold but ends only below Threshold × HysteresisMultiplier
                // (0.08 with the defaults). A new voice ramps from the current factor, so speech
                // during Holding or Releasing ducks again without a jump.
                if (!_voice && _smoothed >= Threshold)
                {
                    _voice = true;
                    StartRamp(DuckingAmount, AttackTimeMs, now);
                    SetState(DuckingState.VoiceDetected);
                }
                else if (_voice && _smoothed < Threshold * HysteresisMultiplier)
                {
                    _voice = false;
                    _holdStart = now;
                    SetState(DuckingState.Holding);
                }

                // Checked in the same call that entered Holding, so a HoldTimeMs of 0 releases at
                // once.
                if (_state == DuckingState.Holding && now - _holdStart >= HoldTimeMs)
                {
                    StartRamp(1f, ReleaseTimeMs, now);
                    SetState(DuckingState.Releasing);
                }

                if (_state is DuckingState.VoiceDetected or DuckingState.Releasing)
                {
                    // Ramps advance only when a level arrives: 50 ms into a 100 ms attack from 1
                    // to 0.2 gives t 0.5 and factor 0.6.
                    float t = _rampMs <= 0 ? 1f : Math.Min(1f, (now - _rampStart) / (float)_rampMs);
                    Apply(_rampFrom + (_rampTo - _rampFrom) * t);
                    if (t < 1f) return;
                    // A finished release forgets the volumes, so the next duck reads them afresh.
                    if (_state == DuckingState.VoiceDetected) SetState(DuckingState.Ducking);
                    else { _remembered.Clear(); SetState(DuckingState.Monitoring); }
                }
            }
            catch { Report(DuckingState.Error); }
        }
    }

    private void StartRamp(float to, int ms, long now)
    {
        _rampFrom = _factor;
        _rampTo = to;
        _rampStart = now;
        _rampMs = ms;
    }

    /// <summary>
    /// Sets every target to its remembered volume times the factor, remembering the ones not seen
    /// before.
    /// </summary>
    private void Apply(float factor)
    {
        // Set before any write, so a ramp after a failed write starts from this value.
        _factor = factor;
        if (TargetSessionName == null)
        {
            if (!_remembered.TryGetValue("", out float volume)) _remembered[""] = volume = _controller.GetMasterVolume();
            _controller.SetMasterVolume(volume * factor);
            return;
        }
        var sessions = _controller.GetActiveSessions();
        // An identifier match wins; without one, every session with the name is a target.
        var targets = sessions.Where(s => TargetSessionId != null && s.SessionIdentifier == TargetSessionId).ToList();
        if (targets.Count == 0) targets = sessions.Where(s => s.Name == TargetSessionName).ToList();
        foreach (var session in targets)
        {
            if (!_remembered.TryGetValue(session.SessionIdentifier, out float volume)) _remembered[session.SessionIdentifier] = volume = _controller.GetSessionVolume(session);
            _controller.SetSessionVolume(session, volume * factor);
        }
    }

    private void SetState(DuckingState state)
    {
        _state = state;
        Report(state);
    }

    private void Report(DuckingState state)
    {
        if (state == _reported) return;
        _reported = state;
        StateChanged?.Invoke(this, state);
    }
}
