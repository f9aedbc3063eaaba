using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    /// <summary>
    /// Starts the server and runs it until Ctrl+C or SIGTERM; run by the Windows service manager,
    /// it runs as that service instead.
    /// </summary>
    public static int Main(string[] args)
    {
        // Started before anything else, so the reported app time includes argument parsing and
        // startup.
        var appTime = Stopwatch.StartNew();
        try
        {
            var startupArguments = ParseArguments(args);
            var controller = CreateController(startupArguments, () => appTime.Elapsed);

            // A Windows process that is not interactive is taken as started by the service
            // manager. ServiceBase.Run blocks until the service stops, and only then is the
            // controller shut down.
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                ServiceBase.Run(new WebHostService(controller));
                controller.Shutdown();
                return 0;
            }

            using var stopRequested = new ManualResetEventSlim();
            void OnSignal(PosixSignalContext context)
            {
                // Cancelling keeps the runtime from ending the process at once, so the Stop and
                // Shutdown below still run.
                context.Cancel = true;
                stopRequested.Set();
            }
            // Registered before the server starts, so a signal during startup is caught. Set is
            // sticky, so Wait then returns immediately.
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

            var url = controller.Initialize<Startup>(startupArguments, Array.Empty<Assembly>(), start: true);
            Console.WriteLine("Listening on " + url);
            stopRequested.Wait();

            // Stop gets a reason that ends up in the log, and then Shutdown runs. The service path
            // calls only Shutdown.
            controller.Stop("Ctrl+C or SIGTERM received");
            controller.Shutdown();
            return 0;
        }
        catch (Exception e)
        {
            // Every failure, including a bad argument, is logged and printed to stderr. The exit
            // code 1 lets the caller see the failure.
            ApplicationLog.WriteError(e);
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Keys the ciphers, opens the settings of the data folder and its log file, and makes the
    /// controller that starts and stops the server.
    /// </summary>
    internal static WebHostController CreateController(ServerStartupArguments startupArguments, Func<TimeSpan> getAppTime)
    {
        // Key and IV are set before the settings and the log are opened.
        CryptoBootstrap.InitializeKey();
        CryptoBootstrap.InitializeIv();

        // Made absolute now: the controller changes the current directory while it starts.
        var appSettings = new GlobalAppSettings(Path.GetFullPath(startupArguments.DataDir));
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Writer = fileLoggerWriter;
        return new WebHostController(appSettings, fileLoggerWriter, getAppTime, new ServerRuntimeContext());
    }

    internal static ServerStartupArguments ParseArguments(string[] args)
    {
        var arguments = new ServerStartupArguments();
        // Options come in pairs, an option followed by its value. For example, "--data D --urls U"
        // is read at i = 0 and i = 2. An option with no value, or an unknown option, throws. A
        // repeated option keeps its last value. Option names are case-sensitive.
        for (var i = 0; i < args.Length; i += 2)
        {
            if (i + 1 == args.Length)
                throw new ArgumentException("Missing value for " + args[i]);

            var value = args[i + 1];
            switch (args[i])
            {
                case "--data":
                    arguments.DataDir = value;
                    break;
                case "--urls":
                    arguments.Url = value;
                    break;
                case "--admin":
                    arguments.AdminUsername = value;
                    break;
                case "--admin-password":
                    arguments.AdminPassword = value;
                    break;
                default:
                    throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        return arguments;
    }
}
