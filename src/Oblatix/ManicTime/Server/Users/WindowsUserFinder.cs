using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;
using ContextType = System.DirectoryServices.AccountManagement.ContextType;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public WindowsUser Find(string username)
    {
        // A bare name gets the machine's NetBIOS domain prefixed, so "name" becomes "DOMAIN\name";
        // "DOMAIN\name" and "name@domain" forms pass unchanged.
        var windowsUsername = username.Contains('\\') || username.Contains('@')
            ? username
            : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;

        var account = new NTAccount(windowsUsername);

        try
        {
            // An unknown or untranslatable account raises a SystemException here and yields null.
            return FindByIdentityReference(account.Translate(typeof(SecurityIdentifier)));
        }
        catch (SystemException)
        {
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public WindowsUser FindBySecurityId(string securityIdentifier)
    {
        // The SecurityIdentifier constructor throws on a malformed string, and that exception
        // reaches the caller.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // Directory lookups block, so they run on the thread pool. Cancellation is checked only
        // between lookups; a lookup already running is not interrupted.
        return Task.Run(() =>
        {
            try
            {
                // We need to try to find user both in LOCAL and DOMAIN SAM-account databases.
                // This is needed, because no-one knows what users will be using app in the future.
                // Either local user or domain user - so we try to find any of them.
                // If some SAM-account database doesn't exist on computer (eg. SAM-account "DOMAIN"
                // is not accessible when user is not logged into domain), we just get null as result.
                foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain })
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var details = GetUserDetails(securityIdentifier, contextType);

                    cancellationToken.ThrowIfCancellationRequested();

                    // A principal without a name counts as not found, and the next context is
                    // tried.
                    if (details?.Name != null)
                        return details;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The cancellation thrown in the loop passes on to the caller.
                ApplicationLog.WriteError(e);
            }

            return null;
        }, cancellationToken);
    }

    /// <summary>
    /// The user once for each of its groups in the context, or once as in no group when it is in
    /// none; nothing when the user is not found.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public IEnumerable<(IPrincipal principal, RegisteredGroupOption registeredGroupOption)> GetGroups(PrincipalContext principalContext, string username)
    {
        var user = DirectoryUserPrincipal.Find(principalContext, username);
        if (user == null)
            return [];

        var groups = user.GetGroups()
            .Select(_ => ((IPrincipal)user, RegisteredGroupOption.InRegisteredGroup))
            .ToList();

        return groups.Count > 0 ? groups : [(user, RegisteredGroupOption.NoRegisteredGroup)];
    }

    /// <summary>
    /// The SID of domain\username on the given directory server; null when the user is not found
    /// or the server cannot be reached.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public string GetUserSid(string server, string domain, string username)
    {
        var name = username.Contains('\\') ? username.Split('\\').Last() : username;
        try
        {
            using var context = new PrincipalContext(ContextType.Domain, server);
            using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, domain + "\\" + name);
            return user?.Sid?.ToString();
        }
        catch (PrincipalServerDownException)
        {
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType)
    {
        try
        {
            // Creating a Domain context fails when the machine has no reachable domain; that is
            // logged and gives null.
            using var context = new PrincipalContext(contextType);

            using var userPrincipal = UserPrincipal.FindByIdentity(context, securityIdentifier);

            if (userPrincipal != null)
            {
                // DisplayName falls back to the account name; EmailAddress may be null.
                return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        return null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            // Only IdentityNotMappedException is turned into null; other translation failures
            // propagate.
            var account = identityReference.Translate(typeof(NTAccount));

            // Details for this user are fetched later through this finder's GetUserDetailsAsync.
            return new WindowsUser(identityReference.ToString(), account.Value, GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
