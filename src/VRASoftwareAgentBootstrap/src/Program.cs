/*
 * Runs the bootstrap service under the service control manager, or manages its installation from
 * the command line. With no arguments the service is handed to ServiceBase.Run. A single switch
 * runs it standalone, or starts, stops or uninstalls it. /install with account options installs it
 * through the assembly's installer. Each service operation first checks through
 * GetServiceControllerStatus whether the service exists. Any unrecognised or incomplete argument
 * set prints the /install usage and returns 1.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;

namespace EvteTo.Darwin.BootstrapWin
{
internal static class Program
{
    private static int Main(string[] args)
    {
        BootstrapWinService bootstrapService = new BootstrapWinService();
        ServiceBase[] ServicesToRun;

        bool userNameArg = false;
        bool passwordArg = false;
        bool localsystemArg = false;

        int argIndex;

        // No arguments is the form used when the service control manager launches the executable.
        if (args.Length == 0)
        {
            ServicesToRun = new ServiceBase[] { bootstrapService };
            ServiceBase.Run(ServicesToRun);
            return 0;
        }

        if (args.Length == 1)
        {
            switch (args[0])
            {
                case "/standalone":
                    return bootstrapService.RunStandAlone(args);

                // Stops and removes a second service name first, then the bootstrap service. Each
                // step is skipped when that service does not exist.
                case "/uninstall":
                    StopService("AppDAgentBootstrap"); // bug 1857597
                    UninstallService("AppDAgentBootstrap"); // bug 1857597
                    StopService("vRASoftwareAgentBootstrap");
                    UninstallService("vRASoftwareAgentBootstrap");
                    return 0;

                case "/start":
                    StartService("vRASoftwareAgentBootstrap");
                    return 0;

                case "/stop":
                    StopService("vRASoftwareAgentBootstrap");
                    return 0;

                // An unknown single switch, including a bare /install, falls through to the check
                // below. That check fails because every flag is still false, so the usage text is
                // printed.
                default:
                    break;
            }
        }
        else if (args.Length >= 2 && "/install" == args[0])
        {
            // Each scan stops at its first match, so each flag only records whether its option
            // appears anywhere after /install.
            for (argIndex = 1; (!localsystemArg && argIndex < args.Length); ++argIndex)
            {
                localsystemArg = args[argIndex].Equals("/localsystem");
            }

            for (argIndex = 1; (!userNameArg && argIndex < args.Length); ++argIndex)
            {
                userNameArg = args[argIndex].StartsWith("/username=");
            }

            for (argIndex = 1; (!passwordArg && argIndex < args.Length); ++argIndex)
            {
                passwordArg = args[argIndex].StartsWith("/password=");
            }
        }

        // Exactly one account form is accepted: a user name with a password and no /localsystem,
        // or /localsystem alone. For example, /install /username=u /password=p passes, while
        // /install /localsystem /username=u and /install /username=u both print the usage.
        if ((userNameArg && passwordArg && !localsystemArg) ||
            (!userNameArg && !passwordArg && localsystemArg))
        {
            // Everything after /install is copied, so extra arguments are passed on too. For three
            // arguments the options array holds elements 1 and 2.
            string[] commandLineOptions = new string[args.Length - 1];
            for (int i = 0; i < commandLineOptions.Length; ++i)
            {
                commandLineOptions[i] = args[i + 1];
            }

            InstallService("vRASoftwareAgentBootstrap", commandLineOptions);
            return 0;
        }

        Console.WriteLine("/install requires [ /username=username /password=password | /localsystem ]");
        return 1;
    }

    private static Installer CreateInstaller(string[] commandLineOptions)
    {
        // The installer runs the RunInstaller classes in this assembly, here ProjectInstaller. The
        // options are parsed into its context parameters, which is where OnBeforeInstall reads
        // username and password.
        AssemblyInstaller installer = new AssemblyInstaller(typeof(ProjectInstaller).Assembly, commandLineOptions);
        installer.UseNewContext = true;
        return installer;
    }

    private static Installer CreateUninstaller(string name)
    {
        ServiceInstaller installer = new ServiceInstaller();
        installer.ServiceName = name;
        // A ServiceInstaller that carries only the name is enough to remove the registered
        // service. The new context gives Uninstall somewhere to log.
        installer.Context = new InstallContext();
        return installer;
    }

    private static ServiceControllerStatus? GetServiceControllerStatus(string serviceName)
    {
        // Null means the service does not exist; callers use this as their existence test.
        ServiceControllerStatus? result = null;
        ServiceController controller = new ServiceController(serviceName);
        try
        {
            result = controller.Status;
        }
        catch (InvalidOperationException)
        {
            // Controller.Status throws InvalidOperationException 
            // when the service or service instance does not exist.
        }
        catch (Exception e)
        {
            Console.WriteLine("Unknown error encountered retrieving "
                                + "service status for '" + serviceName + "':"
                                + e.Message);
            // Any other failure ends the process with code 1 instead of returning.
            Environment.Exit(1);
        }
        return result;
    }

    private static void StartService(string serviceName)
    {
        ServiceControllerStatus? serviceStatus = GetServiceControllerStatus(serviceName);

        // Nothing happens if the service is missing or already running.
        if (serviceStatus.HasValue && serviceStatus.Value != ServiceControllerStatus.Running)
        {
            // A new controller reads the status afresh, because the service may have started
            // between the two queries.
            ServiceController controller = new ServiceController(serviceName);

            // Controller may be stale, recheck
            if (controller.Status != ServiceControllerStatus.Running)
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }

    private static void StopService(string serviceName)
    {
        ServiceControllerStatus? serviceStatus = GetServiceControllerStatus(serviceName);

        // Only a Running service is stopped. A missing one, or one in another state such as a
        // pending start, is left alone.
        if (serviceStatus.HasValue && serviceStatus.Value == ServiceControllerStatus.Running)
        {
            ServiceController controller = new ServiceController(serviceName);

            // Controller may be stale, recheck
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
    }

    private static void InstallService(string serviceName, string[] commandLineOptions)
    {
        // No controller => no service
        try
        {
            ServiceControllerStatus? serviceStatus = GetServiceControllerStatus(serviceName);

            if (!serviceStatus.HasValue)
            {
                // An existing service is left untouched, and the command still returns 0.
                Installer installer = CreateInstaller(commandLineOptions);

                // perform the installation
                IDictionary state = new Hashtable();
                try
                {
                    installer.Install(state);
                    // Commit runs only after a successful Install. On failure, Rollback undoes the
                    // partial install and the exception is rethrown to the outer catch, which
                    // reports it and exits with 1.
                    installer.Commit(state);
                }
                catch
                {
                    installer.Rollback(state);
                    throw;
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Service install failed: " + e.Message);
            Environment.Exit(1);
        }
    }

    private static void UninstallService(string serviceName)
    {
        try
        {
            ServiceControllerStatus? serviceStatus = GetServiceControllerStatus(serviceName);

            if (serviceStatus.HasValue)
            {
                Installer installer = CreateUninstaller(serviceName);
                installer.Uninstall(null);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Service uninstall failed: " + e.Message);
            Environment.Exit(1);
        }
    }
}
}
