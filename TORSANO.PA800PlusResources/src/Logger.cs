/*
 * Writes driver log messages through log4net into per-namespace repositories, each with its own
 * logger and log file. Each public method checks a debug level read from the registry, builds a
 * prefix from the calling method and thread, and picks a repository named after the caller's
 * namespace. GetLogger creates that repository on first use, either reusing an appender defined in
 * the assembly's .config file or adding a size-rolling file under common application data. The
 * static field DriverLogger is reassigned before every write, and every public method swallows its
 * own exceptions.
 */
namespace TORSANO.PA800PlusResources
{
    using System;
    using System.IO;
    using System.Text;
    using System.Reflection;
    using System.Threading;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;

    using log4net;
    using log4net.Core;
    using log4net.Appender;
    using log4net.Layout;
    using log4net.Config;
    using log4net.Repository.Hierarchy;
    using log4net.Filter;
    using Microsoft.Win32;

    /// <summary>
    /// Contains all the methods relating to the driver logger
    /// </summary>
    [Localizable(false)]
    internal static class Logger
    {
        /// <summary>
        /// The driver logger
        /// </summary>
        private static ILog DriverLogger;

        /// <summary>
        /// Gets the maximum debug level from registry.
        /// </summary>
        /// <value>
        /// The maximum debug level.
        /// </value>
        private static int MaximumDebugLevel
        {
            // This is read on every log call, so a registry change takes effect without a restart.
            // A missing key or value gives the default level 1.
            get
            {
                RegistryKey key = null;
                try
                {
                    // The key is opened read-only. When the subkey does not exist, key is null and
                    // the null-conditional on the next line yields a null value.
                    key = Registry.LocalMachine.OpenSubKey("Software\\Mivotor\\CmPA800PLUS", false);
                    var value = key?.GetValue("DebugLevel");
                    if (value != null)
                    {
                        // The unboxing cast needs a DWORD value. Any other type throws
                        // InvalidCastException, which each public method swallows, so the message
                        // is dropped.
                        return (int)value;
                    }
                    return 1;
                }
                finally
                {
                    // Runs on the return paths and on the throw path alike.
                    key?.Close();
                }
            }
        }

        /// <summary>
        /// Initializes the <see cref="Logger"/> class.
        /// </summary>
        static Logger()
        {
            try
            {
                // The config path is the module's full file name plus .config, for example
                // C:\App\Driver.dll becomes C:\App\Driver.dll.config.
                FileInfo fileInfo = new FileInfo(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName + ".config");
                // AddAppenderToRepository later searches the default repository configured here
                // for a named appender.
                XmlConfigurator.Configure(LogManager.GetRepository(), fileInfo);
            }
            catch (FileNotFoundException)
            {
            }
        }

        /// <summary>
        /// Writes a debug message to the log
        /// </summary>
        /// <param name="debugLevel">What level was the debug sent at.</param>
        /// <param name="msg">The debug message.</param>
        public static void Log(DebugLevel debugLevel = DebugLevel.Info, string msg = "", long? instrumentMap = null)
        {
            // Every failure inside, including registry and log4net errors, is caught and ignored,
            // so the caller sees no exception.
            try
            {
                // A message passes when the registry level is at least the enum value of
                // debugLevel. With the default level 1, only levels whose value is 1 or less are
                // written.
                if (MaximumDebugLevel >= (int)debugLevel)
                {
                    // Frame 1 is the method that called Log, so the prefix names that caller
                    // rather than Logger. This holds only while Log is called directly and not
                    // through another helper.
                    MethodBase callingMethod = new StackFrame(1, false).GetMethod();
                    StringBuilder stringBuilder = new StringBuilder();
                    // The prefix looks like "Ns.Type.Method - 'Worker' 12 - ". An unnamed thread
                    // shows as ''.
                    if (callingMethod.DeclaringType != null)
                        stringBuilder.AppendFormat("{0}.{1} - '{2}' {3} - ", callingMethod.DeclaringType.FullName, callingMethod.Name, Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId);
                    string loggerName = string.Empty;
                    if (callingMethod.ReflectedType != null)
                    {
                        // The caller's namespace selects the repository, the logger and the file
                        // <namespace>.log. An empty name still maps to "repository_".
                        loggerName = callingMethod.ReflectedType.Namespace;
                    }
                    stringBuilder.Append(msg);
                    // The private overload writes at log4net Debug level whatever debugLevel was.
                    Log(stringBuilder, loggerName);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes an error message to the log
        /// </summary>
        /// <param name="debugLevel">What level was the debug sent at.</param>
        /// <param name="msg">The debug message.</param>
        public static void LogError(DebugLevel debugLevel, string msg)
        {
            try
            {
                if (MaximumDebugLevel >= (int)debugLevel)
                {
                    MethodBase callingMethod = new StackFrame(1, false).GetMethod();
                    StringBuilder stringBuilder = new StringBuilder();
                    if (callingMethod.DeclaringType != null)
                        stringBuilder.AppendFormat("{0}.{1} - '{2}' {3} - ", callingMethod.DeclaringType.FullName, callingMethod.Name, Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId);
                    string loggerName = string.Empty;
                    if (callingMethod.ReflectedType != null)
                    {
                        loggerName = callingMethod.ReflectedType.Namespace;
                    }
                    stringBuilder.Append(msg);
                    // The steps are the same as in Log, but the message is written at log4net
                    // Error level.
                    LogError(stringBuilder, loggerName);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes an information message to the log
        /// </summary>
        /// <param name="debugLevel">What level was the debug sent at.</param>
        /// <param name="msg">The debug message.</param>
        public static void LogInfo(DebugLevel debugLevel, string msg = "")
        {
            try
            {
                if (MaximumDebugLevel >= (int)debugLevel)
                {
                    MethodBase callingMethod = new StackFrame(1, false).GetMethod();
                    StringBuilder stringBuilder = new StringBuilder();
                    if (callingMethod.DeclaringType != null)
                        stringBuilder.AppendFormat("{0}.{1} - '{2}' {3} - ", callingMethod.DeclaringType.FullName, callingMethod.Name, Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId);
                    string loggerName = string.Empty;
                    if (callingMethod.ReflectedType != null)
                    {
                        loggerName = callingMethod.ReflectedType.Namespace;
                    }
                    stringBuilder.Append(msg);
                    // This goes through the private Log overload, so it is written at Debug level.
                    Log(stringBuilder, loggerName);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes a warning message to the log
        /// </summary>
        /// <param name="debugLevel">What level was the debug sent at.</param>
        /// <param name="msg">The debug message.</param>
        public static void LogWarning(DebugLevel debugLevel, string msg)
        {
            try
            {
                if (MaximumDebugLevel >= (int)debugLevel)
                {
                    MethodBase callingMethod = new StackFrame(1, false).GetMethod();
                    StringBuilder stringBuilder = new StringBuilder();
                    if (callingMethod.DeclaringType != null)
                        stringBuilder.AppendFormat("{0}.{1} - '{2}' {3} - ", callingMethod.DeclaringType.FullName, callingMethod.Name, Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId);
                    string loggerName = string.Empty;
                    if (callingMethod.ReflectedType != null)
                    {
                        loggerName = callingMethod.ReflectedType.Namespace;
                    }
                    stringBuilder.Append(msg);
                    string logMessage = stringBuilder.ToString();
                    DriverLogger = GetLogger(loggerName);
                    DriverLogger?.Warn(logMessage);
                }
            }
            catch (Exception)
            {   
            }
        }

        /// <summary>
        /// Writes an XML representation msg to the log
        /// </summary>
        /// <param name="xml">The xml string.</param>
        public static void LogXml(string xml)
        {
            // There is no registry level check here. The XML always goes to Debug, where only
            // log4net's own filters apply.
            try
            {
                MethodBase callingMethod = new StackFrame(1, false).GetMethod();
                StringBuilder stringBuilder = new StringBuilder();
                if (callingMethod.DeclaringType != null)
                    stringBuilder.AppendFormat("{0}.{1} - '{2}' {3} XML - ", callingMethod.DeclaringType.FullName, callingMethod.Name, Thread.CurrentThread.Name, Thread.CurrentThread.ManagedThreadId);
                string loggerName = string.Empty;
                if (callingMethod.ReflectedType != null)
                {
                    loggerName = callingMethod.ReflectedType.Namespace;
                }
                stringBuilder.Append(xml);
                DriverLogger = GetLogger(loggerName);
                DriverLogger?.Debug(stringBuilder.ToString());
            }
            catch (Exception)
            { 
            }
        }

        /// <summary>
        /// Adds the appender to logger.
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        /// <param name="fileName">Name of the file.</param>
        private static void AddAppenderToLogger(string loggerName, string fileName)
        {
            try
            {
                // The file rolls by size at 5MB and keeps at most 10 backups, so one namespace
                // uses about 55MB. MinimalLock opens and closes the file around each write, so
                // other processes can share it.
                var fileAppender = new RollingFileAppender
                {
                    Name = "appender_" + loggerName,
                    File = fileName,
                    AppendToFile = true,
                    MaxSizeRollBackups = 10,
                    MaximumFileSize = "5MB",
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    DatePattern = "yyyyMMdd-HHmm fff",
                    StaticLogFileName = true,
                    Threshold = Level.All,
                    Layout = new PatternLayout("[%d{dd MMM HH:mm:ss fff}] - %level - %m%n"),
                    LockingModel = new FileAppender.MinimalLock()
                };
                // The range filter accepts Debug through Error and denies other levels. The
                // trailing DenyAllFilter rejects anything still undecided, so Fatal events are not
                // written.
                var levelRangeFilter = new LevelRangeFilter() { LevelMin = Level.Debug, LevelMax = Level.Error };
                fileAppender.AddFilter(levelRangeFilter);
                var denyAllFilter = new DenyAllFilter();
                fileAppender.AddFilter(denyAllFilter);
                // log4net applies the settings and opens the file only when this runs, so it must
                // come after all properties are set.
                fileAppender.ActivateOptions();
                string repositoryName = "repository_" + loggerName;
                // Reuses the repository for this namespace if one exists, otherwise creates it,
                // then attaches the appender.
                BasicConfigurator.Configure(LogManager.GetAllRepositories().FirstOrDefault(rep => rep.Name == repositoryName) ?? LogManager.CreateRepository(repositoryName), fileAppender);
            }
            catch (Exception)
            {   
            }
        }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        /// <returns>ILogger interface.</returns>
        private static ILog GetLogger(string loggerName)
        {
            try
            {
                // When no repository with this name exists yet, log4net throws here, and the catch
                // block builds one.
                return LogManager.GetLogger("repository_" + loggerName, "logger_" + loggerName);
            }
            catch (Exception)
            {
                // First tries to reuse an appender named appender_<namespace> that the .config
                // file loaded at startup may define.
                AddAppenderToRepository(loggerName);
                // A new rolling file is added only when nothing was attached, so a configured
                // appender takes precedence.
                if (LogManager.GetRepository("repository_" + loggerName).GetAppenders().Length == 0)
                {
                    AddAppenderToLogger(loggerName, Path.Combine(GetPathName(), loggerName + ".log"));
                }
                // This retry is not guarded; if it throws, the exception reaches the public
                // method's catch.
                return LogManager.GetLogger("repository_" + loggerName, "logger_" + loggerName);
            }
        }

        /// <summary>
        /// Adds the appender to repository.
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        private static void AddAppenderToRepository(string loggerName)
        {
            try
            {
                string repositoryName = "repository_" + loggerName;
                // Creating the repository here lets the retry in GetLogger find it even when no
                // appender is found.
                var repository = LogManager.GetAllRepositories().FirstOrDefault(rep => rep.Name == repositoryName) ?? LogManager.CreateRepository(repositoryName);
                var currentHierarchy = LogManager.GetRepository() as Hierarchy;
                if (currentHierarchy != null)
                {
                    // Searches every appender of the default repository, not only those attached
                    // to this logger.
                    var appender = currentHierarchy.GetLogger("logger_" + loggerName).Repository.GetAppenders().FirstOrDefault(app => app.Name == "appender_" + loggerName);
                    if (appender != null)
                    {
                        BasicConfigurator.Configure(repository, appender);
                    }
                }
            }
            catch (Exception)
            {   
            }
        }

        /// <summary>
        /// Gets the name of the path.
        /// </summary>
        /// <returns>A path name</returns>
        private static string GetPathName()
        {
            // Log files go under the machine-wide common application data folder, in the same
            // relative path as the registry key.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Software\\Mivotor\\CmPA800PLUS");
        }

        /// <summary>
        /// Logs the message.
        /// </summary>
        /// <param name="debugMessage">The debug message.</param>
        /// <param name="loggerName">Name of the logger.</param>
        private static void Log(StringBuilder debugMessage, string loggerName)
        {
            string logMessage = debugMessage.ToString();
            // DriverLogger is shared static state, reassigned by every call just before it writes.
            DriverLogger = GetLogger(loggerName);
            DriverLogger?.Debug(logMessage);
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="debugMessage">The debug message.</param>
        /// <param name="loggerName">Name of the logger.</param>
        private static void LogError(StringBuilder debugMessage, string loggerName)
        {
            string logMessage = debugMessage.ToString();
            DriverLogger = GetLogger(loggerName);
            DriverLogger?.Error(logMessage);
        }
        /// <summary>
        /// Logs to output.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        [Conditional("DEBUG")]
        private static void LogToOutput(string msg)
        {
            DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
