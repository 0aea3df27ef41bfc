/*
 * End-to-end tests that build the service host from Program.CreateHostBuilder and run the built
 * UploadServer and JobClient programs as child processes on loopback ports. Each test writes
 * appsettings.json next to the test binaries and gets a temporary folder holding Work and storage.
 * Uploads are observed by polling storage until enough files exist and Work/ProcessingFile is
 * empty. Hosts and processes are recorded in lists, so Dispose can stop them even when a test
 * fails midway. Parallel runs are turned off because every host reads the one settings file and
 * gets the fixed HttpPortgRPC 63912.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using FileRouterUploader.Services;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileRouterUploader.Tests
{
    /// <summary>
    /// FileRouterUploader's host from Program.CreateHostBuilder against the archive server stand-in
    /// </summary>
    public sealed class ServiceTests : IDisposable
    {
        private const string Login = "tester";
        private const string Password = "tester-password";
        /// <summary>
        /// StartService rewrites this one file before each host is built, and the first test checks
        /// what the service writes back into it.
        /// </summary>
        private static readonly string Settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        private readonly string _dir = Directory.CreateTempSubdirectory("fru").FullName;
        private readonly List<IHost> _hosts = new List<IHost>();
        private readonly List<Process> _processes = new List<Process>();

        private string WorkPath => Path.Combine(_dir, "Work");
        private string Storage => Path.Combine(_dir, "storage");

        /// <summary>
        /// Hosts are stopped before the server processes are killed, and Kill(true) ends the whole
        /// process tree. A folder that cannot be deleted is tolerated so the test does not fail on
        /// cleanup.
        /// </summary>
        public void Dispose()
        {
            foreach (var host in _hosts)
            {
                try
                {
                    host.StopAsync().GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    // the host did not start
                }
                host.Dispose();
            }
            foreach (var process in _processes)
            {
                process.Kill(true);
                process.WaitForExit();
            }
            try
            {
                Directory.Delete(_dir, true);
            }
            catch (IOException)
            {
                // a worker thread that is ending may still hold a file
            }
        }

        [Fact]
        public void StartLogsInSavesAuthStringWithoutPasswordAndCreatesWorkFolders()
        {
            StartService(StartUploadServer());

            var saved = JsonDocument.Parse(File.ReadAllText(Settings)).RootElement;
            // StartService writes only UserLogin and UserPassword, so an AuthString in the file
            // must have been built by the service: Base64 of the UTF-8 login, a 0x10 byte and the
            // password, which is the same header value UploadServer requires.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Login}\x10{Password}")), saved.GetProperty("AuthString").GetString());
            // After start, the written-back file is expected to hold null for the password.
            Assert.Equal(JsonValueKind.Null, saved.GetProperty("UserPassword").ValueKind);
            Assert.Equal(63912, saved.GetProperty("HttpPortgRPC").GetInt32());
            Assert.All(new[] { "ProcessingFile", "InvalidFile", "HttpError" }, folder => Assert.True(Directory.Exists(Path.Combine(WorkPath, folder))));
        }

        [Fact]
        public void GrpcJobFromJobClientIsUploaded()
        {
            var host = StartService(StartUploadServer());
            // The host's own listening address gives the gRPC port it actually bound, and
            // JobClient reads that port from its environment variable instead of using its
            // default.
            var address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            var dicom = Dicom("a.dcm", "1.2.3.1");

            var start = Built("stubs/JobClient", "JobClient", dicom);
            start.Environment["HttpPortgRPC"] = new Uri(address).Port.ToString();
            using var client = Process.Start(start);
            client.WaitForExit();

            Assert.Equal(0, client.ExitCode);
            // The one stored file must decompress to exactly the DICOM bytes, so the job went
            // through compression and upload without changes.
            Assert.Equal(File.ReadAllBytes(dicom), FileUtilityTests.Bunzip(WaitForUploads(1).Single()));
        }

        [Fact]
        public void JobFileDroppedIntoWorkPathIsUploadedAndRemoved()
        {
            StartService(StartUploadServer());
            var job = Path.Combine(_dir, "drop.job");
            // A job file holds only the path of the DICOM file, which Dicom returns.
            File.WriteAllText(job, Dicom("a.dcm", "1.2.3.1"));

            // The job is written outside Work and then moved in whole, so the service never sees a
            // partly written job file.
            File.Move(job, Path.Combine(WorkPath, "drop.job"));

            WaitForUploads(1);
            // GetFiles lists no subfolders, so an empty result means the dropped job file was
            // removed.
            Assert.Empty(Directory.GetFiles(WorkPath));
        }

        [Fact]
        public void RepeatBySopInstanceUidWithinCacheIntervalIsNotUploaded()
        {
            var worker = StartService(StartUploadServer(), cacheMinutes: 10).Services.GetRequiredService<IWorker>();

            worker.AddJob(Dicom("a.dcm", "1.2.3.1", frames: 1));
            worker.AddJob(Dicom("copy.dcm", "1.2.3.1", frames: 2));
            worker.AddJob(Dicom("other.dcm", "1.2.3.2"));

            Assert.Equal(2, WaitForUploads(2).Length);
        }

        [Fact]
        public void RepeatByHashIsNotUploaded()
        {
            // hashDays 30 makes the service ask UploadServer whether content with the same hash
            // was stored in the last 30 days.
            var worker = StartService(StartUploadServer(), hashDays: 30).Services.GetRequiredService<IWorker>();
            var dicom = Dicom("a.dcm", "1.2.3.1");
            worker.AddJob(dicom);
            // This wait matters because UploadServer hashes only files it has already stored, so
            // the copy must be sent after the original has arrived.
            WaitForUploads(1);

            File.Copy(dicom, Path.Combine(_dir, "copy.dcm"));
            worker.AddJob(Path.Combine(_dir, "copy.dcm"));
            worker.AddJob(Dicom("other.dcm", "1.2.3.2"));

            Assert.Equal(2, WaitForUploads(2).Length);
        }

        [Fact]
        public void HashCheckThatSucceedsOnItsLastTryIsUploadedAndNotMovedToHttpError()
        {
            var url = StartUploadServer();
            var worker = StartService(url, hashDays: 30).Services.GetRequiredService<IWorker>();
            // The server is killed right after the service has logged in, so the hash check for
            // the next job finds nothing listening.
            _processes[0].Kill(true);
            _processes[0].WaitForExit();

            worker.AddJob(Dicom("a.dcm", "1.2.3.1"));
            // the first two tries fail at about 1 s and 11 s, the last one comes at about 26 s
            Thread.Sleep(16000);
            // The server restarts on the same URL, which the service keeps, because the login
            // answer's redirectUrl names the same scheme, host and port.
            StartUploadServer(url);

            WaitForUploads(1);
            // A hash check that succeeds late must still lead to an upload and leave no job in
            // HttpError.
            Assert.Empty(Directory.GetFiles(Path.Combine(WorkPath, "HttpError")));
        }

        [Fact]
        public void NonDicomJobEndsInInvalidFile()
        {
            var worker = StartService(StartUploadServer()).Services.GetRequiredService<IWorker>();
            var text = Path.Combine(_dir, "note.dcm");
            File.WriteAllText(text, "not a DICOM file");

            worker.AddJob(text);

            // ReadTags rejects a file without the DICM marker. The job is expected under
            // InvalidFile as note.dcm.job, and nothing reaches storage.
            WaitFor(() => File.Exists(Path.Combine(WorkPath, "InvalidFile", "note.dcm.job")));
            Assert.Empty(Directory.GetFiles(Storage));
        }

        [Fact]
        public void StartResumesProcessingAndHttpErrorJobs()
        {
            var url = StartUploadServer();
            FileUtility.CreateDirectoryTemp(WorkPath);
            // These files stand for what a stopped run left behind: a pending job with a .bz2 that
            // holds text, a job whose DICOM file was never created, and a job left in HttpError.
            File.WriteAllText(Path.Combine(WorkPath, "ProcessingFile", "left.job"), Dicom("a.dcm", "1.2.3.1"));
            File.WriteAllText(Path.Combine(WorkPath, "ProcessingFile", "left.bz2"), "stale");
            File.WriteAllText(Path.Combine(WorkPath, "ProcessingFile", "gone.job"), Path.Combine(_dir, "gone.dcm"));
            File.WriteAllText(Path.Combine(WorkPath, "HttpError", "failed.job"), Dicom("b.dcm", "1.2.3.2"));

            StartService(url);

            WaitForUploads(2);
            // gone.job points to a path that does not exist, so it is expected in InvalidFile
            // instead of storage or HttpError.
            WaitFor(() => File.Exists(Path.Combine(WorkPath, "InvalidFile", "gone.job")));
            Assert.Empty(Directory.GetFiles(Path.Combine(WorkPath, "HttpError")));
        }

        [Fact]
        public void StartFailsWhenArchiveServerRefusesCredentials()
        {
            var url = StartUploadServer();

            // host.Start throws from the login. The message carries the 401 that UploadServer's
            // middleware returns for a wrong Authorization value.
            var error = Assert.ThrowsAny<Exception>(() => StartService(url, password: "wrong"));

            Assert.Contains("401", error.Message);
        }

        [Fact]
        public void StartFailsWithoutCredentialsOrAuthString()
        {
            // No server is running at this URL, so the service is expected to fail on the empty
            // credentials and empty AuthString before it sends any request.
            var error = Assert.ThrowsAny<Exception>(() => StartService("http://localhost", login: "", password: ""));

            Assert.Equal("Parameters [UserLogin] and [UserPassword], or [AuthString] is empty", error.Message);
        }

        [Fact]
        public void TestUploadServiceStartsAppOnceForEachDcmFileSubfoldersFirst()
        {
            // CreateDirectory returns the sub folder, so Parent gives dirA itself.
            var dirA = Directory.CreateDirectory(Path.Combine(_dir, "dirA", "sub")).Parent.FullName;
            var dirB = Directory.CreateDirectory(Path.Combine(_dir, "dirB")).FullName;
            // The expected print order is dirA's subfolder file, then dirA's own file, then dirB.
            // note.txt is written too, but it must be skipped.
            var files = new[] { Path.Combine(dirA, "sub", "s.dcm"), Path.Combine(dirA, "a.dcm"), Path.Combine(dirB, "b.dcm") };
            foreach (var file in files.Append(Path.Combine(dirA, "note.txt")))
            {
                File.WriteAllText(file, "");
            }
            var passed = Path.Combine(_dir, "passed.txt");
            var app = Path.Combine(_dir, "record.sh");
            // Each time TestUploadService starts the script, it appends its first argument to
            // passed.txt, one line per launch.
            File.WriteAllText(app, $"#!/bin/sh\necho \"$1\" >> '{passed}'\n");
            // The executable bit lets the script be started directly. SetUnixFileMode works only
            // on Unix.
            File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var start = Built("src/TestUploadService", "TestUploadService");
            start.Environment["pathApp"] = app;
            // The folders are passed as one comma-separated value with a space after the comma.
            start.Environment["pathDicom"] = $"{dirA}, {dirB}";
            start.RedirectStandardOutput = true;
            using var run = Process.Start(start);
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the child process.
            var printed = run.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            run.WaitForExit();

            Assert.Equal(0, run.ExitCode);
            // The printed order must match exactly. The script runs may finish in any order, which
            // is why the test waits and then compares sorted lines.
            Assert.Equal(files, printed);
            WaitFor(() => File.Exists(passed) && File.ReadAllLines(passed).Length >= files.Length);
            Assert.Equal(files.OrderBy(file => file), File.ReadAllLines(passed).OrderBy(file => file));
        }

        private IHost StartService(string url, string login = Login, string password = Password, int cacheMinutes = 0, int hashDays = 0)
        {
            // The anonymous object's property names match Configuration, and WorkPath takes its
            // name from the property. No AuthString is written, so each start must build one from
            // the login and password.
            File.WriteAllText(Settings, JsonSerializer.Serialize(new
            {
                Url = url,
                UserLogin = login,
                UserPassword = password,
                WorkPath,
                PrepareThread = 1,
                CheckDuplicateHashThread = 1,
                UploadThread = 1,
                CacheDuplicateInterval = cacheMinutes,
                MaxDaysCheckDuplicateHash = hashDays,
                HttpPortgRPC = 63912
            }));
            var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
            // The host is added before Start, so Dispose still disposes a host whose start threw.
            _hosts.Add(host);
            // Start runs HostService.StartAsync, so a failing login surfaces as an exception from
            // this call.
            host.Start();
            return host;
        }

        private string StartUploadServer(string url = null)
        {
            if (url == null)
            {
                // Port 0 lets the operating system pick a free loopback port. The listener is
                // stopped so UploadServer can bind that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
                listener.Stop();
            }
            // Reusing a given URL lets a restarted server take the place of a killed one for a
            // host that has already logged in.
            _processes.Add(Process.Start(Built("stubs/UploadServer", "UploadServer", "--urls", url, "--Login", Login,
                "--Password", Password, "--StoragePath", Storage, "--Logging:LogLevel:Default", "Warning")));
            using var client = new HttpClient();
            WaitFor(() =>
            {
                try
                {
                    // The server counts as ready once it answers. Without an Authorization header
                    // the middleware replies 401, which shows the pipeline is up. Connection
                    // failures come out of .Result as AggregateException.
                    return client.PostAsync(url + "/api/login", null).Result.StatusCode == HttpStatusCode.Unauthorized;
                }
                catch (AggregateException)
                {
                    return false;
                }
            });
            return url;
        }

        /// <summary>
        /// Waits until the stand-in holds at least the count of files and Work/ProcessingFile is empty
        /// </summary>
        private string[] WaitForUploads(int count)
        {
            // Waiting for ProcessingFile to be empty as well means the assertions that follow see
            // finished jobs and not jobs still in progress.
            WaitFor(() => Directory.Exists(Storage) && Directory.GetFiles(Storage).Length >= count &&
                          !Directory.EnumerateFiles(Path.Combine(WorkPath, "ProcessingFile")).Any());
            return Directory.GetFiles(Storage);
        }

        private string Dicom(string name, string sopInstance, int frames = 0)
        {
            return TestFiles.Dicom(Path.Combine(_dir, name), sopInstance, frames);
        }

        private static ProcessStartInfo Built(string project, string name, params string[] args)
        {
            var bin = new DirectoryInfo(AppContext.BaseDirectory);
            var root = bin;
            // Walks up from the test output folder until it reaches the folder that holds the
            // solution file.
            while (!File.Exists(Path.Combine(root.FullName, "FileRouterUploader.slnx")))
            {
                root = root.Parent;
            }
            var start = new ProcessStartInfo("dotnet");
            // bin.Parent.Name is the configuration folder and bin.Name the target framework
            // folder, so the other project must be built with the same configuration and framework
            // as the tests.
            start.ArgumentList.Add(Path.Combine(root.FullName, project, "bin", bin.Parent.Name, bin.Name, name + ".dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            return start;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // 60 seconds covers the hash-check retry test, whose last try comes at about 26
            // seconds.
            var deadline = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(200);
            }
        }
    }
}
