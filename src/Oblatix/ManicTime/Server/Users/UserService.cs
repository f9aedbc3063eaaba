/*
 * Manages server user records: it deletes a user and the data tied to that user, clears references
 * to removed users, refreshes details from Active Directory, renames users whose username and
 * domain collide, finds or creates users from login sources, and changes lock state, primary team
 * and passwords. Most paths read a user through IUserDatabase, change fields on the returned
 * ServerUser and write it back with UpdateAsync. Single-user get-or-create takes a per-username
 * async lock around a second lookup, and it calls itself again when the stored original username
 * differs from the source's. The batch variant matches all sources against one query and creates
 * the unmatched ones in one call.
 */
using Autofac.Core;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Always true for this implementation.
    /// </summary>
    public bool CanEditUsers => true;

    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    /// <summary>
    /// Shared by every call on this instance. GetOrCreateUserAsync keys it on the username, so only
    /// first-time creations for the same username wait on each other.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    private readonly TagCombinationListDatabase _tagCombinationListDatabase;

    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

    private readonly TimeProvider _timeProvider;

    private readonly LicenseService _licenseReader;

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        // Resolved from the service provider instead of being a constructor parameter.
        // GetRequiredService throws when LicenseService is not registered, so construction fails
        // in that case.
        _licenseReader = serviceProvider.GetRequiredService<LicenseService>();
    }

    /// <summary>
    /// Timelines for all users feed the screenshot time zone service, which needs them before the
    /// user row is gone; the user row is deleted last, after leave, notifications, screenshots, the
    /// user's custom work time and the user's own timelines.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(GetTimelinesOptions.AskForAllUsers(), cancellationToken);
        // Uses DateTimeZone.Unspecified when no global time zone is configured.
        var screenshotTimeZoneService = new ScreenshotTimeZoneService(timelines,
            _globalAppSettings.TimeZone ?? DateTimeZone.Unspecified,
            _logger);

        // The steps run one after another with no transaction in this method. An exception stops
        // the chain and leaves the earlier deletions in place along with the user row, because the
        // row is deleted last.
        await _leaveService.DeleteForUserAsync(userId, cancellationToken);
        await _notificationService.DeleteUserAsync(userId, cancellationToken);
        await _screenshotsDiagnosticsService.RecalculateDeletedUserScreenshotsAsync(userId, screenshotTimeZoneService, cancellationToken);
        await RemoveCustomWorkTimeForUserAsync(userId, cancellationToken);
        await DeleteTimelinesForUserAsync(userId, cancellationToken);
        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // Only the id list is used; the second tuple element is discarded. The same list goes to
        // all six stores in the fixed order below.
        var (deletedUserIds, _) = await _userDatabase.GetUserIdsToRemoveAsync(cancellationToken);

        await _leaveTypeDatabase.RemoveAllDeletedUserReferencesAsync(deletedUserIds, cancellationToken);
        await _leaveService.RemoveAllDeletedUserReferencesAsync(deletedUserIds, cancellationToken);
        await _annualLeaveDatabase.RemoveAllDeletedUserReferencesAsync(deletedUserIds, cancellationToken);
        await _notificationService.RemoveAllDeletedUserReferencesAsync(deletedUserIds, cancellationToken);
        await _tagCombinationListDatabase.RemoveAllDeletedUserReferencesAsync(deletedUserIds, cancellationToken);
        await _assignmentUpdaterFactory.RemoveAllDeletedUserReferencesAsync(deletedUserIds, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // One stopwatch covers the whole loop and is checked only after each user finishes. A
        // single slow lookup can therefore run past 50 seconds, and users after the break are not
        // processed in this call.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        foreach (var user in users)
        {
            try
            {
                PrincipalContext? principalContext = null;
                try
                {
                    if (user.Domain is not null)
                    {
                        // Binds to a server name made by appending a fixed suffix to the user's
                        // domain. The configured Active Directory credentials are used only on
                        // this branch.
                        principalContext = new PrincipalContext(ContextType.Domain,
                            user.Domain + ".domain.com",
                            user.Domain,
                            ContextOptions.ServerBind,
                            _globalAppSettings.AdUsername,
                            _globalAppSettings.AdPassword);
                    }
                    else
                    {
                        // With no domain stored on the user, the context targets the domain of the
                        // machine running the server under the process's own credentials.
                        principalContext = new PrincipalContext(ContextType.Domain);
                    }

                    // Disposes the context when the inner try block exits, including when one of
                    // the exceptions below is swallowed.
                    using var _ = principalContext;

                    // Distinct keeps the first pair seen for each SID, so the registered-group
                    // option of a later pair with the same SID is discarded.
                    var groupsPrincipals = _windowsUserFinder.GetGroups(principalContext, user.Username)
                        .Distinct(new CompareByObjectSid())
                        .Select(g => new
                        {
                            GroupPrincipal = g.principal,
                            g.registeredGroupOption
                        })
                        .ToList();

                    // Pairs with any other registered-group option are dropped at this point.
                    var registeredPrincipals = groupsPrincipals
                        .Where(x => x.registeredGroupOption == RegisteredGroupOption.InRegisteredGroup || x.registeredGroupOption == RegisteredGroupOption.NoRegisteredGroup)
                        .ToList();
                    // Together with the filter above: InRegisteredGroup entries stay for any
                    // principal type, but NoRegisteredGroup entries stay only when the principal
                    // is a UserPrincipal.
                    registeredPrincipals = registeredPrincipals
                            .Where(x => x.registeredGroupOption != RegisteredGroupOption.NoRegisteredGroup || x.GroupPrincipal is UserPrincipal)
                            .ToList();

                    // The pick follows the order GetGroups returned. When nothing is left,
                    // principal is null and the next line clears the stored ObjectSid.
                    var principal = registeredPrincipals.FirstOrDefault();

                    user.ObjectSid = principal?.GroupPrincipal.Sid.ToString();

                    // This method only ever sets IsValid to false; it never sets a user valid
                    // again.
                    if (principal?.registeredGroupOption == RegisteredGroupOption.NoRegisteredGroup)
                    {
                        user.IsValid = false;
                    }

                    // Fallback display name. For example, "Ana" and "Lee" give "Ana Lee". If both
                    // parts are null the result is a single space, because concatenation treats
                    // null as empty.
                    var displayName = user.FirstName + " " + user.LastName;

                    var foundUser = principal?.GroupPrincipal.UserPrincipal;
                    // Only when a user principal is found do the directory's email and display
                    // name replace the stored email and the fallback display name.
                    if (foundUser is not null)
                    {
                        user.Email = foundUser.EmailAddress;
                        displayName = foundUser.DisplayName;
                    }

                    // This is the only write in the loop. The ObjectSid, Email and IsValid changes
                    // made above reach the database through this call, which runs only when the
                    // display name differs.
                    if (displayName != user.DisplayName)
                    {
                        user.DisplayName = displayName;
                        await _userDatabase.UpdateAsync(user, cancellationToken);
                        _logger.LogInformation($"Updated display name for user '{user.Username}'");
                    }
                }
                catch (PrincipalServerDownException)
                {
                    // pass
                }
                catch (DirectoryOperationException e) when (e.Message.Contains("There is no such object on the server")) // Usually occurs when user does not exist on the domain.
                {
                    // pass
                }
            }
            catch(Exception ex) when (ex is not TaskCanceledException)
            {
                // Catches every failure for this user except cancellation, logs it and moves on to
                // the next user. TaskCanceledException propagates and ends the whole update.
                _logger.LogError(ex, "Failed to resolve active directory details for user '{username}'", user.Username);
            }

            if (sw.Elapsed > TimeSpan.FromSeconds(50))
            {
                _logger.LogInformation("Stopping active directory update: lasted for 50 seconds");
                break;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.ListAsync(cancellationToken);

        // Groups all users by username and domain using UsernameDomainComparer and keeps only keys
        // shared by two or more users.
        var duplicateUsernames =
            users.GroupBy(x => (x.Username, x.Domain), new UsernameDomainComparer())
                .Where(x => x.Count() > 1)
                .ToDictionary(x => x.Key, x => x.ToList(), new UsernameDomainComparer());

        var sortOrder = new UserDateCreatedComparer();
        foreach (var (duplicateUsername, duplicateUsers) in duplicateUsernames)
        {
            // By default the first user under UserDateCreatedComparer is chosen, but a user whose
            // name starts with "__" replaces that choice. Only this one user per group is renamed,
            // so in a group of three, two users still share the key afterwards.
            var serverUser = duplicateUsers.OrderBy(x => x, sortOrder).First();
            var serverUserWithDoubleUnderscore = duplicateUsers.FirstOrDefault(x => x.Username.StartsWith("__"));
            if (serverUserWithDoubleUnderscore is not null)
            {
                serverUser = serverUserWithDoubleUnderscore;
            }
            users.Remove(serverUser);
            // Keeps the text after the last backslash. For example, "dom\ana" becomes "ana", and a
            // name without a backslash stays as it is.
            var adUsername = duplicateUsername.Username.Contains(@"\") ? duplicateUsername.Username.Split(@"\").Last() : duplicateUsername.Username;
            string? sid = null;
            try
            {
                // The SID lookup tries the suffixed server name first and the bare domain second,
                // each time with the full stored username, which may include a backslash.
                sid = _windowsUserFinder.GetUserSid(duplicateUsername.Domain + ".domain.com", duplicateUsername.Domain, duplicateUsername.Username) ??
                      _windowsUserFinder.GetUserSid(duplicateUsername.Domain, duplicateUsername.Domain, duplicateUsername.Username);
                if (sid is null)
                {
                    // With no SID found, the stored username is wrapped and tagged with the id.
                    // For example, "ana" with id 42 becomes "_ana_42".
                    serverUser.Username = "_" + serverUser.Username + "_" + serverUser.Id;
                    await _userDatabase.UpdateAsync(serverUser, cancellationToken);
                }
                else
                {
                    // The id check is textual. "ana" with id 42 becomes "ana_42", "ana_42" stays
                    // as it is, and "ana142" also stays because it already ends in "42".
                    serverUser.Username = adUsername.EndsWith(serverUser.Id.ToString())
                        ? adUsername
                        : (adUsername + "_" + serverUser.Id);
                    serverUser.ObjectSid = sid;
                    // The user is marked invalid when the stored domain text does not appear
                    // inside the SID string.
                    if (serverUser.Domain is not null && !sid.Contains(serverUser.Domain))
                    {
                        serverUser.IsValid = false;
                    }

                    await _userDatabase.UpdateAsync(serverUser, cancellationToken);
                }
            }
            catch (Exception ex) when (ex is not TaskCanceledException)
            {
                // On a lookup failure the user gets the same rename as on the found-SID path, but
                // ObjectSid and IsValid are left unchanged. Cancellation is not caught.
                _logger.LogWarning(ex, "Failed to resolve user for duplicate for display name change '{username}'", duplicateUsername.Username);

                serverUser.Username = adUsername.EndsWith(serverUser.Id.ToString()) ? adUsername : (adUsername + "_" + serverUser.Id);
                await _userDatabase.UpdateAsync(serverUser, cancellationToken);
            }
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var sources = userSources.ToList();

        // An empty input returns an empty array without touching the database.
        if (sources.Count == 0)
        {
            return [];
        }

        if (sources.Count == 1)
        {
            // A single source goes through the locked single-user path. Any failure except
            // cancellation is logged at debug level and turns into an empty result, so callers
            // cannot tell a failure apart from "no users".
            try
            {
                var user = await GetOrCreateUserAsync(sources[0], cancellationToken);
                return [user.User];
            }
            catch (Exception ex) when (ex is not TaskCanceledException)
            {
                _logger.LogDebug(ex, "Failed to get user from GetOrCreateUsersAsync");
                return [];
            }
        }

        // The result holds matched users in source order, followed by all newly created users.
        var usersResult = new List<ServerUser>(sources.Count);

        // One case-sensitive query covers every source. Username and original-username lists are
        // deduplicated with CompareUsername, and null original usernames are removed after that
        // deduplication.
        var foundUsers = await _userDatabase.ListManicTimeUsersAsync(
            new ListUsersOptions(ColumnsUsedBySearch.Username | ColumnsUsedBySearch.OriginalUsername,
                CaseSensitive: true),
            new SearchOption(sources.Select(x => x.Username).Distinct(new CompareUsername()).ToArray()),
            new SearchOption(sources.Select(x => x.OriginalUsername).Distinct(new CompareUsername()).Where(x => x is not null).ToArray()!),
            cancellationToken: cancellationToken);

        // This dictionary is passed to every domain comparison in the loop. The finally block
        // disposes whatever handles it holds, even when the loop or the batch create throws.
        var windowsSidLookup = new Dictionary<string, System.Runtime.InteropServices.SafeHandle>();

        try
        {
            List<IUserSource> usersForCreation = [];

            foreach (var source in sources)
            {
                // Matching by username takes precedence; the original username is only tried when
                // no username match exists, and a null original username matches nothing.
                var foundUser = foundUsers.FirstOrDefault(x => CompareUsername.AreSameUsername(x.Username, source.Username));
                if (foundUser is null)
                {
                    foundUser = foundUsers.FirstOrDefault(x => source.OriginalUsername is not null && CompareUsername.AreSameUsername(x.OriginalUsername, source.OriginalUsername));
                }

                if (foundUser is null)
                {
                    // Unmatched sources are only collected here and created together after the
                    // loop. This path does not take _getOrCreateUserLock.
                    usersForCreation.Add(source);
                }
                else
                {
                    if (source.UpdateDisplayName)
                    {
                        // This changes the caller's source object. A missing display name falls
                        // back to the original username.
                        source.DisplayName ??= source.OriginalUsername;

                        // When the preferred domain and the login domain do not compare as the
                        // same, the plain username replaces the display name.
                        if (!WindowsDomainComparer.AreSameExceptForSidText(source.PreferredDomain, source.Domain, windowsSidLookup))
                        {
                            source.DisplayName = source.Username;
                        }

                        // An update happens when the display name differs (case-sensitive), when
                        // the two source domains differ, or when the preferred domain differs
                        // case-insensitively from the stored domain.
                        if (!string.Equals(source.DisplayName, foundUser.User.DisplayName, StringComparison.InvariantCulture)
                            || !WindowsDomainComparer.AreSameExceptForSidText(source.PreferredDomain, source.Domain, windowsSidLookup)             
                            || (source.PreferredDomain is not null 
                                && source.PreferredDomain.ToLowerInvariant() != foundUser.User.Domain?.ToLowerInvariant()))
                        {
                            foundUser.User.DisplayName = source.DisplayName;
                            // IsValid follows the domain comparison, so matching domains make the
                            // user valid again. The stored domain then becomes the preferred
                            // domain, or the login domain when there is none.
                            foundUser.User.IsValid = WindowsDomainComparer.AreSameExceptForSidText(source.PreferredDomain, source.Domain, windowsSidLookup);
                            foundUser.User.Domain = source.PreferredDomain ?? source.Domain;
                            usersResult.Add(await _userDatabase.UpdateAsync(foundUser.User, cancellationToken));
                            // Skips the Add below so the updated user is not added twice.
                            continue;
                        }
                    }

                    usersResult.Add(foundUser.User);
                }
            }

            // Created users are appended after all matched users, whatever their position in the
            // input.
            var createdUsers = await _userDatabase.CreateManyAsync(usersForCreation, cancellationToken: cancellationToken);
            usersResult.AddRange(createdUsers);
        }
        finally
        {
            foreach (var safeHandle in windowsSidLookup.Values)
            {
                safeHandle.Dispose();
            }
        }

        return usersResult.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Both flags are read before PreferredDomain may be filled below. An ObjectGuid therefore
        // counts only when the caller supplied a preferred domain itself.
        var hasDomain = !string.IsNullOrWhiteSpace(userSource.PreferredDomain);
        var hasLdapPrincipalName = !string.IsNullOrWhiteSpace(userSource.ObjectGuid) && hasDomain;

        if (!hasDomain)
        {
            // Changes the caller's object, so every later comparison and every recursive call sees
            // the login domain as the preferred domain.
            userSource.PreferredDomain = userSource.Domain;
        }

        // This first lookup runs outside the lock, so callers for users that already exist never
        // wait on it.
        var existingUser = await GetAsync(userSource, cancellationToken);
        GetOrCreateUserResult? userData = existingUser is null ? null : GetOrCreateUserResult.Create(existingUser);

        if (userData is null)
        {
            // The lock is keyed on the username, so concurrent first logins for the same username
            // serialize here; the second GetAsync inside the lock returns the user the first caller
            // created instead of creating a duplicate.
            using (await _getOrCreateUserLock.LockAsync(userSource.Username, cancellationToken))
            {
                existingUser = await GetAsync(userSource, cancellationToken);
                userData = existingUser is null ? null : GetOrCreateUserResult.Create(existingUser);

                if (userData is null)
                {
                    var user = await _userDatabase.CreateAsync(userSource, cancellationToken: cancellationToken);
                    // A domain whose text is a SID marks the new user invalid.
                    if (!string.IsNullOrWhiteSpace(userSource.Domain) && WindowsSecurity.IsSid(userSource.Domain))
                    {
                        user.IsValid = false;
                    }

                    // The new-user path does not fall back to the original username. Only a domain
                    // mismatch replaces the display name, here with the username.
                    if (userSource.UpdateDisplayName)
                    {
                        if (!WindowsDomainComparer.AreSameExceptForSidText(userSource.PreferredDomain, userSource.Domain))
                        {
                            userSource.DisplayName = userSource.Username;
                            user.DisplayName = userSource.Username;
                        }
                    }

                    // Serializes the source's additional data to JSON and replaces whatever
                    // CreateAsync stored.
                    if (userSource.AdditionalData is not null)
                    {
                        user.AdditionalData = JsonSerializer.Serialize(userSource.AdditionalData);
                    }

                    // One write persists all the adjustments above. The return that follows skips
                    // the ObjectGuid handling and the original-username check further down.
                    await _userDatabase.UpdateAsync(user, cancellationToken);

                    return GetOrCreateUserResult.Create(user, IsCreated: true);
                }
                else
                {
                    // Another caller created the user while this one waited for the lock. The
                    // display name is refreshed by the same rules as the unlocked path, but
                    // additional data is not merged on this branch.
                    if (userSource.UpdateDisplayName)
                    {
                        userSource.DisplayName ??= userSource.OriginalUsername;

                        if (!WindowsDomainComparer.AreSameExceptForSidText(userSource.PreferredDomain, userSource.Domain))
                        {
                            userSource.DisplayName = userSource.Username;
                        }

                        if (!string.Equals(userSource.DisplayName, userData.User.DisplayName, StringComparison.InvariantCulture)
                            || !WindowsDomainComparer.AreSameExceptForSidText(userSource.PreferredDomain, userSource.Domain)
                            || (userSource.PreferredDomain is not null 
                                && userSource.PreferredDomain.ToLowerInvariant() != userData.User.Domain?.ToLowerInvariant()))
                        {
                            var user = userData.User;
                            user.DisplayName = userSource.DisplayName;
                            user.IsValid = WindowsDomainComparer.AreSameExceptForSidText(userSource.PreferredDomain, userSource.Domain);
                            user.Domain = userSource.PreferredDomain ?? userSource.Domain;
                            // The result now holds the user returned by the update rather than the
                            // object that was modified.
                            userData = GetOrCreateUserResult.Create(await _userDatabase.UpdateAsync(user, cancellationToken));
                        }
                    }
                }
            }
        }
        else
        {
            if (userSource.UpdateDisplayName)
            {
                // Same display-name rules as the batch path: original username as the default,
                // username on a domain mismatch, and a write only when a field would change.
                userSource.DisplayName ??= userSource.OriginalUsername;

                if (!WindowsDomainComparer.AreSameExceptForSidText(userSource.PreferredDomain, userSource.Domain))
                {
                    userSource.DisplayName = userSource.Username;
                }

                if (!string.Equals(userSource.DisplayName, userData.User.DisplayName, StringComparison.InvariantCulture)
                    || !WindowsDomainComparer.AreSameExceptForSidText(userSource.PreferredDomain, userSource.Domain)
                    || (userSource.PreferredDomain is not null  && userSource.PreferredDomain.ToLowerInvariant() != userData.User.Domain?.ToLowerInvariant()))
                {
                    var user = userData.User;
                    user.DisplayName = userSource.DisplayName;
                    user.IsValid = WindowsDomainComparer.AreSameExceptForSidText(userSource.PreferredDomain, userSource.Domain);
                    user.Domain = userSource.PreferredDomain ?? userSource.Domain;
                    userData = GetOrCreateUserResult.Create(await _userDatabase.UpdateAsync(user, cancellationToken));
                }
            }

            // Only writes when a key or value is not found in the stored additional data text, or
            // there is none; an empty dictionary never triggers an update.
            if (userSource.AdditionalData is not null && userSource.AdditionalData.Count > 0
                && userSource.AdditionalData.Any(x =>
                    userData.User.AdditionalData?.Contains(x.Key) != true
                    || userData.User.AdditionalData?.Contains(x.Value) != true))
            {
                var user = userData.User;
                // Once any pair is missing, every pair is written back through SetKeyValue, and
                // the whole set is stored with one update.
                foreach (var kvp in userSource.AdditionalData)
                {
                    user.AdditionalData = user.AdditionalData.SetKeyValue(kvp.Key, kvp.Value);
                }

                await _userDatabase.UpdateAsync(user, cancellationToken);
            }
        }

        // These domain and validity changes stay in memory. They are persisted only by the update
        // below when the ObjectSid also changes.
        if (hasLdapPrincipalName && !string.IsNullOrEmpty(userSource.Domain))
        {
            var user = userData.User;
            if (user.Domain?.ToLower() != userSource.PreferredDomain?.ToLower())
            {
                user.Domain = userSource.Domain;
                user.IsValid = true;
            }
        }

        if (hasLdapPrincipalName)
        {
            // The source's ObjectGuid is stored in the ObjectSid field, and the user is written
            // only when the two differ.
            if (userData.User.ObjectSid != userSource.ObjectGuid)
            {
                var user = userData.User;
                user.ObjectSid = userSource.ObjectGuid;
                await _userDatabase.UpdateAsync(user, cancellationToken);
            }
        }

        // Just in case if user with same Id was picked up
        if (CompareUsername.AreSameUsername(userData.User.OriginalUsername, userSource.OriginalUsername))
        {
            // Returns once the found user's original username matches the source's.
            return userData;
        }

        // The retry takes the stored original username, also as display name where the source's
        // stood there, so the next pass does not treat the mismatch as a display name change; the
        // recursion ends once the found user's original username matches the source.
        userSource.DisplayName = userSource.DisplayName == userSource.OriginalUsername ? userData.User.OriginalUsername : userSource.DisplayName;
        userSource.OriginalUsername = userData.User.OriginalUsername;
        return await GetOrCreateUserAsync(userSource, cancellationToken);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Searches both the username and original-username columns with the source's values in a
        // single query.
        var users = await _userDatabase.ListManicTimeUsersAsync(new ListUsersOptions(ColumnsUsedBySearch.Username | ColumnsUsedBySearch.OriginalUsername, true),
            new SearchOption(userSource.Username),
            new SearchOption(userSource.OriginalUsername),
            cancellationToken: cancellationToken);

        // The first returned row that matches either name wins. Here the row order decides,
        // whereas the batch path prefers a username match over an original-username match.
        var user = users.FirstOrDefault(x => CompareUsername.AreSameUsername(x.Username, userSource.Username)
                                             || CompareUsername.AreSameUsername(x.OriginalUsername, userSource.OriginalUsername));
        return user?.User;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        // The existence check covers both the username and the original username before any insert
        // is tried.
        var userExists = await _userDatabase.ExistsUserAsync(manicTimeUser.Username, cancellationToken, manicTimeUser.OriginalUsername);
        if (userExists)
        {
            throw new LocalDataException(
                $"Cannot create user {manicTimeUser.Username} because this user already exists. Please contact your system administrator.");
        }

        var user = new ManicTimeUser(manicTimeUser.Username, manicTimeUser.PreferredDomain ?? manicTimeUser.Domain, manicTimeUser.IsValid)
        {
            OriginalUsername = manicTimeUser.OriginalUsername,
            ObjectSid = manicTimeUser.ObjectGuid,
            DisplayName = manicTimeUser.DisplayName,
            AdditionalData = JsonSerializer.Serialize(manicTimeUser.AdditionalData)
        };

        try
        {
            return await _userDatabase.CreateAsync(manicTimeUser, cancellationToken: cancellationToken);
        }
        catch (SqlException e) when (e.Number is 2601 or 2627)
        {
            // A case-sensitive lookup by username decides which of the two LocalDataException
            // messages is thrown.
            var existingUser =
                await _userDatabase.GetManicTimeUserAsync(user.Username, new ListUsersOptions(CaseSensitive: true), cancellationToken);
            if (existingUser is not null)
            {
                _logger.LogError(e, "Cannot create user {manicTimeUser.Username} because this user already exists. Please contact your system administrator.",
                    manicTimeUser.Username);
                throw new LocalDataException(
                    $"Cannot create user {manicTimeUser.Username} because this user already exists. Please contact your system administrator.");
            }

            _logger.LogWarning(e, "User {manicTimeUser.Username} already exists in the database, but also exists and not not exists...", manicTimeUser.Username);
            throw new LocalDataException(
                $"Something is wrong with user {manicTimeUser.Username}, please contact your system administrator.");
        }
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // Looks the user up by username only, and throws when no user matches.
        var databaseUser = await _userDatabase.GetManicTimeUserAsync(user.Username, cancellationToken: cancellationToken);
        if (databaseUser == null)
        {
            throw new LocalDataException($"Cannot unlock user {user.Username}, this user does not exists.");
        }

        // Passes no bad logins and says the user is expected to be locked beforehand. A null
        // result from the database becomes a LocalDataException.
        var result = await _userDatabase.UpdateIsLockedAsync(databaseUser.Id, false, Enumerable.Empty<BadUserLogin>(), userIsLockedBefore: true, cancellationToken: cancellationToken);

        if (result == null)
        {
            _logger.LogWarning("Failed to unlock user");
            throw new LocalDataException($"Failed to unlock user {user.Username}");
        }

        return result;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var databaseUser = await _userDatabase.GetManicTimeUserAsync(user.Username, cancellationToken: cancellationToken);
        if (databaseUser == null)
        {
            throw new LocalDataException($"Cannot lock user {user.Username}, this user does not exists.");
        }

        // Mirrors UnlockUserAsync: the user is expected to be unlocked beforehand, and a null
        // result is turned into an exception.
        var result = await _userDatabase.UpdateIsLockedAsync(databaseUser.Id, true, Enumerable.Empty<BadUserLogin>(), userIsLockedBefore: false, cancellationToken: cancellationToken);
        if (result == null)
        {
            _logger.LogWarning("Failed to lock user");
            throw new LocalDataException($"Failed to lock user {user.Username}");
        }

        return result;
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        // A missing user id throws ArgumentOutOfRangeException rather than LocalDataException.
        var user = await _userDatabase.GetAsync(userId, cancellationToken);
        if (user == null)
        {
            throw new ArgumentOutOfRangeException(nameof(userId), $"User with id {userId} does not exists");
        }

        // The team id is stored as given, and null clears the primary team. This method does not
        // check the id against any team.
        user.PrimaryTeamId = primaryTeamId;
        return await _userDatabase.UpdateAsync(user, cancellationToken);
    }

    /// <summary>
    /// With a reset secret, stores the encrypted secret and its date as a reset request (null for
    /// an unknown or locked user); without one, clears the password.
    /// </summary>
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret))
        {
            // A reset secret without a reset date is rejected.
            if (manicTimeUser.PasswordResetDate == null)
                throw new ArgumentException("ForgetPassword arguments are missing.");

            // Looks the user up by user type and key. SingleOrDefault throws when more than one
            // row matches.
            var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // A non-empty LockSecret counts as locked, and no reset request is stored for that
            // user.
            if (existingUser == null || !string.IsNullOrEmpty(existingUser.LockSecret))
                return null;

            // The secret is encrypted with TripleDesCipher before being stored with the reset
            // date.
            var userWithResetRequest = existingUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
            return await _userDatabase.SaveAsync(userWithResetRequest, cancellationToken).ConfigureAwait(false);
        }

        var user = await _userDatabase.GetManicTimeUserAsync(manicTimeUser.Username, cancellationToken: cancellationToken);
        if (user == null)
        {
            throw new LocalDataException($"Cannot forget password for user {manicTimeUser.Username}, this user does not exists.");
        }

        // Without a reset secret, the password is set to null with the override flag, and a null
        // database result is turned into an exception.
        var result = await _userDatabase.UpdatePasswordAsync(user.Id, null, overridePasswordIfNotNull: true, cancellationToken);
        if (result == null)
        {
            _logger.LogWarning("Failed to forget password for use");
            throw new LocalDataException($"Failed to forget password for user {manicTimeUser.Username}");
        }

        return result;
    }
}

/// <summary>
/// Treats two principal and option pairs as equal when their principals' SIDs are equal, ignoring
/// the option. The hash uses only the SID so it stays consistent with Equals, which lets Distinct
/// keep one entry per SID.
/// </summary>
file class CompareByObjectSid : IEqualityComparer<(IPrincipal principal, RegisteredGroupOption registeredGroupOption)>
{
    public bool Equals((IPrincipal principal, RegisteredGroupOption registeredGroupOption) x, (IPrincipal principal, RegisteredGroupOption registeredGroupOption) y)
    {
        return x.principal.Sid.Equals(y.principal.Sid);
    }

    public int GetHashCode((IPrincipal principal, RegisteredGroupOption registeredGroupOption) obj)
    {
        return obj.principal.Sid.GetHashCode();
    }
}
