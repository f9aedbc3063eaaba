using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Compares two domain names regardless of case, where either may be given as the text of a
/// domain SID; on Windows such a SID stands for the name of its domain.
/// </summary>
public static class WindowsDomainComparer
{
    private const string LocalPolicyKey = ".";

    public static bool AreSameExceptForSidText(string preferredDomain, string domain)
    {
        var sidLookupCache = new Dictionary<string, SafeHandle>();
        try
        {
            return AreSameExceptForSidText(preferredDomain, domain, sidLookupCache);
        }
        finally
        {
            foreach (var handle in sidLookupCache.Values)
                handle.Dispose();
        }
    }

    /// <summary>
    /// The handles opened to look up SIDs are added to <paramref name="sidLookupCache"/>, which the
    /// caller disposes.
    /// </summary>
    public static bool AreSameExceptForSidText(string preferredDomain, string domain, Dictionary<string, SafeHandle> sidLookupCache)
    {
        if (string.Equals(preferredDomain, domain, StringComparison.OrdinalIgnoreCase))
            return true;
        if (preferredDomain == null || domain == null || !OperatingSystem.IsWindows())
            return false;

        return string.Equals(ToDomainName(preferredDomain, sidLookupCache), ToDomainName(domain, sidLookupCache), StringComparison.OrdinalIgnoreCase);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string ToDomainName(string domain, Dictionary<string, SafeHandle> sidLookupCache)
    {
        if (!WindowsSecurity.IsSid(domain))
            return domain;

        if (!sidLookupCache.TryGetValue(LocalPolicyKey, out var policy))
        {
            policy = LsaPolicyHandle.OpenLocal();
            sidLookupCache[LocalPolicyKey] = policy;
        }

        if (policy.IsInvalid)
            return domain;

        var sid = new SecurityIdentifier(domain);
        var binary = new byte[sid.BinaryLength];
        sid.GetBinaryForm(binary, 0);
        return ((LsaPolicyHandle)policy).LookupDomainName(binary) ?? domain;
    }
}
