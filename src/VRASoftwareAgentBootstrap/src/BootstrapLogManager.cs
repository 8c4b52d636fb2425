using System;
using log4net;
using log4net.Config;

namespace EvteTo.Darwin.BootstrapWin
{
public static class BootstrapLogManager
{
    /// <summary>
    /// log4net is configured lazily on the first call, while it still has no loggers; later calls
    /// skip reloading.
    /// </summary>
    public static ILog GetLogger(Type type)
    {
        // If this is the first call to logmanager
        if (LogManager.GetCurrentLoggers().Length == 0)
        {
            // Load configuration file
            ConfigureLog();
        }

        return LogManager.GetLogger(type);
    }

    // Load configuration file
    private static void ConfigureLog()
    {
        XmlConfigurator.Configure();
    }
}
}
