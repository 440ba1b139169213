/*
 * Finds the application's own installation through its uninstall registry entry and launches the
 * maintenance programs there with elevation, to repair or uninstall. ResolveInstalledDirectory
 * accepts the entry only when name, publisher, version and location match the running program, and
 * it rejects linked directories. CreateStartInfo then builds the command. RepairAsync runs it
 * through an injectable runner, allows one repair at a time through a semaphore, and turns each
 * failure kind and exit code into a WorkerRepairOutcome. The internal constructor lets callers
 * replace directory resolution and process launch.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CodeSigner.Windows.Readiness;
using Microsoft.Win32;

namespace CodeSigner.App.Services;

internal sealed class NsisMaintenance : IDisposable
{
    internal const string RegistryPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SynovelCodeSigner";
    internal const string ProductName = "示例代码签名证书工具";
    internal const string Publisher = "示例软件有限公司";
    private readonly Func<string> resolveDirectory;
    private readonly Func<ProcessStartInfo, Task<int>> run;

    public NsisMaintenance()
        : this(ResolveInstalledDirectory, RunAsync)
    {
    }
    /// <summary>
    /// With a count of one, RepairAsync refuses a second repair while one is running instead of
    /// queueing it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    internal NsisMaintenance(Func<string> resolveDirectory, Func<ProcessStartInfo, Task<int>> run)
    {
        this.resolveDirectory = resolveDirectory;
        this.run = run;
    }

    internal static string CurrentVersion =>
        typeof(NsisMaintenance).Assembly.
            GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
    internal static string ExpectedDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "SynovelCodeSigner");

    /// <summary>
    /// Name, publisher and version must match exactly. Location and the running program's directory
    /// are compared with the expected directory ignoring case. Only the program directory has its
    /// trailing separator trimmed, so a base directory ending in a separator still matches, but a
    /// registry location ending in one does not.
    /// </summary>
    internal static bool RegistrationMatches(
        string? name,
        string? publisher,
        string? version,
        string? location,
        string applicationDirectory,
        string expectedDirectory) =>
        name == ProductName &&
        publisher == Publisher &&
        version == CurrentVersion &&
        string.Equals(location, expectedDirectory, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(
            Path.TrimEndingDirectorySeparator(applicationDirectory),
            expectedDirectory,
            StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Opens the 64-bit registry view explicitly rather than the view of the process's bitness. A
    /// missing or mismatched entry throws InvalidOperationException, which RepairAsync reports as
    /// InstallationInvalid.
    /// </summary>
    private static string ResolveInstalledDirectory()
    {
        using RegistryKey machine = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using RegistryKey? product = machine.OpenSubKey(RegistryPath);
        string expected = ExpectedDirectory;
        if (product is null ||
            !RegistrationMatches(
                product.GetValue("DisplayName") as string,
                product.GetValue("Publisher") as string,
                product.GetValue("DisplayVersion") as string,
                product.GetValue("InstallLocation") as string,
                AppContext.BaseDirectory,
                expected))
        {
            throw new InvalidOperationException(
                "未找到与当前程序匹配的安装记录，请使用本版本 EXE 安装包重新安装。");
        }

        // Walks from the expected directory up to the drive root and rejects a reparse point, such
        // as a symbolic link or junction, at any level.
        for (DirectoryInfo? directory = new(expected); directory is not null; directory = directory.Parent)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("安装目录不能是链接或重定向目录，请重新安装。");
            }
        }

        return expected;
    }

    /// <summary>
    /// Repair runs Maintenance\Setup.exe with /S and /REPAIR, and uninstall runs Uninstall.exe with
    /// no arguments. Shell execution with the runas verb requests elevation.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string directory, bool repair)
    {
        if (!Path.IsPathFullyQualified(directory))
        {
            throw new ArgumentException("An absolute installation path is required.", nameof(directory));
        }

        var start = new ProcessStartInfo(Path.Combine(
            directory,
            repair ? @"Maintenance\Setup.exe" : "Uninstall.exe"))
        {
            UseShellExecute = true,
            Verb = "runas"
        };
        if (repair)
        {
            start.ArgumentList.Add("/S");
            start.ArgumentList.Add("/REPAIR");
        }

        return start;
    }

    /// <summary>
    /// The uninstall executable is checked here, before return. For repair, the check happens
    /// inside RunAsync.
    /// </summary>
    internal static ProcessStartInfo CreateUninstallStartInfo()
    {
        var start = CreateStartInfo(ResolveInstalledDirectory(), repair: false);
        EnsureExecutable(start.FileName);
        return start;
    }

    /// <summary>
    /// Requires an existing file, with neither the file nor its parent directory a reparse point.
    /// Failure throws FileNotFoundException, which RepairAsync maps to WorkerUnavailable.
    /// </summary>
    private static void EnsureExecutable(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists ||
            (file.Attributes & FileAttributes.ReparsePoint) != 0 ||
            (file.Directory!.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new FileNotFoundException("安装维护文件缺失或无效，请使用本版本 EXE 安装包重新安装。", path);
        }
    }

    public async Task<WorkerRepairResult> RepairAsync(CancellationToken cancellationToken)
    {
        // The installation record is built from constants, not read from the registry, and is
        // returned with every outcome.
        var installation = new CodeSignerInstallation(
            CodeSignerInstallationStatus.Installed,
            "{C81BF087-67D0-41F3-8581-9E773813118B}",
            null,
            ProductName,
            Publisher,
            CurrentVersion,
            "None");
        // A zero timeout makes this a try-acquire. When busy, the result is InProgress and the
        // gate is not released, because it was never taken.
        if (!gate.Wait(0, CancellationToken.None))
        {
            return new(WorkerRepairOutcome.Busy, installation, null, null, null, false);
        }

        bool started = false;
        try
        {
            // The token is checked only here. Once run starts, cancellation does not stop the
            // wait.
            cancellationToken.ThrowIfCancellationRequested();
            ProcessStartInfo start = CreateStartInfo(resolveDirectory(), repair: true);
            // Set before run, so an IO, access or timeout failure during launch or wait is
            // reported with the started flag true.
            started = true;
            int code = await run(start).ConfigureAwait(false);
            return new(MapExitCode(code), installation, null, code, null, true);
        }
        catch (OperationCanceledException)
        {
            return new(WorkerRepairOutcome.Cancelled, installation, null, null, null, false);
        }
        catch (Win32Exception exception)
        {
            // Native error 1223 maps to UacDenied and any other launch error to LaunchFailed, with
            // the native code kept in the result.
            WorkerRepairOutcome outcome = exception.NativeErrorCode == 1223
                ? WorkerRepairOutcome.UacCancelled
                : WorkerRepairOutcome.LaunchFailed;
            return new(outcome, installation, null, null, exception.NativeErrorCode, false);
        }
        catch (FileNotFoundException)
        {
            return new(WorkerRepairOutcome.SourceUnavailable, installation, null, null, null, false);
        }
        catch (InvalidOperationException)
        {
            return new(
                WorkerRepairOutcome.MalformedProduct,
                installation,
                null,
                null,
                null,
                false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or TimeoutException)
        {
            return new(WorkerRepairOutcome.Fatal, installation, null, null, null, started);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Exit codes 0, 10, 20 and 30 have their own outcomes. Any other code, negative ones included,
    /// becomes Failed.
    /// </summary>
    internal static WorkerRepairOutcome MapExitCode(int code) => code switch
    {
        0 => WorkerRepairOutcome.Succeeded,
        10 => WorkerRepairOutcome.ProductNotInstalled,
        20 => WorkerRepairOutcome.SourceUnavailable,
        30 => WorkerRepairOutcome.InstallerBusy,
        _ => WorkerRepairOutcome.Fatal
    };

    private static async Task<int> RunAsync(ProcessStartInfo start)
    {
        EnsureExecutable(start.FileName);
        using Process process = Process.Start(start) ?? throw new InvalidOperationException("安装维护程序未启动。");
        // After three minutes, WaitAsync throws TimeoutException, which RepairAsync reports as
        // Failed.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(3)).ConfigureAwait(false);
        return process.ExitCode;
    }

    public void Dispose() => gate.Dispose();
}
