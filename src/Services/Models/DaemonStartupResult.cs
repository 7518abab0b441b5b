namespace Ixviro.Desktop.Services.Models;

/// <summary>
/// Outcome of starting the background service: success, or failure with a message.
/// </summary>
public sealed class DaemonStartupResult
{
    private DaemonStartupResult(bool isSuccess, string? errorMessage)
    {
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess { get; }
    public string? ErrorMessage { get; }

    public static DaemonStartupResult Success() => new(true, null);

    public static DaemonStartupResult Failure(string message) => new(false, message);
}
