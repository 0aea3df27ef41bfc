// Stand-in for the program that hands files to FileRouterUploader (not the real client):
// JobClient <file> sends the full path of <file> through JobService to http://localhost:<HttpPortgRPC> (63912 when unset).
using System;
using System.IO;
using FileRouterUploader;
using Grpc.Net.Client;

try
{
    var port = Environment.GetEnvironmentVariable("HttpPortgRPC") ?? "63912";
    using var channel = GrpcChannel.ForAddress($"http://localhost:{port}");
    new JobReceiver.JobReceiverClient(channel).AddJob(new JobRequest { Path = Path.GetFullPath(args[0]) });
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
