/*
 * Lets members of the Users group open the running service process with query-limited-information
 * access by adding one Allow entry to the process DACL, keeping all other entries.
 * EnableCurrentServiceImageQuery reads the DACL with a two-call size query, passes it through
 * BuildQueryableDescriptor and writes it back; it refuses to run unless the process is SYSTEM.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
namespace HowlService;
// Grants the built-in Users group PROCESS_QUERY_LIMITED_INFORMATION on the running service
// process. All existing ACEs are retained.
internal static class ServiceProcessSecurity
{
    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION access right.
    /// </summary>
    private const int QueryLimitedInformation = 0x1000;
    /// <summary>
    /// DACL_SECURITY_INFORMATION, so only the DACL is read and written.
    /// </summary>
    private const uint DaclInformation = 4;
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetKernelObjectSecurity(nint handle, uint information, byte[] descriptor, uint length, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetKernelObjectSecurity(nint handle, uint information, byte[] descriptor);
    internal static byte[] BuildQueryableDescriptor(byte[] source)
    {
        // Descriptors over 64 KiB are rejected before parsing.
        if (source.Length > 64 * 1024) throw new InvalidOperationException("Unexpected process security descriptor");
        var raw = new RawSecurityDescriptor(source, 0);
        // A descriptor with no DACL throws instead of gaining an entry.
        var acl = raw.DiscretionaryAcl ?? throw new InvalidOperationException("A process DACL is required");
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        // Already granted when an effective (not inherit-only) Allow ACE gives Users
        // query-limited-information access.
        bool granted = acl.OfType<CommonAce>().Any(ace =>
            ace.AceQualifier == AceQualifier.AccessAllowed && ace.SecurityIdentifier.Equals(users)
            && (ace.AccessMask & QueryLimitedInformation) != 0 && (ace.AceFlags & AceFlags.InheritOnly) == 0);
        // Example: entries [explicit A, explicit B, inherited C] give at = 2 and become [A, B,
        // Users, C].
        if (!granted)
        {
            // Insert after the explicit ACEs and before the inherited ones.
            int at = 0;
            while (at < acl.Count && (acl[at].AceFlags & AceFlags.Inherited) == 0) at++;
            acl.InsertAce(at, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed,
                QueryLimitedInformation, users, false, null));
        }
        // Serializes the changed descriptor; if Users was already granted, the result matches the
        // parsed input.
        var result = new byte[raw.BinaryLength];
        raw.GetBinaryForm(result, 0);
        return result;
    }
    internal static void EnableCurrentServiceImageQuery()
    {
        // Only a service running as SYSTEM changes its own process DACL.
        using var identity = WindowsIdentity.GetCurrent();
        // Callers other than SYSTEM get an UnauthorizedAccessException.
        if (!identity.User!.IsWellKnown(WellKnownSidType.LocalSystemSid))
            throw new UnauthorizedAccessException("Only the SYSTEM service configures its own process security.");
        nint process = GetCurrentProcess();
        // The sizing call passes no buffer and is expected to fail, reporting the size needed.
        GetKernelObjectSecurity(process, DaclInformation, null, 0, out uint needed);
        // A size of zero or over 64 KiB is treated as a failure of the sizing call.
        if (needed > 64 * 1024 || needed == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        var binary = new byte[checked((int)needed)];
        if (!GetKernelObjectSecurity(process, DaclInformation, binary, needed, out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Only the DACL is written back, so owner, group and audit settings stay as they were.
        if (!SetKernelObjectSecurity(process, DaclInformation, BuildQueryableDescriptor(binary)))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
