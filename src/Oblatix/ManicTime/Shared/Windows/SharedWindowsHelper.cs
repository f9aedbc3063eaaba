using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    private const int NetSetupDomainName = 3;

    /// <summary>
    /// The NetBIOS name of the domain the machine is joined to; the machine name (its local
    /// accounts) when it is in no domain.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string GetMachineNetBiosDomain()
    {
        if (NetGetJoinInformation(null, out var nameBuffer, out var joinStatus) != 0)
            return Environment.MachineName;

        try
        {
            return joinStatus == NetSetupDomainName ? Marshal.PtrToStringUni(nameBuffer) : Environment.MachineName;
        }
        finally
        {
            NetApiBufferFree(nameBuffer);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int joinStatus);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
