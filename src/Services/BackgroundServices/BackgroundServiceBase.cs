using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.KdsBalancerPlugin.Services.BackgroundServices;

internal abstract class BackgroundServiceBase : IDisposable
{
    /// <summary>
    /// Set by StartAsync; calling Start twice stops the first job and replaces both the task and
    /// the token source.
    /// </summary>
    private Task? executeTask;
    private CancellationTokenSource? stoppingCts;

    public abstract Task ExecuteAsync(CancellationToken cancellationToken);


    /// <summary>
    /// The token is linked so that both the caller's token and Dispose can stop the job.
    /// </summary>
    public virtual Task StartAsync(CancellationToken cancellationToken = default)
    {
        stoppingCts?.Cancel();
        stoppingCts?.Dispose();

        // Store the task we're executing
        stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // ReSharper disable once MethodHasAsyncOverload
        executeTask = ExecuteAsync(stoppingCts.Token);

        // Returns the task only when it has already finished, so a job that fails at once shows
        // its error to the caller.
        if (executeTask.IsCompleted)
        {
            return executeTask;
        }

        // Otherwise it's running
        return Task.CompletedTask;
    }


    protected virtual void DisposeInternal()
    {
    }


    public void Dispose()
    {
        // Only signals the stop; it does not wait for ExecuteAsync to end. Disposing the source
        // also drops its registration on the caller's token.
        stoppingCts?.Cancel();
        stoppingCts?.Dispose();

        DisposeInternal();
    }
}
