/*
 * Sends all NLog levels, Trace to Fatal, to one file per day in the folder given to Configure.
 * AddinModule calls Configure at startup, before logging through Log.
 */
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;

namespace OutlookPrint
{
    public static class Logging
    {
        /// <summary>
        /// Created when the type initialises. NLog rebinds existing loggers when Configuration is
        /// assigned, so this logger writes to the file once Configure has run.
        /// </summary>
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public static void Configure(string logDir)
        {
            var config = new LoggingConfiguration();

            var fileTarget = new FileTarget("file")
            {
                FileName = Path.Combine(logDir, "OutlookPrint-${shortdate}.log"),
                Layout = "${longdate} | ${level:uppercase=true} | ${logger} | ${message} ${exception:format=ToString}",
                ArchiveEvery = FileArchivePeriod.Day,
                MaxArchiveFiles = 7,
                KeepFileOpen = false
            };

            config.AddRule(LogLevel.Trace, LogLevel.Fatal, fileTarget);
            LogManager.Configuration = config;
        }

        public static Logger Log => _log;
    }
}
