/*
 * Ties the worker's lifetime to the generic host. StartAsync calls IWorker.Start and StopAsync
 * calls IWorker.Stop, each synchronously, so both return an already completed task and neither
 * looks at the cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace FileRouterUploader
{
    /// <summary>
    /// Starts and stops the worker with the host
    /// </summary>
    public class HostService : IHostedService
    {
        private readonly Services.IWorker _worker;

        public HostService(Services.IWorker worker)
        {
            _worker = worker;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _worker.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _worker.Stop();
            return Task.CompletedTask;
        }
    }
}
