/*
 * Runs an IBaseService inside the host's IHostedService lifecycle. StartAsync resolves the
 * service, from a new DI scope when isScoped, and starts it with a token linked to the startup
 * token. StopAsync cancels that token, which also calls the service's StopAsync, then waits for
 * the start task or the host's stop token and disposes the token source and scope. Whether the
 * instance counts as started is read from the token source alone. Faults of a start task that is
 * still running when StartAsync returns are only logged.
 */
using Renvarel.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvarel.Services
{
    public class BaseHostedService<TService> : IHostedService, IDisposable where TService : IBaseService
    {
        /// <summary>
        /// Owned by this instance when isScoped; ReleaseResources disposes it together with the
        /// service resolved from it.
        /// </summary>
        private IServiceScope scope;
        private TService service;
        /// <summary>
        /// Task returned by the service's StartAsync; StopAsync waits on it before releasing the
        /// scope.
        /// </summary>
        private Task startTask;
        private CancellationTokenSource stoppingTokenSource;
        public IServiceProvider ServiceProvider { get; }
        private readonly bool isScoped;
        /// <summary>
        /// Protected so that subclasses can replace it with a logger named after their own type.
        /// </summary>
        protected Logger logger = LogManager.GetLogger(typeof(BaseHostedService<TService>).GetName());

        public BaseHostedService(IServiceProvider serviceProvider, bool isScoped = false)
        {
            ServiceProvider = serviceProvider;
            this.isScoped = isScoped;
        }

        public void Dispose()
        {
            logger.Trace("is disposing...");
            ReleaseResources();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {

            if (IsStarted)
            {
                logger.Trace("has already started!");
                return Task.CompletedTask;
            }

            logger.Trace($"is starting (scoped: {isScoped})...");

            stoppingTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The lambda reads the service field only when it fires, so it can be registered
            // before the service is resolved below; it fires on StopAsync or when the startup
            // token is cancelled.
            stoppingTokenSource.Token.Register(() => service.StopAsync(cancellationToken));

            if (isScoped)
            {
                scope = ServiceProvider.CreateScope();
                service = scope.ServiceProvider.GetRequiredService<TService>();
            }
            else
            {
                service = ServiceProvider.GetRequiredService<TService>();
            }

            // ExecuteAsync starts the service with the linked stopping token.
            startTask = ExecuteAsync(stoppingTokenSource.Token);
            // Task уже завершился - возвращаем его
            if (startTask.IsCompleted)
                return startTask;
            // Task ещё выполняется - при ошибке логируем исключение
            startTask.ContinueWith(
                 task => task.Exception.Handle(exception =>
                 {
                     // Returning false makes Handle rethrow inside the continuation after the
                     // exception is logged.
                     OnError(exception);
                     return false; // не обработали
                 })
                 , TaskContinuationOptions.OnlyOnFaulted);
            return Task.CompletedTask;
        }

        private Task ExecuteAsync(CancellationToken stoppingToken)
        {
            return service.StartAsync(stoppingTokenSource.Token);
        }

        private void OnError(Exception exceptionFromExecuteAsync)
        {
            logger.Error(exceptionFromExecuteAsync);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // A second StopAsync, or one before any start, returns without touching the resources.
            if (!IsStarted)
            {
                logger.Trace("has already stopped!");
                return;
            }

            logger.Trace("is stopping...");

            try
            {
                // Cancelling runs the callback registered in StartAsync, which calls the service's
                // StopAsync without awaiting it.
                stoppingTokenSource?.Cancel();
                // The scope is released only once the service has finished, or the host stops
                // waiting.
                await Task.WhenAny(startTask, Task.Delay(Timeout.Infinite, cancellationToken));
            }
            finally
            {
                ReleaseResources();
            }
        }

        /// <summary>
        /// A null source gives !(true), so false; a live, uncancelled source gives !(false), so
        /// true.
        /// </summary>
        private bool IsStarted => !(stoppingTokenSource?.IsCancellationRequested ?? true);
        /// <summary>
        /// Also called from Dispose; nulling the fields makes a repeated call a no-op.
        /// </summary>
        private void ReleaseResources()
        {
            stoppingTokenSource?.Dispose();
            stoppingTokenSource = null;
            scope?.Dispose();
            scope = null;
        }
    }
}
