using System.Runtime.InteropServices;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A policy handle of the local security authority, opened to look up names of SIDs.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LsaPolicyHandle : SafeHandle
{
    /// <summary>
    /// The access right LsaLookupSids needs on the policy.
    /// </summary>
    private const int PolicyLookupNames = 0x800;

    public LsaPolicyHandle()
        : base(IntPtr.Zero, true)
    {
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    /// <summary>
    /// The local machine's policy; invalid when it cannot be opened.
    /// </summary>
    public static LsaPolicyHandle OpenLocal()
    {
        // Length must equal the structure's size, and the other fields stay zero. A zero system
        // name means the local machine.
        var attributes = new LsaObjectAttributes { Length = Marshal.SizeOf<LsaObjectAttributes>() };
        // On failure the handle stays zero, so IsInvalid is true.
        LsaOpenPolicy(IntPtr.Zero, ref attributes, PolicyLookupNames, out var policy);
        return policy;
    }

    /// <summary>
    /// The name of the domain the SID is of (or names); null when it is not found.
    /// </summary>
    public string LookupDomainName(byte[] sid)
    {
        // Pinned so the collector cannot move the array while native code reads its address; it is
        // freed in the outer finally.
        var sidHandle = GCHandle.Alloc(sid, GCHandleType.Pinned);
        try
        {
            var sids = new[] { sidHandle.AddrOfPinnedObject() };
            // A negative status is an error.
            if (LsaLookupSids(this, 1, sids, out var domains, out var names) < 0)
                return null;

            // Both buffers from the lookup are freed whatever is returned, including when no
            // domain is listed.
            try
            {
                var list = Marshal.PtrToStructure<LsaReferencedDomainList>(domains);
                if (list.Entries == 0)
                    return null;

                // Only one SID was looked up, so only the first domain entry is read.
                var domain = Marshal.PtrToStructure<LsaTrustInformation>(list.Domains);
                // Length counts bytes of UTF-16 and the buffer need not end in a null, so 12 bytes
                // give 6 characters.
                return Marshal.PtrToStringUni(domain.Name.Buffer, domain.Name.Length / 2);
            }
            finally
            {
                LsaFreeMemory(domains);
                LsaFreeMemory(names);
            }
        }
        finally
        {
            sidHandle.Free();
        }
    }

    protected override bool ReleaseHandle()
    {
        // LsaClose returns 0 on success.
        return LsaClose(handle) == 0;
    }

    [DllImport("advapi32.dll")]
    private static extern int LsaOpenPolicy(IntPtr systemName, ref LsaObjectAttributes objectAttributes, int desiredAccess, out LsaPolicyHandle policyHandle);

    [DllImport("advapi32.dll")]
    private static extern int LsaLookupSids(LsaPolicyHandle policyHandle, int count, IntPtr[] sids, out IntPtr referencedDomains, out IntPtr names);

    [DllImport("advapi32.dll")]
    private static extern int LsaFreeMemory(IntPtr buffer);

    [DllImport("advapi32.dll")]
    private static extern int LsaClose(IntPtr policyHandle);

    /// <summary>
    /// Field order and types mirror the native layouts; changing either breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LsaObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public int Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaUnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaTrustInformation
    {
        public LsaUnicodeString Name;
        public IntPtr Sid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaReferencedDomainList
    {
        public int Entries;
        public IntPtr Domains;
    }
}
