/*
 * Declares a disposable service that is started and stopped asynchronously, each call taking a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvarel.Services
{
    public interface IBaseService : IDisposable
    {
        Task StartAsync(CancellationToken stoppingToken);
        Task StopAsync(CancellationToken stoppingToken);
    }
}
