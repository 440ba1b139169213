using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Core.Worker;

/// <summary>Kill-on-close Windows job owning a signing process and all descendants.</summary>
public sealed class WorkerJob : IDisposable
{
    /// <summary>Exit/status value consistently reported for timeout cleanup.</summary>
    public const uint TimeoutExitCode = 0xC0DE_0001;

    private readonly SafeWorkerJobHandle handle;

    private WorkerJob(SafeWorkerJobHandle handle)
    {
        this.handle = handle;
    }

    /// <summary>Creates a job whose handle closure terminates all assigned processes.</summary>
    public static WorkerJob CreateKillOnClose()
    {
        var handle = JobNativeMethods.CreateJobObject(IntPtr.Zero, null);
        if (handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not create the worker job.");
        }

        var info = new JobNativeMethods.JobObjectExtendedLimitInformation();
        info.BasicLimitInformation.LimitFlags =
            JobNativeMethods.JobObjectLimitKillOnJobClose;
        int size = Marshal.SizeOf<JobNativeMethods.JobObjectExtendedLimitInformation>();
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(info, buffer, false);
            if (!JobNativeMethods.SetInformationJobObject(
                    handle,
                    JobNativeMethods.JobObjectExtendedLimitInformationClass,
                    buffer,
                    (uint)size))
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "Could not configure the worker job.");
            }
        }
        catch
        {
            handle.Dispose();
            throw;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return new WorkerJob(handle);
    }

    /// <summary>Assigns a suspended worker before it can create descendants.</summary>
    public void Assign(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        if (!JobNativeMethods.AssignProcessToJobObject(
                handle,
                process.SafeHandle))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "Could not assign the worker to its job.");
        }
    }

    /// <summary>Terminates all processes in the job.</summary>
    public void Terminate(uint exitCode)
    {
        if (!JobNativeMethods.TerminateJobObject(handle, exitCode))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "Could not terminate the worker job.");
        }
    }

    /// <summary>Closes the job handle; kill-on-close policy terminates assigned processes.</summary>
    public void Dispose()
    {
        handle.Dispose();
    }
}

internal sealed class SafeWorkerJobHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    internal SafeWorkerJobHandle() : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle()
    {
        return JobNativeMethods.CloseHandle(handle);
    }
}

/// <summary>kernel32 job-object interop for WorkerJob.</summary>
internal static class JobNativeMethods
{
    internal const uint JobObjectLimitKillOnJobClose = 0x00002000;
    internal const int JobObjectExtendedLimitInformationClass = 9;

    [StructLayout(LayoutKind.Sequential)]
    internal struct JobObjectBasicLimitInformation
    {
        public long PerProcessUserTimeLimit;
        public long PerJobUserTimeLimit;
        public uint LimitFlags;
        public nuint MinimumWorkingSetSize;
        public nuint MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public nuint Affinity;
        public uint PriorityClass;
        public uint SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IoCounters
    {
        public ulong ReadOperationCount;
        public ulong WriteOperationCount;
        public ulong OtherOperationCount;
        public ulong ReadTransferCount;
        public ulong WriteTransferCount;
        public ulong OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct JobObjectExtendedLimitInformation
    {
        public JobObjectBasicLimitInformation BasicLimitInformation;
        public IoCounters IoInfo;
        public nuint ProcessMemoryLimit;
        public nuint JobMemoryLimit;
        public nuint PeakProcessMemoryUsed;
        public nuint PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern SafeWorkerJobHandle CreateJobObject(IntPtr jobAttributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetInformationJobObject(SafeWorkerJobHandle job, int infoClass, nint info, uint length);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool AssignProcessToJobObject(SafeWorkerJobHandle job, SafeProcessHandle process);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool TerminateJobObject(SafeWorkerJobHandle job, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseHandle(nint handle);
}
