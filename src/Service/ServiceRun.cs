namespace Ixrivex.AuthProxy.Service;

/// <summary>One run of the proxy under the Windows service control manager.</summary>
/// <param name="stop">Cancelled when the manager tells the service to stop, or the system shuts down.</param>
/// <param name="started">Reports the service running.</param>
internal sealed class ServiceRun(CancellationToken stop, Action started)
{
    public CancellationToken Stop { get; } = stop;

    /// <summary>Tells the manager that the service runs.</summary>
    public void Started() => started();
}
