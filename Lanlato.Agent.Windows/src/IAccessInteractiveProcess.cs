namespace Lanlato.Agent.Windows;

/// <summary>
/// WaitForExitAsync returns the client's exit code. TerminateAsync ends the client; disposing
/// releases its handles.
/// </summary>
public interface IAccessInteractiveProcess : IAsyncDisposable
{
    AccessInteractiveProcessReceipt Receipt { get; }
    Task<uint> WaitForExitAsync(CancellationToken cancellationToken);
    Task TerminateAsync(CancellationToken cancellationToken);
}
