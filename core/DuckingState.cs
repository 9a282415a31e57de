/*
 * The stages DuckingEngine raises through StateChanged.
 */
namespace VolumePilot.Core;

public enum DuckingState
{
    Monitoring,
    VoiceDetected,
    Ducking,
    Holding,
    Releasing,
    Error
}
