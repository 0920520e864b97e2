/*
 * Once a day, at a local hour and minute taken from settings, calls ClearCache on every registered
 * IHasCache and then ClearOldData on the database context. ExecuteAsync gets the next run time
 * from GetNextTimeOccurrence, waits until then, runs ClearCache and loops. ClearCache catches and
 * logs each failure on its own, so one failing service skips neither the rest nor the database
 * step. _lastTimeTriggered is the only state kept between runs and feeds only the hours-waited log
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.KdsBalancerPlugin.Database.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Models.Settings;
using Brarovo.Front.Api.KdsBalancerPlugin.Services.Contracts;
using Brarovo.Front.Api.KdsBalancerPlugin.Utils;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.BackgroundServices;

/// <summary>
///     Plugin-wide service to clear in-memory data cache on settings defined time.
/// </summary>
internal sealed class CacheClearingService : BackgroundServiceBase
{
    private readonly IPluginLogger _logger;
    private readonly IReadOnlyCollection<IHasCache> _services;
    private readonly TimeProvider _timeProvider;
    private readonly PluginSettings _pluginSettings;
    private readonly IDbContext _databaseContext;

    private DateTimeOffset? _lastTimeTriggered;


    public CacheClearingService(
        IPluginLogger logger,
        IEnumerable<IHasCache> services,
        TimeProvider timeProvider,
        PluginSettings pluginSettings,
        IDbContext databaseContext)
    {
        CheckThat.IsNotNull(logger, nameof(logger));
        CheckThat.IsNotNull(services, nameof(services));
        CheckThat.IsNotNull(timeProvider, nameof(timeProvider));
        CheckThat.IsNotNull(pluginSettings, nameof(pluginSettings));
        CheckThat.IsNotNull(databaseContext, nameof(databaseContext));

        _logger = logger;
        // Copied once, so Count and each run's loop use the same fixed set of services.
        _services = services.ToArray();
        _timeProvider = timeProvider;
        _pluginSettings = pluginSettings;
        _databaseContext = databaseContext;
    }


    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // An empty set only changes the log level; the loop still runs and the database step still
        // happens daily.
        if (_services.Count == 0)
        {
            _logger.Warning($"[{nameof(CacheClearingService)}] No services for cache clearing were registered.");
        }
        else
        {
            _logger.Information(
                $"[{nameof(CacheClearingService)}] Services with cache: {_services.Count}");
        }

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                DateTime now = _timeProvider.GetLocalNow().DateTime;
                // Hour and minute are read again on every loop, so a settings change applies to
                // the next scheduled run.
                DateTime nextTimeOccurrence = GetNextTimeOccurrence(
                    now,
                    _pluginSettings.CacheClearingSettings.Hour,
                    _pluginSettings.CacheClearingSettings.Minute);

                _logger.Information($"[{nameof(CacheClearingService)}] Next clearing time [{nextTimeOccurrence}]");

                TimeSpan delay = nextTimeOccurrence - now;
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, cancellationToken);
                }

                // Checks for a stop that lands just as the wait ends. A stop during the wait
                // throws instead and is logged by the OperationCanceledException handler below.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Warning($"[{nameof(CacheClearingService)}] Service was requested to stop.");
                    return;
                }

                // Measured from the time after the wait, so a daily clearing logs about 24.
                int hoursWaited = _lastTimeTriggered == null ? 0 : (int)(_timeProvider.GetLocalNow() - _lastTimeTriggered.Value).TotalHours;

                _logger.Information(
                    $"[{nameof(CacheClearingService)}] Start cache clearing operation. " +
                    $"Hours waited from last clearance: {hoursWaited}.");

                await ClearCache();
                // The time is taken after clearing finishes, so the next GetNextTimeOccurrence
                // call sees the configured minute as already passed and schedules tomorrow rather
                // than running again today.
                _lastTimeTriggered = _timeProvider.GetLocalNow();

                _logger.Information($"[{nameof(CacheClearingService)}] End cache clearing operation.");
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Error($"[{nameof(CacheClearingService)}] Service was requested to stop.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"[{nameof(CacheClearingService)}] was aborted with error.");
        }
    }


    private async Task ClearCache()
    {
        // Each service has its own try, so one throwing cache doesn't stop the others.
        foreach (IHasCache service in _services)
        {
            try
            {
                service.ClearCache();
            }
            catch (Exception ex)
            {
                _logger.Error(
                    ex,
                    $"[{nameof(CacheClearingService)}] Cannot clear cache for service [{service.GetType().Name}]");
            }
        }

        try
        {
            // Runs after all caches, whether or not any of them failed.
            await _databaseContext.ClearOldData();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"[{nameof(CacheClearingService)}] Cannot clear database.");
        }
    }


    /// <summary>
    /// Builds today's date at the given hour and minute and moves it a day ahead unless it is
    /// strictly later than now. Example: setting 03:00, now 14:30 gives tomorrow 03:00; now 02:00
    /// gives today 03:00; now exactly 03:00 gives tomorrow. An hour above 23 rolls forward through
    /// AddHours, so 25 means 01:00 of the next day.
    /// </summary>
    private DateTime GetNextTimeOccurrence(DateTime now, int hour, int minute)
    {
        DateTime dateTime = now.Date.AddHours(hour).AddMinutes(minute);
        if (dateTime > now)
        {
            return dateTime;
        }

        return dateTime.AddDays(1);
    }
}
