/*
 * Runs one cancellable background loop per subscription. Start launches the subclass's
 * DefaultMessageProcessorAsync on the thread pool with a fresh token source. Stop cancels it,
 * waits for it and resets the state; Dispose calls Stop.
 */
using Microsoft.Extensions.Logging;

namespace Elladex.Nats.Subscriptions;

internal abstract class SubscriptionBase(ILogger logger) : IDisposable
{
    // ReSharper disable once InconsistentNaming
    protected CancellationTokenSource? _cts;
    private Task? _subscriptionTask;
    protected readonly ILogger _logger = logger;

    internal void Start()
    {
        // A running loop makes Start a no-op. A finished or faulted loop is cleaned up and
        // restarted.
        if (_subscriptionTask is { IsCompleted: false })
        {
            return;
        }
        Stop();
        _cts = new CancellationTokenSource();
        _subscriptionTask = Task.Run(DefaultMessageProcessorAsync, _cts.Token);
    }

    internal void Stop()
    {
        // Repeated calls return early, so Stop and Dispose are safe to call more than once.
        if (_cts is null || _cts.IsCancellationRequested)
        {
            return;
        }

        try
        {
            _cts.Cancel();
            // Blocks until the loop exits; the loop's failure surfaces here wrapped in an
            // AggregateException.
            _subscriptionTask?.Wait();
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is TaskCanceledException))
        {
            // An ordinary stop: the loop ended by the cancellation above, so it is no error.
            _logger.LogDebug("Подписка {SubscriptionType} остановлена", GetType().Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "При остановке подписки {SubscriptionType} произошла ошибка", GetType().Name);
        }
        finally
        {
            // Clearing these fields lets Start run again later.
            _cts.Dispose();
            _cts = null;
            _subscriptionTask = null;
        }
    }

    protected abstract Task DefaultMessageProcessorAsync();

    public void Dispose()
    {
        Stop();
    }
}
