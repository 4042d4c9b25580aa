using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Howl.Core;

/// <summary>
/// Authenticode through wintrust (Windows). The check runs in a worker: this program started with
/// <c>--inspect-authenticode HANDLE</c> on an inherited handle of the staged file.
/// Exit codes: 0 trusted, 1 not signed, 2 untrusted, anything else inspection failed.
/// </summary>
public static class NativeAuthenticode
{
    private const int DeadlineMs = 60_000;

    public static SignatureFailure? Inspect(string path)
    {
        // wintrust exists only on Windows: elsewhere nothing can vouch for the file.
        if (!OperatingSystem.IsWindows()) return SignatureFailure.InspectionFailed;
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Inheritable);
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            ArgumentList = { "--inspect-authenticode", file.SafeFileHandle.DangerousGetHandle().ToString() },
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try
        {
            using var worker = Process.Start(start)!;
            worker.StandardInput.WriteLine("inspect");
            worker.StandardInput.Close();
            if (!worker.WaitForExit(DeadlineMs))
            {
                worker.Kill();
                return SignatureFailure.InspectionFailed;
            }
            return worker.ExitCode switch
            {
                0 => null,
                1 => SignatureFailure.NotSigned,
                2 => SignatureFailure.Untrusted,
                _ => SignatureFailure.InspectionFailed
            };
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception)
        {
            return SignatureFailure.InspectionFailed;
        }
    }

    /// <summary>Ends the worker once the deadline passes.</summary>
    public static IDisposable StartWorkerDeadline() =>
        new Timer(_ => Environment.Exit(3), null, DeadlineMs, Timeout.Infinite);

    /// <summary>Whether the parent asked for the inspection on standard input.</summary>
    public static bool AwaitWorkerRequest() => Console.In.ReadLine() == "inspect";

    public static int RunWorker(string handle)
    {
        if (!long.TryParse(handle, out var value)) return 3;
        var fileInfo = new WintrustFileInfo
        {
            // wintrust reads the file through the handle; the name must only be there.
            Size = (uint)Marshal.SizeOf<WintrustFileInfo>(), FilePath = "HowlSetup.exe", File = (nint)value
        };
        var info = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, info, false);
            var data = new WintrustData
            {
                Size = (uint)Marshal.SizeOf<WintrustData>(), UiChoice = 2 /* WTD_UI_NONE */,
                UnionChoice = 1 /* WTD_CHOICE_FILE */, File = info
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return unchecked((uint)WinVerifyTrust(-1, ref action, ref data)) switch
            {
                0 => 0,
                0x800B0100 or 0x800B0003 => 1, // TRUST_E_NOSIGNATURE, TRUST_E_SUBJECT_FORM_UNKNOWN
                _ => 2
            };
        }
        finally
        {
            Marshal.DestroyStructure<WintrustFileInfo>(info);
            Marshal.FreeHGlobal(info);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint Size;
        public string FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref WintrustData data);
}
