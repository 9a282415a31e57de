/*
 * Drives DuckingEngine through AudioMonitor levels and checks the volumes written to a recording
 * controller and the states raised. The constructor zeroes every time and the smoothing, so one
 * Speak call completes any attack, hold and release; with DuckingAmount 0.25 a master volume of
 * 0.8 ducks to 0.2.
 */
namespace VolumePilot.Core.Tests;

public class DuckingEngineTests
{
    /// <summary>
    /// Stands in for the Windows audio system where the engine reads and sets volumes, and
    /// records what it was given.
    /// </summary>
    private class RecordingVolumeController : VolumeController
    {
        /// <summary>
        /// FailWrites makes SetMasterVolume throw, while GetMasterVolume still reads.
        /// </summary>
        public float Master = 0.8f;
        public Dictionary<string, float> Volumes = new();
        public List<AudioSessionModel> Sessions = new();
        public bool FailWrites;

        /// <summary>
        /// None of these overrides touches the enumerator, so no audio device is needed.
        /// </summary>
        public override List<AudioSessionModel> GetActiveSessions() => Sessions;
        public override float GetMasterVolume() => Master;
        public override void SetMasterVolume(float volume) => Master = FailWrites ? throw new InvalidOperationException("device gone") : volume;
        public override float GetSessionVolume(AudioSessionModel session) => Volumes[session.SessionIdentifier];
        public override void SetSessionVolume(AudioSessionModel session, float volume) => Volumes[session.SessionIdentifier] = volume;
    }

    private readonly AudioMonitor _monitor = new();
    private readonly RecordingVolumeController _volumes = new();
    private readonly DuckingEngine _engine;
    private readonly List<DuckingState> _states = new();

    public DuckingEngineTests()
    {
        // Threshold 0.1 and hysteresis 0.5 end the voice below 0.05.
        _engine = new DuckingEngine(_monitor, _volumes)
        {
            Threshold = 0.1f, DuckingAmount = 0.25f, HysteresisMultiplier = 0.5f, SmoothingFactor = 0f,
            AttackTimeMs = 0, ReleaseTimeMs = 0, HoldTimeMs = 0
        };
        _engine.StateChanged += (s, state) => _states.Add(state);
        _engine.Start();
    }

    private void Speak(double level) => _monitor.Feed(Signals.FloatSine(level));

    [Fact]
    public void VoiceLowersTheMasterVolumeAndSilenceBringsItBack()
    {
        Speak(0.5);
        Assert.Equal(0.2f, _volumes.Master, 4);

        Speak(0);
        Assert.Equal(0.8f, _volumes.Master, 4);
        // The first Monitoring comes from Start; one silent call passes Holding and Releasing.
        Assert.Equal(new[] { DuckingState.Monitoring, DuckingState.VoiceDetected, DuckingState.Ducking, DuckingState.Holding, DuckingState.Releasing, DuckingState.Monitoring }, _states);
    }

    [Fact]
    public void LevelInsideTheHysteresisBandKeepsTheVolumeLowered()
    {
        Speak(0.5);
        // 0.07 lies between the release level 0.05 and the threshold 0.1, so the voice continues.
        Speak(0.07);
        Assert.Equal(0.2f, _volumes.Master, 4);

        Speak(0.04);
        Assert.Equal(0.8f, _volumes.Master, 4);
    }

    [Fact]
    public void SmoothingDelaysTheVoice()
    {
        _engine.SmoothingFactor = 0.9f;

        // The first 0.8 smooths to 0.08, under 0.1; the second gives 0.072 + 0.08 = 0.152 and
        // ducks.
        Speak(0.8);
        Assert.Equal(0.8f, _volumes.Master, 4);
        Speak(0.8);
        Assert.Equal(0.2f, _volumes.Master, 4);
    }

    [Fact]
    public void VoiceDuringHoldDucksAgainFromTheRememberedVolume()
    {
        _engine.HoldTimeMs = 600_000;
        Speak(0.5);
        Speak(0);
        Assert.Equal(DuckingState.Holding, _states[^1]);
        Assert.Equal(0.2f, _volumes.Master, 4);

        // Ducks from the remembered 0.8 again, giving 0.2, not 0.2 × 0.25.
        Speak(0.5);
        Assert.Equal(0.2f, _volumes.Master, 4);
        _engine.RestoreVolumeNow();
        Assert.Equal(0.8f, _volumes.Master, 4);
    }

    [Fact]
    public void RestoreVolumeNowAndStopPutTheVolumeBack()
    {
        // Nothing is lowered yet, so nothing is written and the master stays exactly 0.8.
        _engine.RestoreVolumeNow();
        Assert.Equal(0.8f, _volumes.Master);

        Speak(0.5);
        _engine.RestoreVolumeNow();
        Assert.Equal(0.8f, _volumes.Master, 4);
        Assert.Equal(DuckingState.Monitoring, _states[^1]);

        Speak(0.5);
        _engine.Stop();
        Assert.Equal(0.8f, _volumes.Master, 4);
        Assert.False(_engine.IsRunning);

        Speak(0.5);
        Assert.Equal(0.8f, _volumes.Master, 4);
    }

    [Fact]
    public void TargetIsTheSessionWithTheIdentifierElseEverySessionWithTheName()
    {
        _volumes.Sessions.AddRange(new[]
        {
            new AudioSessionModel { Name = "player", SessionIdentifier = "a" },
            new AudioSessionModel { Name = "player", SessionIdentifier = "b" },
            new AudioSessionModel { Name = "chat", SessionIdentifier = "c" }
        });
        _volumes.Volumes = new() { ["a"] = 1f, ["b"] = 0.4f, ["c"] = 1f };

        _engine.TargetSessionName = "player";
        // Only "b" matches: 0.4 × 0.25 = 0.1, master untouched.
        _engine.TargetSessionId = "b";
        Speak(0.5);
        Assert.Equal(new Dictionary<string, float> { ["a"] = 1f, ["b"] = 0.1f, ["c"] = 1f }, _volumes.Volumes);
        Assert.Equal(0.8f, _volumes.Master);
        Speak(0);

        // An unknown identifier falls back to the name, lowering both player sessions; b was
        // restored to 0.4 and drops to 0.1 again.
        _engine.TargetSessionId = "gone";
        Speak(0.5);
        Assert.Equal(new Dictionary<string, float> { ["a"] = 0.25f, ["b"] = 0.1f, ["c"] = 1f }, _volumes.Volumes);
        Speak(0);
        Assert.Equal(new Dictionary<string, float> { ["a"] = 1f, ["b"] = 0.4f, ["c"] = 1f }, _volumes.Volumes);
    }

    [Fact]
    public void FailingVolumeWriteReportsError()
    {
        // The exception is caught inside the engine and reported as Error.
        _volumes.FailWrites = true;

        Speak(0.5);

        Assert.Equal(DuckingState.Error, _states[^1]);
        Assert.True(_engine.IsRunning);
    }
}
