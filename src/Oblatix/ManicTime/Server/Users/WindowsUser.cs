/*
 * Represents a Windows account keyed by its SID string, with its account name as Username. Display
 * name and email are fetched lazily through an injected delegate, bounded by a caller-supplied
 * timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    public WindowsUser(string securityId, string username,
        Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public string UserType => "Windows";

    public string UserKey { get; }
    public string Username { get; }

    public string OriginalUsername { get; set; }
    public string DisplayName { get; set; }
    public string Domain { get; set; }
    public string PreferredDomain { get; set; }
    public string ObjectGuid { get; set; }
    public bool UpdateDisplayName { get; set; }
    public IDictionary<string, string> AdditionalData { get; set; }
    public string Password { get; set; }
    public bool IsValid { get; set; }

    private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

    public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Both sources are disposed on exit, so the linked token is valid only during this call.
        using var timeoutSource = new CancellationTokenSource(timeout);
        // The linked token cancels on either caller cancellation or timeout.
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        try
        {
            var details = await _getUserDetailsBySidAsync(UserKey, linkedSource.Token)
                .ConfigureAwait(false);

            if (details != null)
                return details;
        }
        catch (OperationCanceledException e) when (timeoutSource.IsCancellationRequested)
        {
            throw new UnhandledException("Getting user details timeout.", e);
        }

        // Reached when the delegate returns null, so callers always get an object, possibly with
        // null name and email.
        return new UserDetails(null, null);
    }

    public static WindowsUser Create(System.Security.Principal.WindowsIdentity windowsIdentity,
        Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
    {
        // A null identity and an identity without a SID, such as anonymous, are rejected
        // separately.
        if (windowsIdentity == null) throw new ArgumentNullException(nameof(windowsIdentity));
        if (windowsIdentity.User == null)
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

        // The SID string becomes UserKey, and the identity name becomes Username.
        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    }
}
