namespace Ixviro.Desktop.Models.HashiBus;

/// <summary>
/// The daemon's backend states, as its backend_state field names them.
/// </summary>
public enum HashiBusState
{
    NoState,
    NeedsLogin,
    Stopped,
    Starting,
    Running,
}
