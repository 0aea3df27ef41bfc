using System.Threading.Tasks;
using Grpc.Core;

namespace FileRouterUploader
{
    /// <summary>
    /// gRPC service that hands the received file paths to the worker
    /// </summary>
    public class JobService : JobReceiver.JobReceiverBase
    {
        private readonly Services.IWorker _worker;

        public JobService(Services.IWorker worker)
        {
            _worker = worker;
        }

        public override Task<JobReply> AddJob(JobRequest request, ServerCallContext context)
        {
            _worker.AddJob(request.Path);
            return Task.FromResult(new JobReply());
        }
    }
}
