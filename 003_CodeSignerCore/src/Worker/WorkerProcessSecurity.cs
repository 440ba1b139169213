/*
 * Reads the user SID of a process from its access token and compares the launcher's and the
 * worker's user SID and session ID. It throws WorkerProcessSecurityException with a short code
 * when either value differs or the SID cannot be read.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Core.Worker;

/// <summary>
/// Opens the token for query only and throws a Win32Exception with the last error if that fails.
/// The token handle is disposed once the SID has been read through WindowsIdentity.
/// </summary>
public sealed record WorkerProcessIdentity(string UserSid, int SessionId)
{
    public static WorkerProcessIdentity Capture(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        if (!NativeMethods.OpenProcessToken(process.SafeHandle, NativeMethods.TokenQuery, out SafeAccessTokenHandle? tokenHandle))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not inspect the worker process token.");
        }

        using (tokenHandle)
        {
            using var identity = new WindowsIdentity(tokenHandle.DangerousGetHandle());
            var sid = identity.User?.Value ?? throw new WorkerProcessSecurityException("missing_user_sid");
            return new(sid, process.SessionId);
        }
    }
}

public sealed class WorkerProcessSecurityException : InvalidOperationException
{
    public string Code { get; }

    public WorkerProcessSecurityException(string code) : base("The worker process failed its launch security policy.")
    {
        Code = code;
    }
}

/// <summary>
/// User SIDs are compared ordinally and are checked before sessions, so a worker that differs in
/// both reports user_mismatch.
/// </summary>
public static class WorkerProcessLaunchPolicy
{
    public static void Validate(WorkerProcessIdentity launcher, WorkerProcessIdentity worker)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(worker);
        if (!string.Equals(launcher.UserSid, worker.UserSid, StringComparison.Ordinal))
        {
            throw new WorkerProcessSecurityException("user_mismatch");
        }

        if (launcher.SessionId != worker.SessionId)
        {
            throw new WorkerProcessSecurityException("session_mismatch");
        }
    }
}
