using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The composition root: one Autofac container for the server; the web host resolves from a child
/// scope of it.
/// </summary>
public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, ServerRuntimeContext runtimeContext)
    {
        return new AutofacConfigurator(appSettings, startupArguments, runtimeContext);
    }
}

/// <summary>
/// Each Configure call builds a new container from the same settings, arguments and context.
/// </summary>
public class AutofacConfigurator
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ServerStartupArguments _startupArguments;
    private readonly ServerRuntimeContext _runtimeContext;

    public AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments, ServerRuntimeContext runtimeContext)
    {
        _appSettings = appSettings;
        _startupArguments = startupArguments;
        _runtimeContext = runtimeContext;
    }

    public IServiceProvider Configure()
    {
        var services = new ServiceCollection();
        // Added to the service collection before Populate, so Autofac also serves ILogger<T>.
        services.AddLogging();
        // A factory rather than a provider registration: the web host's child scope would see a
        // registered provider as well as its own and write each line twice.
        if (Shared.Logging.ApplicationLog.Writer != null)
            services.AddSingleton(LoggerFactory.Create(logging => logging.AddProvider(Shared.Logging.ApplicationLog.Writer)));
        var builder = new ContainerBuilder();
        // Populate runs first, so the Autofac registrations below override any matching ones from
        // the service collection. With Autofac, the last registration wins.
        builder.Populate(services);
        builder.RegisterInstance(_appSettings);
        builder.RegisterInstance(_startupArguments);
        builder.RegisterInstance(_runtimeContext);
        // Registered as an instance, so every consumer shares the same system clock.
        builder.RegisterInstance(TimeProvider.System);

        // Host and start
        builder.RegisterType<Web.KestrelWebHost>().As<Web.IWebHost>().SingleInstance();
        builder.RegisterType<Shared.StartupServices.StartupServiceController>().SingleInstance();
        // There are several IStartupService registrations. Resolving the collection yields all of
        // them in registration order.
        builder.RegisterType<Shared.StartupServices.StorageConfigurationStartupService>().As<Shared.StartupServices.IStartupService>().SingleInstance();
        ActiveDirectory.ActiveDirectoryConfigurationExtensions.RegisterActiveDirectory(builder);

        // Settings and storage
        builder.RegisterType<Oblatix.ManicTime.Shared.DocumentDb.DocumentDatabase>().SingleInstance();
        // Not SingleInstance, so each resolve takes a fresh snapshot and later settings changes
        // are seen.
        builder.Register(c => _appSettings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();

        // Sign-in, permissions, UI requests
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        builder.RegisterType<Security.PasswordHasher>().SingleInstance();
        builder.RegisterType<Security.TokenGenerator>().SingleInstance();
        builder.RegisterType<Security.ServerRoles.ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<Security.HttpAuthorizationTokenAccessor>().As<Shared.Security.IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterType<Security.HttpUserAccessor>().As<Shared.Users.IUserAccessor>().SingleInstance();
        builder.RegisterType<Shared.Mediator.RequestTypeCache>().SingleInstance();
        builder.RegisterType<Security.AdministratorStartupService>().As<Shared.StartupServices.IStartupService>().SingleInstance();

        // Licensing and web categorisation keys
        builder.RegisterModule<LicensingModule>();
        builder.RegisterType<LicenseService>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
        builder.RegisterType<ApiKeyDeriver>().SingleInstance();
        builder.RegisterType<ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider.CloudWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<HashedWebCatApiKeyProvider>().SingleInstance();
        // Chosen at each resolve from the current multitenancy setting. Both providers are
        // singletons, so the choice only picks which one is returned.
        builder.Register<ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider.IWebCatApiKeyProvider>(c => c.Resolve<GlobalAppSettings>().GetSnapshot().MultitenancyEnabled()
            ? c.Resolve<ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider.CloudWebCatApiKeyProvider>()
            : c.Resolve<HashedWebCatApiKeyProvider>());

        // Users
        builder.RegisterType<Users.UserService>().AsSelf().As<Users.IUserService>().SingleInstance();
        builder.RegisterType<Users.UserDatabase>().As<Shared.Users.IUserDatabase>().SingleInstance();
        builder.RegisterType<Users.WindowsUserFinder>().As<Users.IWindowsUserFinder>().SingleInstance();
        // No lifetime is given, so each resolve gets a new instance.
        builder.RegisterType<Users.Filtering.VisibleUsersChecker>();
        builder.RegisterType<Shared.Multitenancy.MultitenancySettings>().As<Shared.Multitenancy.IMultitenancySettings>().SingleInstance();
        builder.RegisterType<Shared.UserContextScopeFactory>().As<Shared.IUserContextScopeFactory>().SingleInstance();

        // Teams, timelines and the user-data stores
        PrimaryTeams.PrimaryTeamsConfigurationExtensions.RegisterPrimaryTeams(builder);
        builder.RegisterType<PrimaryTeams.PrimaryTeamsStartupService>().As<Shared.StartupServices.IStartupService>().SingleInstance();
        builder.RegisterModule<Controllers.WebSite.Admin.Settings.MyTimelines.MyTimelinesModule>();
        // One instance serves both as TeamDatabase and as the source of TeamSaved notifications.
        builder.RegisterType<Shared.Teams.TeamDatabase>().AsSelf().As<IObservable<Shared.Teams.TeamSaved>>().SingleInstance();
        // No lifetime is given, so each resolve gets a new instance.
        builder.RegisterType<Shared.Teams.TeamMembersChecker>();
        builder.RegisterType<Shared.Timelines.TimelineService>().As<Shared.Timelines.ITimelineService>().SingleInstance();
        builder.RegisterType<Shared.ServerTagging.ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<Shared.Tagging.TagImportService>().SingleInstance();
        builder.RegisterType<Shared.Timelines.Locking.TimelineLockService>().SingleInstance();
        builder.RegisterType<LeaveOfAbsence.LeaveService>().SingleInstance();
        builder.RegisterType<LeaveOfAbsence.LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<LeaveOfAbsence.AllowedLeaves.AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<Notifications.NotificationService>().SingleInstance();
        builder.RegisterType<Plugins.TagCombinationsStore.TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<Shared.ProductivityAndCategories.Settings.AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<Screenshots.ScreenshotsDiagnosticsService>().SingleInstance();

        return new AutofacServiceProvider(builder.Build());
    }
}
