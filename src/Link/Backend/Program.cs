/*
 * Main either runs one of several one-shot command-line modes and returns its exit code, or starts
 * the long-running hub. For the hub, it first takes private, non-inheritable copies of the
 * standard output and input handles and points the process's standard slots at the NUL device. It
 * then sends Console output to stderr, installs logging for unhandled and unobserved exceptions,
 * and hands the two private streams to HubServer, whose Run call does the work. Detaching happens
 * before HubServer is constructed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Link.Core.Health;
using Link.Core.Logs;
using Link.Core.Runtime;
using Link.Core.WebXr;
using Link.Backend.Services;

namespace Link.Backend
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class Program
    {
        /// <summary>
        /// These are the standard-handle identifiers that GetStdHandle and SetStdHandle take: -10
        /// selects input and -11 selects output.
        /// </summary>
        private const int STD_INPUT_HANDLE = -10;
        private const int STD_OUTPUT_HANDLE = -11;
        /// <summary>
        /// With DUPLICATE_SAME_ACCESS, DuplicateHandle ignores its desiredAccess argument, which is
        /// why the call below passes 0.
        /// </summary>
        private const uint DUPLICATE_SAME_ACCESS = 0x00000002;
        private const uint GENERIC_READ  = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ  = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 0x00000003;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetStdHandle(int nStdHandle, IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr sourceHandle,
            IntPtr targetProcess, out IntPtr targetHandle, uint desiredAccess, bool inheritHandle, uint options);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFileW(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        public static int Main(string[] args)
        {
            // The checks run in order and the first match returns. Arguments matched by an earlier
            // mode therefore never reach a later one or the hub.
            if (OperatingSystem.IsWindows() && RuntimeSwitcher.IsSwitcherInvocation(args))
                return RuntimeSwitcher.Execute(args);
            if (OperatingSystem.IsWindows() && HagsSwitch.IsInvocation(args))
                return HagsSwitch.Execute();
            if (Firmware.FirmwareFlash.IsInvocation(args))
                return Firmware.FirmwareFlash.Execute(args);
            if (args.Length == 1 && args[0] == "--xr-adapter")
            {
                // When no adapter is chosen, an empty string is written with no newline, so a
                // caller reading stdout gets empty output.
                Console.Out.Write(XrAdapter.ChooseForLaunch() ?? "");
                return 0;
            }
            if (args.Length == 1 && args[0] == "--xr-adapter-list")
            {
                Console.Out.WriteLine(XrAdapter.Describe());
                return 0;
            }
            if (args.Length == 1 && args[0] == "--report-uninstall")
                return AnalyticsService.ReportUninstall();

            // Detach stdout/stdin from the system handles so child processes cannot write to,
            // or share, our private pipe.
            var stdoutStream = DetachStandardHandle(STD_OUTPUT_HANDLE, FileAccess.Write);
            // Output is detached before input, and the two are independent. If either handle
            // cannot be duplicated, only that one falls back to the ordinary console stream.
            var stdinStream = DetachStandardHandle(STD_INPUT_HANDLE, FileAccess.Read);

            // Console output goes to stderr as UTF-8. The Console encoding defaults to legacy code
            // pages, which turns any non-ASCII character into '?'.
            Console.SetOut(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            HubLog.Write("backend", $"LiquidHubBackend {typeof(Program).Assembly.GetName().Version} start, args: {string.Join(' ', args)}");

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                HubLog.Write("crash", e.ExceptionObject?.ToString() ?? "?");
                if (e.ExceptionObject is Exception ex)
                    AnalyticsService.Current?.Exception(ex, false, e.IsTerminating);
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                HubLog.Write("unobserved", e.Exception.ToString());
                // When the flattened aggregate wraps exactly one exception, that inner exception is
                // reported on its own. For example, one faulted task yields its own exception rather
                // than the AggregateException around it.
                AnalyticsService.Current?.Exception(
                    e.Exception.Flatten() is { InnerExceptions.Count: 1 } flat
                        ? flat.InnerException
                        : e.Exception,
                    false, false);
            };
            // Because of the using declaration, the server is disposed at the end of Main. That is
            // after the exit line is logged and just before 0 is returned.
            using var server = new HubServer(args, stdoutStream, stdinStream);
            server.Run();
            HubLog.Write("backend", "exit");
            return 0;
        }

        /// <summary>
        /// The method returns a stream over a duplicate of the given standard handle and tries to
        /// swap the process's slot to NUL. The access argument chooses both the fallback console
        /// stream and the access mode used to open NUL.
        /// </summary>
        private static Stream DetachStandardHandle(int which, FileAccess access)
        {
            var process = GetCurrentProcess();
            var original = GetStdHandle(which);
            // A zero or invalid handle, or a failed duplication, leaves the slot untouched. In
            // that case no duplicate exists to wrap.
            if (original == IntPtr.Zero || original == INVALID_HANDLE_VALUE
                || !DuplicateHandle(process, original, process, out var duplicate, 0,
                    inheritHandle: false, DUPLICATE_SAME_ACCESS))
            {
                return access == FileAccess.Write ? Console.OpenStandardOutput() : Console.OpenStandardInput();
            }

            // The stream owns the duplicate, so disposing it closes only that copy. The original
            // handle is closed once the slot is replaced, so no child can inherit it.
            var stream = new FileStream(
                new Microsoft.Win32.SafeHandles.SafeFileHandle(duplicate, ownsHandle: true),
                access, bufferSize: 1, isAsync: false);

            // NUL is opened for writing when replacing output and for reading when replacing
            // input. That way a later user of the slot still gets a handle in the expected
            // direction.
            var nul = CreateFileW("NUL",
                access == FileAccess.Write ? GENERIC_WRITE : GENERIC_READ,
                FILE_SHARE_READ | FILE_SHARE_WRITE,
                IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            // The original handle is closed only after the slot holds NUL. If NUL cannot be opened
            // or SetStdHandle fails, the original stays both open and in the slot.
            if (nul != INVALID_HANDLE_VALUE && SetStdHandle(which, nul))
                CloseHandle(original);

            return stream;
        }
    }
}
