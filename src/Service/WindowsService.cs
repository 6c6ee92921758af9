/*
 * Runs the proxy as a Windows service of its own process. Run gives the thread to the manager's
 * dispatcher, which calls ServiceMain on a thread of its own. ServiceMain registers a control
 * handler, reports start pending, runs the given function with a ServiceRun and reports stopped
 * with its exit code. A stop or shutdown control cancels the ServiceRun's token.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Ixrivex.AuthProxy.Service;

/// <summary>
/// The proxy as a Windows service of its own process, through the Win32 calls of the service
/// control manager. Called only on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsService
{
    private const uint ServiceWin32OwnProcess = 0x10;
    private const uint ControlStop = 1;
    private const uint ControlInterrogate = 4;
    private const uint ControlShutdown = 5;
    private const uint AcceptStop = 1;
    private const uint AcceptShutdown = 4;
    private const uint NoError = 0;
    private const uint ErrorCallNotImplemented = 120;
    private const uint ErrorServiceSpecificError = 1066;

    private delegate void ServiceMainFunction(uint argc, IntPtr argv);

    private delegate uint HandlerFunction(uint control, uint eventType, IntPtr eventData, IntPtr context);

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceTableEntry
    {
        public IntPtr Name;
        public IntPtr Main;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool StartServiceCtrlDispatcherW([In] ServiceTableEntry[] table);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr RegisterServiceCtrlHandlerExW(string name, HandlerFunction handler, IntPtr context);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus status);

    // The delegates are kept here so the collector does not take them while the manager holds them.
    private static ServiceMainFunction? s_main;
    private static HandlerFunction? s_handler;

    /// <summary>
    /// Hands the thread to the service control manager, which calls back to run the service.
    /// Returns the Win32 error of StartServiceCtrlDispatcher: 0 when the service ran, and then
    /// <paramref name="exitCode"/> is what it ended with.
    /// </summary>
    public static int Run(Func<ServiceRun, int> run, int failedExitCode, Func<int, int> handlerFailed, out int exitCode)
    {
        // Stays failedExitCode if the manager never calls ServiceMain, so exitCode always has a
        // value.
        var result = failedExitCode;
        s_main = (_, _) => result = ServiceMain(run, failedExitCode, handlerFailed);
        // A service of its own process may give an empty name, which the manager does not check,
        // but the entry cannot hold a null pointer.
        var name = Marshal.StringToHGlobalUni("");
        try
        {
            // The second, all-zero entry marks the end of the table.
            var table = new[]
            {
                new ServiceTableEntry { Name = name, Main = Marshal.GetFunctionPointerForDelegate(s_main) },
                new ServiceTableEntry(),
            };
            // Blocks until the service has stopped, and fails at once, with the last Win32 error,
            // when the process was not started by the manager.
            var error = StartServiceCtrlDispatcherW(table) ? 0 : Marshal.GetLastPInvokeError();
            exitCode = result;
            return error;
        }
        finally
        {
            Marshal.FreeHGlobal(name);
        }
    }

    private static int ServiceMain(Func<ServiceRun, int> run, int failedExitCode, Func<int, int> handlerFailed)
    {
        using var stop = new CancellationTokenSource();
        var handle = IntPtr.Zero;
        // Captures the handle variable, not its value, so the handler reports against the handle
        // assigned below.
        s_handler = (control, _, _, _) =>
        {
            if (control is ControlStop or ControlShutdown)
            {
                // Stop pending is reported before the token is cancelled, so the manager sees it
                // before the run starts winding down.
                Report(handle, ServiceState.StopPending, 0);
                stop.Cancel();
                return NoError;
            }
            // Interrogate needs no work and succeeds; every other control is refused as not
            // implemented.
            return control == ControlInterrogate ? NoError : ErrorCallNotImplemented;
        };
        handle = RegisterServiceCtrlHandlerExW("", s_handler, IntPtr.Zero);
        // Without a handle no status can be reported, so the failure goes to handlerFailed for the
        // exit code.
        if (handle == IntPtr.Zero)
            return handlerFailed(Marshal.GetLastPInvokeError());

        Report(handle, ServiceState.StartPending, 0);
        int exitCode;
        try
        {
            exitCode = run(new ServiceRun(stop.Token, () => Report(handle, ServiceState.Running, 0)));
        }
        catch (Exception)
        {
            exitCode = failedExitCode;
        }
        Report(handle, ServiceState.Stopped, exitCode);
        return exitCode;
    }

    private static void Report(IntPtr handle, ServiceState state, int exitCode)
    {
        // Stop and shutdown are accepted only while running. A nonzero exit code is reported as a
        // service-specific error, which makes the manager read ServiceSpecificExitCode. Pending
        // states ask for ten seconds before the next report.
        var status = new ServiceStatus
        {
            ServiceType = ServiceWin32OwnProcess,
            CurrentState = (uint)state,
            ControlsAccepted = state == ServiceState.Running ? AcceptStop | AcceptShutdown : 0,
            Win32ExitCode = exitCode == 0 ? NoError : ErrorServiceSpecificError,
            ServiceSpecificExitCode = (uint)exitCode,
            WaitHint = state is ServiceState.StartPending or ServiceState.StopPending ? 10_000u : 0,
        };
        SetServiceStatus(handle, ref status);
    }
}
