/*
 * Appends timestamped debug messages to a log file under /Logs named after the plugin's system
 * name, and lets callers read, locate or delete that file. Nothing is written unless the instance
 * was created with showDebugInfo set. Writes from all instances are serialized by one static lock,
 * and the file is deleted once it grows past 10 MB. Logging and clearing swallow every exception,
 * so a logging failure never reaches the caller.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using System.Collections.Immutable;

namespace MelveVo.Plugin.Payments.PayPalStandardPro;
public class ZENDATRALogger
{
    #region Fields

    /// <summary>
    /// The lock is static, so appends from every instance in the process are serialized and do not
    /// interleave.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
    private readonly INopFileProvider _fileProvider;
    private readonly bool _showDebugInfo;
    private string _systemName;
    private string _filePath;

    #endregion

    #region Ctor

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;

        _systemName = PayPalStandardProDefaults.SystemName;

        // Dots in the system name become underscores, so a name such as "A.B" gives the file
        // "/Logs/A_B_log.txt".
        _systemName = _systemName.Replace(".", "_");
        if (_systemName.Length == 0) _systemName = "";

        _fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
        _filePath = _fileProvider.MapPath("/Logs/" + _systemName + "_log.txt");
    }

    #endregion

    public async Task LogMessageAsync(string message)
    {
        try
        {
            if (!_showDebugInfo) return;

            message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{message}";

            try
            {
                // A file larger than 10 * 1024 * 1024 = 10,485,760 bytes is deleted, so logging
                // starts again in a new file. This check runs outside the lock.
                if (_fileProvider.FileExists(_filePath) && _fileProvider.FileLength(_filePath) > 10 * 1024 * 1024)
                {
                    _fileProvider.DeleteFile(_filePath);
                }
            }
            catch
            {
            }

            await _lock.WaitAsync();
            try
            {
                // Append mode creates the file when it is missing, and FileShare.Read lets the
                // file be read while it is being written.
                using var fs = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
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
        }
    }

    public void ClearLogFile()
    {
        try
        {
            if (_fileProvider.FileExists(_filePath))
            {
                _fileProvider.DeleteFile(_filePath);
            }
        }
        catch
        {
        }
    }

    public string GetLogFilePath()
    {
        return _filePath;
    }

    /// <summary>
    /// Read log file content as byte[]
    /// </summary>
    public async Task<byte[]?> ReadAllBytesAsync()
    {
        // Returns null both when the file is missing and when reading it fails, so callers cannot
        // tell the two cases apart.
        if (!_fileProvider.FileExists(_filePath))
            return null;

        try
        {
            return await _fileProvider.ReadAllBytesAsync(_filePath);
        }
        catch
        {
            return null;
        }
    }
}
