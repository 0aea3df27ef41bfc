/*
 * Hosts the uploader as a Windows service that also serves gRPC. Main reads the gRPC port first.
 * It then builds a generic host that registers the hosted service, a shared Configuration and a
 * single Worker, runs Kestrel with the gRPC startup and sends logging to NLog. Because the Worker
 * is registered as a singleton, every component that resolves IWorker gets the same instance.
 */
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using NLog.Extensions.Logging;

namespace FileRouterUploader
{
    /// <summary>
    /// Describes one file as it moves through the worker's queues. Path starts as the source file
    /// and is switched to the job base path once compression succeeds.
    /// </summary>
    public class UploadFileInfo
    {
        public string FileName { get; set; }
        public string FileNameJob { get; set; }
        public string Path { get; set; }
        public int ClinicId { get; set; }
        public string SOPInstance { get; set; }
        public int NumberOfFrames { get; set; }
        public string FileHash { get; set; }
    }
    
    internal class Program
    {
        /// <summary>
        /// Set in Main before the host is built, because the Kestrel options lambda reads it when
        /// the host starts.
        /// </summary>
        private static int _port;

        static void Main(string[] args)
        {
            var builder = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json", true, true)
                .AddEnvironmentVariables();
            // The port comes from appsettings.json, which is optional here, or from an environment
            // variable; it defaults to 63912 when neither sets HttpPortgRPC.
            _port = builder.Build().GetValue<int>("HttpPortgRPC", 63912);
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostContext, configuration) =>
                {
                    // The base path is the executable's folder, so appsettings.json is found even
                    // when the service starts with another working directory. Unlike in Main, the
                    // file is not optional here.
                    configuration
                        .SetBasePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
                        .AddJsonFile("appsettings.json")
                        .Build();
                })
                .UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<HostService>();
                    services.AddSingleton<Configuration>();
                    services.AddSingleton<Services.IWorker, Services.Worker>();
                })
                .ConfigureWebHostDefaults(builder =>
                    builder
                        .ConfigureKestrel(options =>
                        {
                            options.ListenAnyIP(_port, listenOptions =>
                            {
                                // HTTP/2 only, as gRPC runs over it, listening on all interfaces.
                                listenOptions.Protocols = HttpProtocols.Http2;
                            });
                        })
                        .UseKestrel()
                        .UseStartup<GrpcServerStartup>())
                .ConfigureLogging((host, logging) =>
                    {
                        // Default providers are removed, so NLog, configured from the host
                        // configuration, is the logging output.
                        logging.ClearProviders();
                        logging.SetMinimumLevel(LogLevel.None);
                        logging.AddNLog(host.Configuration);
                    });
        }

        public class GrpcServerStartup
        {
            public void ConfigureServices(IServiceCollection services)
            {
                services.AddGrpc();
            }

            public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
            {
                app.UseRouting();

                app.UseEndpoints(endpoints => { endpoints.MapGrpcService<JobService>(); });
            }
        }
    }
}
