/*
 * Loads log4net from the application folder by reflection and wraps it in a small static logging
 * API that never lets an exception escape. Init runs at most once under a double-checked lock: it
 * stores the process id as a global log4net property, deletes dated log files older than the
 * retention window, configures a size-rolling file appender from in-memory XML, and then builds a
 * write delegate and a flush delegate. Info and Flush call those delegates under a shared write
 * lock. Any failure nulls the delegates, so every later call does nothing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace ChildProcess.Models
{
    /// <summary>
    /// 子进程日志初始化辅助类。
    /// 通过反射加载 log4net.dll，配置日志格式，
    /// 将日志写入 %APPDATA% 下的日志目录（childprocess_yyyy-MM-dd.log.N），
    /// 并通过 [pid:N] 标识所属进程。
    /// 如果日志初始化失败，则保证子进程本身不受日志系统异常影响。
    /// </summary>
    internal static class ChildProcessLog
    {
        /// <summary>
        /// Guards the one-time setup in Init; its fast path reads _initialized without the lock,
        /// and the second check inside the lock stops two threads from both configuring log4net.
        /// </summary>
        private static readonly Object InitLock = new Object();
        private static Boolean _initialized;
        private static Assembly _log4netAsm;
        private static Action<String, String> _writeLog;
        private static Action _flushLog;
        /// <summary>
        /// Captured once, when the type is initialized, and written into every line through the pid
        /// property.
        /// </summary>
        private static readonly Int32 Pid = Process.GetCurrentProcess().Id;
        private static readonly Object WriteLock = new Object();
        /// <summary>
        /// The cleanup cutoff is today minus (5 - 1) days, so files for today and the four previous
        /// days survive.
        /// </summary>
        private const Int32 ChildProcessLogKeepDays = 5;  // 子进程日志保留 5 天（当天 + 4）

        /// <summary>
        /// 初始化子进程日志系统(安全,绝不抛异常)。
        /// 如果加载或配置失败,将静默禁用自身,后续日志写入调用为空操作。
        /// </summary>
        public static void Init()
        {
            if (_initialized)
                return;

            lock (InitLock)
            {
                if (_initialized)
                    return;

                // Set before any setup work, so a missing DLL or a failed setup is never retried;
                // Info then just sees a null _writeLog and returns.
                _initialized = true;

                try
                {
                    String asmPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.dll");
                    // Without the DLL the delegates stay null and logging is silently off, without
                    // going through DisableLogging.
                    if (!File.Exists(asmPath))
                        return;

                    _log4netAsm = Assembly.LoadFrom(asmPath);

                    SetGlobalPidProperty(_log4netAsm, Pid);

                    // 清理超过保留期的旧 childprocess_*.log 文件
                    CleanupOldChildProcessLogs();

                    ConfigureLog4net(_log4netAsm);

                    // Passing true makes GetType throw when the type is absent, which the outer
                    // catch turns into DisableLogging.
                    Type logManagerType = _log4netAsm.GetType("log4net.LogManager", true);
                    MethodInfo getLoggerMethod = logManagerType.GetMethod(
                        "GetLogger",
                        new[] { typeof(String) });
                    MethodInfo getRepositoryMethod = logManagerType.GetMethod(
                        "GetRepository",
                        Type.EmptyTypes);

                    Object repository = getRepositoryMethod.Invoke(null, null);
                    // flushMethod is null when the repository type has no Flush(Int32) overload;
                    // the flush delegate checks for this instead of failing.
                    MethodInfo flushMethod = repository.GetType()
                        .GetMethod("Flush", new[] { typeof(Int32) });

                    // Only GetLogger is resolved once; the logger and its Info(Object) method are
                    // looked up again on every write, by category name.
                    _writeLog = delegate(String category, String message)
                    {
                        try
                        {
                            Object logger = getLoggerMethod.Invoke(null, new Object[] { category });
                            MethodInfo infoMethod = logger.GetType()
                                .GetMethod("Info", new[] { typeof(Object) });
                            infoMethod.Invoke(logger, new Object[] { message });
                        }
                        catch
                        {
                            // 日志写入失败时立即禁用日志系统，后续所有写入变为空操作，
                            // 绝不影响子进程本身的正常运行。
                            DisableLogging();
                        }
                    };

                    _flushLog = delegate()
                    {
                        try
                        {
                            // 3000 is the timeout passed to Flush, in milliseconds.
                            if (flushMethod != null)
                                flushMethod.Invoke(repository, new Object[] { 3000 });
                        }
                        catch
                        {
                            // 忽略 flush 异常
                        }
                    };
                }
                catch
                {
                    // Any reflection or configuration error during setup leaves both delegates
                    // null, so logging stays off for the life of the process.
                    DisableLogging();
                }
            }
        }

        /// <summary>
        /// 记录一条普通日志(安全,绝不抛异常)。
        /// 如果日志系统尚未初始化，则先执行一次初始化。
        /// </summary>
        /// <param name="category">日志分类（记录器名称）</param>
        /// <param name="message">日志内容</param>
        public static void Info(String category, String message)
        {
            try
            {
                // Info starts logging lazily on first use, while Flush never initializes.
                if (!_initialized)
                    Init();

                if (_writeLog == null)
                    return;

                // Holding WriteLock across write and flush keeps each message and its flush
                // together when several threads log at once.
                lock (WriteLock)
                {
                    _writeLog(category, message);
                    if (_flushLog != null)
                        _flushLog();
                }
            }
            catch
            {
                // 如果写入本身失败，将永久禁用以避免重复异常
                DisableLogging();
            }
        }

        /// <summary>
        /// 将 log4net 的 Flush 调用下沉到 ChildProcessLog 自身，
        /// 调用方无需依赖 log4net 即可确保日志被写入磁盘。
        /// </summary>
        public static void Flush()
        {
            try
            {
                // A Flush before any Init or Info call is a no-op.
                if (!_initialized)
                    return;

                lock (WriteLock)
                {
                    if (_flushLog != null)
                        _flushLog();
                }
            }
            catch
            {
                // 忽略
            }
        }

        /// <summary>
        /// 进度日志辅助方法。仅在百分比跨越新的 25% 阶段（0/25/50/75/100）时记录一次，
        /// 避免每次进度刷新都写日志。
        /// 由调用方通过 ref 传入上一次已写入的阶段值，实现进度阶段去重。
        /// </summary>
        public static void TryLogProgress(String category, Double percent, ref Int32 lastMilestone)
        {
            if (percent < 0)
                percent = 0;
            if (percent > 100)
                percent = 100;

            // Rounds down to a multiple of 25, for example 62.4 / 25 = 2.496, truncated to 2,
            // giving bucket 50; 99.9 gives 75.
            Int32 bucket = (Int32)(percent / 25) * 25;
            if (percent >= 100)
                bucket = 100;

            // Only strictly higher stages are logged, so a drop in progress logs nothing. A caller
            // that starts lastMilestone at 0 never sees the 0% line; starting at -1 logs it.
            if (bucket <= lastMilestone)
                return;

            lastMilestone = bucket;
            Info(category, String.Format("progress: {0}%", bucket));
        }

        /// <summary>
        /// 禁用日志系统，后续所有写入调用将变为空操作，
        /// 用于在检测到严重异常后保护子进程主体逻辑。
        /// </summary>
        private static void DisableLogging()
        {
            // _initialized stays true, so Init never runs again and Info returns at its null
            // check.
            _writeLog = null;
            _flushLog = null;
            _log4netAsm = null;
        }

        /// <summary>
        /// 设置 log4net 全局属性 pid，供日志格式中的 [pid:%property{pid}] 使用。
        /// </summary>
        private static void SetGlobalPidProperty(Assembly log4netAsm, Int32 pid)
        {
            Type globalContextType = log4netAsm.GetType("log4net.GlobalContext", true);
            Object properties = globalContextType
                .GetProperty("Properties", BindingFlags.Static | BindingFlags.Public)
                .GetValue(null, null);
            PropertyInfo itemProperty = properties.GetType()
                .GetProperty("Item", new[] { typeof(String) });
            // Sets the indexer entry "pid" to the boxed process id, which the layout reads as
            // %property{pid}.
            itemProperty.SetValue(properties, pid, new Object[] { "pid" });
        }

        /// <summary>
        /// 删除超过保留期的 childprocess_yyyy-MM-dd.log* 文件（安全,忽略所有异常）。
        /// </summary>
        private static void CleanupOldChildProcessLogs()
        {
            try
            {
                String logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "O+Connect",
                    "devicespace",
                    "solnenex");
                if (!Directory.Exists(logDir))
                    return;

                // If today is day D, the cutoff is day D - 4, and only files dated strictly before
                // it are deleted.
                DateTime cutoff = DateTime.Today.AddDays(-(ChildProcessLogKeepDays - 1));
                foreach (String filePath in Directory.EnumerateFiles(logDir, "childprocess_*.log*"))
                {
                    String fileName = Path.GetFileName(filePath);
                    // Rechecks the prefix after the wildcard match, ignoring case, before any part
                    // of the name is parsed.
                    if (String.IsNullOrEmpty(fileName) ||
                        !fileName.StartsWith("childprocess_", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // For a rolled name such as childprocess_DATE.log.3, the text after the
                    // prefix, up to its first dot, is the date part.
                    String datePart = fileName.Substring("childprocess_".Length);
                    Int32 dotIndex = datePart.IndexOf('.');
                    if (dotIndex > 0)
                        datePart = datePart.Substring(0, dotIndex);

                    DateTime fileDate;
                    // Names whose date part does not parse exactly as yyyy-MM-dd are left
                    // untouched; only parsed, expired dates are deleted.
                    if (DateTime.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out fileDate) && fileDate.Date < cutoff)
                    {
                        try
                        {
                            // A failed delete, such as a file held open by another process, skips
                            // that file and the loop goes on to the rest.
                            File.Delete(filePath);
                        }
                        catch
                        {
                            // 忽略删除失败
                        }
                    }
                }
            }
            catch
            {
                // 忽略
            }
        }

        /// <summary>
        /// 通过内存中的 XML 配置 log4net 滚动文件输出。
        /// </summary>
        private static void ConfigureLog4net(Assembly log4netAsm)
        {
            // Size rolling with a static file name keeps the current file as childprocess_DATE.log
            // and up to 10 numbered backups of at most 10240KB each. The date in the name is
            // produced by the PatternString when the configuration is loaded, and the root level
            // DEBUG lets the Info calls through.
            String configXml =
                "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n" +
                "<log4net>\r\n" +
                "  <appender name=\"RollingLogFileAppender\" type=\"log4net.Appender.RollingFileAppender, log4net\">\r\n" +
                "    <file type=\"log4net.Util.PatternString, log4net\" value=\"%env{APPDATA}\\O+Connect\\devicespace\\solnenex\\childprocess_%date{yyyy-MM-dd}.log\" />\r\n" +
                "    <appendToFile value=\"true\" />\r\n" +
                "    <immediateFlush value=\"true\" />\r\n" +
                "    <maxSizeRollBackups value=\"10\" />\r\n" +
                "    <maximumFileSize value=\"10240KB\" />\r\n" +
                "    <rollingStyle value=\"Size\" />\r\n" +
                "    <staticLogFileName value=\"true\" />\r\n" +
                "    <layout type=\"log4net.Layout.PatternLayout, log4net\">\r\n" +
                "      <conversionPattern value=\"%d [%t] [pid:%property{pid}] %-5p %c - %m%n\" />\r\n" +
                "    </layout>\r\n" +
                "    <encoding value=\"utf-8\" />\r\n" +
                "  </appender>\r\n" +
                "  <root>\r\n" +
                "    <level value=\"DEBUG\" />\r\n" +
                "    <appender-ref ref=\"RollingLogFileAppender\" />\r\n" +
                "  </root>\r\n" +
                "</log4net>";

            Type configuratorType = log4netAsm.GetType("log4net.Config.XmlConfigurator", true);
            MethodInfo configureMethod = configuratorType.GetMethod("Configure", new[] { typeof(Stream) });
            // The bytes are UTF-8 to match the encoding declared in the XML header.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(configXml)))
            {
                // Configure(Stream) is static, so the target is null; its exceptions surface as
                // reflection errors and reach Init's catch.
                configureMethod.Invoke(null, new Object[] { stream });
            }
        }
    }
}
