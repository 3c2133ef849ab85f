using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

#pragma warning disable CA1416

namespace BelneDor.Services;

/// <summary>
/// Power scheme, power source and sleep requests through the Windows power API; process priority
/// through System.Diagnostics.
/// </summary>
internal sealed class WindowsGameBoostSystem : IGameBoostSystem
{
    /// <summary>
    /// PowerRequestSystemRequired is the Windows request type that keeps the system out of sleep.
    /// The context flag marks a simple reason string.
    /// </summary>
    private const int PowerRequestSystemRequired = 1;
    private const uint PowerRequestContextSimpleString = 1;

    public Guid? GetActivePowerScheme()
    {
        // A nonzero result is a Win32 error; null then means the scheme is unknown.
        if (PowerGetActiveScheme(IntPtr.Zero, out var scheme) != 0)
        {
            return null;
        }

        try
        {
            // The API allocates the GUID and the caller frees it with LocalFree, even if
            // marshalling throws.
            return Marshal.PtrToStructure<Guid>(scheme);
        }
        finally
        {
            LocalFree(scheme);
        }
    }

    public void SetActivePowerScheme(Guid scheme)
    {
        var error = PowerSetActiveScheme(IntPtr.Zero, ref scheme);
        if (error != 0)
        {
            // PowerSetActiveScheme returns its error code directly rather than through the last
            // error.
            throw new Win32Exception((int)error);
        }
    }

    /// <summary>ACLineStatus 1 is online; 0 is battery and 255 unknown.</summary>
    public bool IsOnExternalPower() => GetSystemPowerStatus(out var status) && status.AcLineStatus == 1;

    public IDisposable PreventSleep()
    {
        var context = new ReasonContext
        {
            Version = 0,
            Flags = PowerRequestContextSimpleString,
            SimpleReasonString = "PS Play game boost"
        };
        var request = PowerCreateRequest(ref context);
        // The last error is read before Dispose, which could overwrite it.
        if (request.IsInvalid || !PowerSetRequest(request, PowerRequestSystemRequired))
        {
            var error = Marshal.GetLastPInvokeError();
            request.Dispose();
            throw new Win32Exception(error);
        }

        // Sleep stays blocked until the returned object is disposed.
        return new PowerRequest(request);
    }

    public (DateTime StartTimeUtc, ProcessPriorityClass Priority)? ReadProcess(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // Only a missing process becomes null; access errors from StartTime or PriorityClass
            // propagate.
            return process.HasExited ? null : (process.StartTime.ToUniversalTime(), process.PriorityClass);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public void SetProcessPriority(int processId, ProcessPriorityClass priority)
    {
        using var process = Process.GetProcessById(processId);
        process.PriorityClass = priority;
    }

    private sealed class PowerRequest(SafeFileHandle handle) : IDisposable
    {
        public void Dispose()
        {
            // A second Dispose does nothing.
            if (handle.IsClosed)
            {
                return;
            }

            PowerClearRequest(handle, PowerRequestSystemRequired);
            handle.Dispose();
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext
    {
        public uint Version;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string SimpleReasonString;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        /// <summary>
        /// Field order and sizes follow SYSTEM_POWER_STATUS: four bytes, then two 32-bit counts.
        /// </summary>
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>
    /// SafeFileHandle closes the request handle with CloseHandle when disposed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerSetRequest(SafeFileHandle request, int requestType);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PowerClearRequest(SafeFileHandle request, int requestType);
}
