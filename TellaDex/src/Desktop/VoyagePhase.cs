namespace TellaDex.Desktop;

/// <summary>
/// The boat's place on the voyage, as VoyageMotion reports it.
/// </summary>
internal enum VoyagePhase
{
    MooredIdle,
    WinchingDelay,
    Departing,
    Returning,
    ArrivedHome
}
