/*
 * Starts and stops the server and, on Windows, runs that lifecycle as a service. Initialize runs
 * once. It sets the working directory, creates the data and log directories, builds the dependency
 * container and starts the startup services. It then initializes the web host, optionally starts
 * it, and returns its URL. Stop runs its teardown steps in order: stop the web host, dispose it,
 * stop the startup services, then stop the profiler. Each step is guarded, so one failure does not
 * skip the rest. The service runs Start on a background task and cancels its token before calling
 * Stop.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell;

public class WebHostController
{
    private readonly GlobalAppSettings _appSettings;
    private readonly FileLoggerWriter _fileLoggerWriter;
    private readonly Func<TimeSpan> _getAppTime;
    private readonly ServerRuntimeContext _runtimeContext;
    /// <summary>
    /// Set by Initialize; once it is non-null, a second Initialize call throws.
    /// </summary>
    private IServiceProvider? _serviceProvider;
    /// <summary>
    /// Null before Initialize reaches it and after Stop disposes it; Stop uses this to choose
    /// between logging the reason and stopping the host.
    /// </summary>
    private IWebHost? _webHost;
    private StartupServiceController? _startupServiceController;

    public WebHostController(
        GlobalAppSettings appSettings,
        FileLoggerWriter fileLoggerWriter,
        Func<TimeSpan> getAppTime,
        ServerRuntimeContext runtimeContext)
    {
        _appSettings = appSettings;
        _fileLoggerWriter = fileLoggerWriter;
        _getAppTime = getAppTime;
        _runtimeContext = runtimeContext;
    }

    public void Stop(string reason)
    {
        try
        {
            using (Profiler.NewTask("WebHostController.Stop"))
            {
                ExecuteAndLogError(() =>
                {
                    if (_webHost == null)
                        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                    else
                        _webHost.Stop(reason);
                });

                ExecuteAndLogError(() =>
                {
                    // The field is cleared only when the host is disposable; a host that is not
                    // disposable stays referenced.
                    if (_webHost is IDisposable d)
                    {
                        d.Dispose();
                        _webHost = null;
                    }
                });

                ExecuteAndLogError(() =>
                {
                    // Services get a one-minute stop timeout, while the token ends the wait after
                    // three minutes. A cancelled wait throws, and ExecuteAndLogError logs it. If
                    // Initialize never set the controller, the whole call chain is skipped.
                    var cts = new CancellationTokenSource();
                    cts.CancelAfter(TimeSpan.FromMinutes(3));
                    _startupServiceController?.StopAllServicesAsync(
                        TimeSpan.FromMinutes(1),
                        cts.Token).Wait(cts.Token);
                });
            }

            // Runs after the profiling task scope has been disposed.
            ExecuteAndLogError(() => { ProfilerController.Stop(_getAppTime); });
        }
        finally
        {
            // The stopped message is printed even if something before it throws.
            ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
        }
    }

    /// <summary>
    /// Logs any exception instead of rethrowing, so later teardown steps still run.
    /// </summary>
    private void ExecuteAndLogError(Action a)
    {
        try
        {
            a();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    /// <summary>
    /// Starts the server as the console start does, from the program's command line.
    /// </summary>
    public void Start(CancellationToken cancellationToken)
    {
        // Cancellation is checked only here; once Initialize begins, it runs to completion.
        cancellationToken.ThrowIfCancellationRequested();
        // The first command-line element is skipped before parsing. No extra controller assemblies
        // are passed, and the host is asked to start.
        Initialize<Startup>(Program.ParseArguments(Environment.GetCommandLineArgs().Skip(1).ToArray()), Array.Empty<Assembly>(), start: true);
    }

    public string? Initialize<TStartup>(
        ServerStartupArguments startupArguments,
        Assembly[] additionalControllerAssemblies,
        bool start)
        where TStartup : class
    {
        if (_serviceProvider != null)
            throw new InvalidOperationException("Already initialized.");

        // From here on, relative paths resolve against the main assembly's folder.
        Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location)!);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            WindowsServiceHelper.Initialize(_appSettings);

        FileServer.Initialize(_appSettings);

        var snapshot = _appSettings.GetSnapshot();

        EnsureDirectoryExists(snapshot.DataDir());
        EnsureDirectoryExists(snapshot.LogsDir());

        try
        {
            Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");

            StorageConfigurationStartupService.DefaultProviderName = "SQLite";
            ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

            var factory = AutofacConfiguratorFactory.Create(_appSettings, startupArguments, _runtimeContext);
            _serviceProvider = factory.Configure();
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            // Startup services are started with no cancellation and awaited synchronously before
            // the web host is fetched.
            _startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();

            _webHost = _serviceProvider.GetRequiredService<IWebHost>();
            _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
            // With start false, the host's Start is never called, because the && short-circuits,
            // and null is returned. With start true, the URL is returned only if Start reports
            // success.
            return start && _webHost.Start()
                ? _webHost.Url
                : null;
        }
        finally
        {
            // These diagnostics are logged whether initialization succeeded or threw.
            ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
            ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

            // The minimum date is logged in invariant yyyy-MM-dd form, and only when one is
            // configured.
            var minDate = snapshot.MinActivityDate();
            if (minDate.HasValue)
            {
                ApplicationLog.WriteInfo(
                    "Minimum activity date: {0}",
                    minDate.Value.ToString("yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Only writes the stop log entry; it does not stop the host or the services.
    /// </summary>
    public void Shutdown()
    {
        ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
    }

    /// <summary>
    /// Creates the directory only when it is missing and announces this on the console.
    /// </summary>
    private static void EnsureDirectoryExists(string dir)
    {
        if (!Directory.Exists(dir))
        {
            Console.WriteLine("Creating directory: {0}", dir);
            Directory.CreateDirectory(dir);
        }
    }
}

[SupportedOSPlatform("windows")]
public class WebHostService : ServiceBase
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly WebHostController _webHostController;

    public WebHostService(WebHostController webHostController)
    {
        _webHostController = webHostController;
        ServiceName = WindowsServiceHelper.ServiceName;
    }

    protected override void OnStart(string[] args)
    {
        // Startup runs on a thread-pool task, so OnStart returns without waiting. Failures are
        // logged instead of reaching the service manager.
        Task.Run(() =>
        {
            try
            {
                _webHostController.Start(_cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                LogError(e);
            }
        });
    }

    protected override void OnStop()
    {
        try
        {
            // Cancelling first stops a Start that has not yet passed its check. Stop then runs
            // either way.
            _cancellationTokenSource.Cancel();
            _webHostController.Stop("Windows service stop command received");
        }
        catch (Exception e)
        {
            LogError(e);
        }
    }

    /// <summary>
    /// Failures inside logging itself are swallowed, so they cannot escape the startup task or
    /// OnStop.
    /// </summary>
    private void LogError(Exception e)
    {
        try
        {
            ApplicationLog.WriteError(e);
        }
        catch (Exception)
        {
        }
    }
}
