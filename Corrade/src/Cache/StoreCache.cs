using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Schema;
using System.Xml.Serialization;
using Corrade.Helpers.IO;
using Corrade.Helpers.Tasks;
using Corrade.Logging;
using Corrade.Properties;
using Corrade.Serialization.XML;

namespace Corrade.Cache;

/// <summary>
/// Keeps one cache store on disk the way MuteCache and RegionCache do: the file is loaded once at
/// construction and saved about a second after each change.
/// </summary>
public abstract class StoreCache<T> : IDisposable where T : class
{
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly string _cacheFile;
    private readonly string _schema;
    private readonly string _schemaNamespace;
    private readonly XmlSerializer _serializer;
    private readonly ScheduledContinuation _scheduledContinuation = new();
    protected readonly CancellationToken CancellationToken;
    protected readonly Corrade Corrade;
    protected readonly Log Log;
    protected readonly T Store;
    protected Task LoadTask;

    protected StoreCache(Corrade corrade, T store, XmlSerializer serializer, string schemaNamespace, string schema,
        string cacheFile, Log log, CancellationToken cancellationToken)
    {
        Corrade = corrade;
        Store = store;
        _serializer = serializer;
        _schemaNamespace = schemaNamespace;
        _schema = schema;
        _cacheFile = cacheFile;
        Log = log;
        CancellationToken = cancellationToken;
        LoadTask = Load(cancellationToken);
    }

    public virtual void Dispose()
    {
        try
        {
            LoadTask?.Wait(CancellationToken);
        }
        catch (OperationCanceledException)
        {
        }

        LoadTask = null;
        _scheduledContinuation.Dispose();
    }

    /// <summary>
    /// Adds the entries loaded from the cache file to the store.
    /// </summary>
    protected abstract void Merge(T loaded);

    protected void Store_Updated(object sender, EventArgs e)
    {
        _scheduledContinuation.Schedule(1000, async void () => { await Save(CancellationToken); });
    }

    private async Task Load(CancellationToken cancellationToken)
    {
        try
        {
            await _fileLock.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            switch (await Serializer.Deserialize<T>(_serializer, _schemaNamespace, _schema, _cacheFile))
            {
                case SerializationSuccess<T> success:
                    if (success.ValidationEventArgs is not null &&
                        success.ValidationEventArgs.Any(args => args.Severity == XmlSeverityType.Error))
                    {
                        foreach (var args in success.ValidationEventArgs)
                            _log(args);
                        return;
                    }

                    Merge(success.Data);
                    return;
                case SerializationFailure<T> failure:
                    if (failure.Exception is DirectoryNotFoundException or FileNotFoundException)
                    {
                        Log.Info(new LogMessage(Strings.Cache_file_does_not_exist, _cacheFile));
                        return;
                    }

                    Log.Warn(new LogMessage(Strings.Unable_to_load_cache, _cacheFile, failure.Exception?.Message));
                    return;
            }
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            Log.Info(new LogMessage(Strings.Cache_file_does_not_exist, _cacheFile));
        }
        catch (Exception ex)
        {
            Log.Warn(new LogMessage(Strings.Unable_to_load_cache, _cacheFile, ex.Message));
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private void _log(ValidationEventArgs args)
    {
        Log.Error(new LogMessage(Strings.Error_validating_XML, args.Message), args.Exception);
    }

    private async Task Save(CancellationToken cancellationToken)
    {
        try
        {
            await _fileLock.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            if (!Files.CreatePathTo(_cacheFile, out var exception))
            {
                Log.Error(new LogMessage(Strings.Could_not_create_path_to_file, _cacheFile, exception.Message),
                    exception);
                return;
            }

            switch (await Serializer.Serialize(Store, _serializer, _cacheFile, cancellationToken))
            {
                case SerializationSuccess<T>:
                    Log.Info(new LogMessage(Strings.Cache_saved, _cacheFile));
                    return;
                case SerializationFailure<T> failure:
                    Log.Warn(new LogMessage(Strings.Unable_to_save_cache, _cacheFile, failure.Exception?.Message));
                    return;
            }
        }
        catch (Exception ex)
        {
            Log.Warn(new LogMessage(Strings.Unable_to_save_cache, _cacheFile, ex.Message));
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
