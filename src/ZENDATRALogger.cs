using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    /// <summary>
    /// Simple logger that writes to a .txt file in the plugin folder using native .NET file I/O.
    /// Only logs when showDebugInfo is enabled.
    /// Thread safe within the process - all operations serialized through a SemaphoreSlim.
    /// </summary>
    public class ZENDATRALogger
    {
        #region Constants

        private const long MaxFileSize = 10 * 1024 * 1024; // 10 MB - when exceeded, the file is deleted and a fresh one is started on the next write

        #endregion

        #region Fields

        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        private readonly bool _showDebugInfo;

        #endregion

        #region Ctor

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
        }

        #endregion

        #region Utilities

        private static string _logFilePath;

        private static string ResolveLogFilePath()
        {
            //defer the path lookup (and therefore the dependency on the web host environment) until the first time this method is actually called
            if (_logFilePath == null)
            {
                //remove underscores from the system name and fall back to a default name when nothing is left
                var safeSystemName = PayPalStandardProDefaults.SystemName.Replace("_", "");
                if (safeSystemName.Length == 0)
                    safeSystemName = "PayPalStandardPro";

                _logFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath($"~/Plugins/{safeSystemName}/{safeSystemName}.txt");
            }

            return _logFilePath;
        }

        #endregion

        #region Public API

        /// <summary>
        /// Appends a timestamped message to the log file using native .NET file I/O (async)
        /// </summary>
        public async Task LogMessageAsync(string message)
        {
            try
            {
                if (!_showDebugInfo)
                    return;

                message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Environment.NewLine}{message}";

                await _lock.WaitAsync();
                try
                {
                    var fi = new FileInfo(ResolveLogFilePath());

                    //if the file has exceeded the max size, delete it
                    if (fi.Exists && fi.Length > MaxFileSize)
                        fi.Delete(); //when this file is updated again, a new one will be created

                    using var fs = new FileStream(fi.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                    using var sw = new StreamWriter(fs);

                    await sw.WriteLineAsync(message);
                }
                finally
                {
                    _lock.Release();
                }
            }
            catch
            {
                //ignored
            }
        }

        /// <summary>
        /// Clears the log file (deletes it - the next LogMessageAsync call will create a fresh one)
        /// </summary>
        public void ClearLogFile()
        {
            _lock.Wait();
            try
            {
                var fi = new FileInfo(ResolveLogFilePath());
                if (fi.Exists)
                    fi.Delete();
            }
            catch
            {
                //ignored
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Full path of the log file
        /// </summary>
        public string GetLogFilePath()
        {
            return ResolveLogFilePath();
        }

        /// <summary>
        /// Reads the entire log file (binary) using native .NET file I/O.
        /// </summary>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            await _lock.WaitAsync();
            try
            {
                var path = ResolveLogFilePath();

                if (!File.Exists(path))
                    return null;

                return await File.ReadAllBytesAsync(path);
            }
            catch
            {
                //ignored
                return null;
            }
            finally
            {
                _lock.Release();
            }
        }

        #endregion
    }
}
