/*
 * Supplies the live Windows implementations of the OS seams and the SystemContext that bundles one
 * implementation of each seam. ProcessCommandRunner starts a program and captures its output.
 * WindowsServiceControl wraps ServiceController. DiskFileStore lets writes go through to read-only
 * files. CreateWindows wires these together, sharing one registry and one command runner between
 * the seams that need them. Files and Display are optional in an initializer and default to the
 * disk and Windows implementations.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Obderel.Core.Platform
{
    // Output is stdout followed by stderr.
    public sealed record CommandResult(int ExitCode, string Output);

    public sealed class ProcessCommandRunner : ICommandRunner
    {
        public CommandResult Run(string fileName, string arguments, TimeSpan? timeout = null)
        {
            // A bare name is resolved against the Windows system directory, so "bcdedit.exe" runs
            // the copy there. A rooted path is used as given.
            ProcessStartInfo start = new ProcessStartInfo(
                Path.IsPathRooted(fileName) ? fileName : Path.Combine(Environment.SystemDirectory, fileName),
                arguments);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;

            using Process process = Process.Start(start) ?? throw new InvalidOperationException($"Could not start {fileName}.");
            // Both pipes are drained asynchronously before waiting. A child that fills an unread
            // stdout or stderr buffer would otherwise block, and the wait would run into the
            // timeout.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            // The default limit is two minutes. On timeout the whole process tree is killed and a
            // TimeoutException is thrown, so the caller never receives partial output.
            if (!process.WaitForExit((int)(timeout ?? TimeSpan.FromMinutes(2)).TotalMilliseconds))
            {
                try { process.Kill(true); } catch { } // already gone is the outcome we wanted
                throw new System.TimeoutException($"{fileName} {arguments} timed out.");
            }
            // Stdout and stderr are joined with no separator. Callers that parse Output see stderr
            // text appended directly after stdout.
            return new CommandResult(process.ExitCode, output.Result + error.Result);
        }
    }

    public sealed class WindowsServiceControl : IServiceControl
    {
        /// <summary>
        /// Scans every installed service and compares names case-insensitively, so an absent name
        /// returns false instead of throwing.
        /// </summary>
        public bool Exists(string name)
            => ServiceController.GetServices().Any(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase));

        public bool IsRunning(string name)
        {
            try
            {
                using ServiceController controller = new ServiceController(name);
                // StartPending counts as running, so a service that is still coming up is not
                // started a second time.
                return controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
            }
            catch (InvalidOperationException) // not installed reads the same as stopped
            {
                return false;
            }
        }

        public void Stop(string name)
        {
            using ServiceController controller = new ServiceController(name);
            // Calling Stop on a service that is already stopped or stopping, or that refuses to
            // stop, returns quietly. Otherwise it waits up to 20 seconds for the Stopped state.
            if (controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending) return;
            if (!controller.CanStop) return;
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
        }

        public void Start(string name)
        {
            using ServiceController controller = new ServiceController(name);
            // Mirrors Stop: a service that is already running or starting is left alone. Otherwise
            // it waits up to 20 seconds for the Running state.
            if (controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending) return;
            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
        }
    }

    public sealed class DiskFileStore : IFileStore
    {
        public bool IsSimulated => false;
        public string ReadText(string path) => File.ReadAllText(path);

        public void WriteText(string path, string content)
        {
            // The file must already exist, because its attributes are read first. The read-only
            // bit is cleared only for the write, and then the full original attribute set is put
            // back.
            FileAttributes before = File.GetAttributes(path);
            if (before.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, before & ~FileAttributes.ReadOnly);
            File.WriteAllText(path, content);
            if (before.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, before); // restore what we found
        }

        public void SetReadOnly(string path, bool readOnly)
        {
            // Preserve the other attribute bits (Hidden/System); only the ReadOnly bit changes.
            FileAttributes before = File.GetAttributes(path);
            FileAttributes after = readOnly ? before | FileAttributes.ReadOnly : before & ~FileAttributes.ReadOnly;
            // SetAttributes is called only when the ReadOnly bit actually changes.
            if (after != before) File.SetAttributes(path, after);
        }
    }

    // Where the tweaks get their OS seams. App wires the real one; every tweak asks *this* rather
    // than reaching for Registry.* or *.Run* directly, which is what lets sandbox mode run the same
    // code without touching this PC.
    public sealed class SystemContext
    {
        public required IRegistry Registry { get; init; }
        public required ICommandRunner Commands { get; init; }
        public required IServiceControl Services { get; init; }
        public required IPowerManager Power { get; init; }
        public required IDeviceManager Devices { get; init; }
        public required IDnsManager Dns { get; init; }
        public required INvidiaDriver Nvidia { get; init; }
        public required IIntelDriver Intel { get; init; }
        public required IHardwareInfo Hardware { get; init; }
        /// <summary>
        /// These two have defaults, which is why CreateWindows can leave them out.
        /// </summary>
        public IFileStore Files { get; init; } = new DiskFileStore();
        public IDisplayManager Display { get; init; } = new WindowsDisplayManager();
        public required string BackupDirectory { get; init; }

        public static SystemContext CreateWindows(string dataDirectory)
        {
            // HardwareInfo reads through this same registry instance, and WmiDeviceManager shells
            // out through this same command runner.
            WindowsRegistry reg = new WindowsRegistry();
            ProcessCommandRunner commands = new ProcessCommandRunner();
            return new SystemContext
            {
                Registry = reg,
                Commands = commands,
                Services = new WindowsServiceControl(),
                Power = new PowerManager(),
                Devices = new WmiDeviceManager(commands),
                Dns = new WmiDnsManager(),
                Nvidia = new NvidiaDriver(),
                Intel = new IntelDriver(),
                Hardware = new HardwareInfo(reg),
                BackupDirectory = Path.Combine(dataDirectory, "backups"),
            };
        }
    }
}
