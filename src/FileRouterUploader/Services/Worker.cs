/*
 * Runs a multi-threaded pipeline that takes source file paths, prepares them, optionally checks
 * them for duplicates on the server, and uploads them. Paths enter _filesQueue from AddJob, from
 * .job files dropped into the work folder, from unfinished work found at startup and from
 * HttpError job files. PrepareFile threads write a job file and a compressed copy, then pass an
 * UploadFileInfo to the hash-check queue or straight to the upload queue. Deleting and moving
 * files is handed to dedicated threads through their own queues. Start must authorize, then
 * recover unfinished work, then start the threads; Stop only clears the flag every loop polls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using NLog;

namespace FileRouterUploader.Services
{
    /// <summary>
    /// Start begins processing, Stop ends the polling loops, and AddJob queues one source path.
    /// </summary>
    public interface IWorker
    {
        void Start();
        void Stop();
        void AddJob(string path);
    }

    public class Worker : IWorker
    {
        /// <summary>
        /// Source file paths waiting for PrepareFile. It is fed by AddJob, the file watcher,
        /// startup recovery and HttpError recovery.
        /// </summary>
        private ConcurrentQueue<string> _filesQueue = new ConcurrentQueue<string>();
        private ConcurrentQueue<UploadFileInfo> _readyToUploadQueue = new ConcurrentQueue<UploadFileInfo>();
        private ConcurrentQueue<UploadFileInfo> _readyToCheckDuplicatesQueue = new ConcurrentQueue<UploadFileInfo>();
        private ConcurrentQueue<MoveFileModel> _filesToMoveQueue = new ConcurrentQueue<MoveFileModel>();
        private ConcurrentQueue<string> _filesToDeleteQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Maps each SOPInstance value to the time until which a repeat counts as a duplicate.
        /// PrepareFile adds entries, HTTP failures remove them so the file can be retried, and
        /// StartCleaning sweeps out expired ones.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _duplicateSopDictionary = new ConcurrentDictionary<string, DateTime>();
        private ConcurrentQueue<string> _fileWatcherQueue = new ConcurrentQueue<string>();
        private HttpUtility _http;
        private Configuration _configuration;
        /// <summary>
        /// Polled by every worker loop; after Stop sets it to false, each loop exits after its
        /// current item or sleep.
        /// </summary>
        private bool _working = true;
        private readonly Logger _logger;

        /// <summary>
        /// Worker constructor
        /// </summary>
        /// <param name="configuration">Configuration object</param>
        public Worker(Configuration configuration)
        {
            _configuration = configuration;

            _logger = LogManager.GetCurrentClassLogger();
            
            // When only a login and password are configured, they are joined by the 0x10 character
            // and encoded into AuthString, and the password is cleared. As a result, the
            // configuration that CheckAuthString later saves holds the encoded form and no
            // password.
            if (string.IsNullOrEmpty(_configuration.AuthString) && !string.IsNullOrEmpty(_configuration.UserLogin) &&
                !string.IsNullOrEmpty(_configuration.UserPassword))
            {
                _configuration.AuthString = CryptUtil.CodeString($"{_configuration.UserLogin}\x10{_configuration.UserPassword}");
                _configuration.UserPassword = null;
            }

            _http = new HttpUtility(_configuration);

            // The default work folder is Work under the current directory. Later steps expect
            // ProcessingFile, InvalidFile and HttpError folders beneath it.
            if (string.IsNullOrEmpty(_configuration.WorkPath))
            {
                _configuration.WorkPath = Path.Combine(Directory.GetCurrentDirectory(), "Work");
            }
            FileUtility.CreateDirectoryTemp(_configuration.WorkPath);
        }

        /// <summary>
        /// Проверка не достоявшей работы после падения/закрытия/перезагрузки
        /// </summary>
        private void CheckUnfinishedWork()
        {
            // Must run before the threads start, so recovered paths are queued ahead of new work.
            // ProcessingFile holds .bz2 files from interrupted compression and .job files from
            // interrupted preparation. The .bz2 files are deleted in a loop of three tries that
            // sleeps two seconds after a failed one.
            var jobFiles = Directory.GetFiles(Path.Combine(_configuration.WorkPath, "ProcessingFile"));

            var processingFiles = new List<string>();

            foreach (var jobFile in jobFiles)
            {
                var ex = Path.GetExtension(jobFile);
                // Не завершенное распаковка в zip ...*.dcm.bz2
                if (ex == ".bz2")
                {
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            File.Delete(jobFile);
                        }
                        catch
                        {
                            Thread.Sleep(2000);
                        }
                    }
                    
                }
                // Не законченная обработка очереди  ...*.job
                else if (ex == ".job")
                {
                    processingFiles.Add(jobFile);
                }
            }

            // Job files left in the work folder root are recovered in the same way.
            processingFiles.AddRange(Directory.GetFiles(_configuration.WorkPath, "*.job"));

            foreach (var file in processingFiles)
            {
                using (var streamReader = new StreamReader(file))
                {
                    // A job file's whole content is the source file path. An existing source is
                    // requeued and the old job file deleted, since PrepareFile writes a new one; a
                    // missing source sends the job file to InvalidFile.
                    var path = streamReader.ReadToEnd();
                    
                    _logger.Info($"Unfinished work file accepted: {path}");
                    
                    if (File.Exists(path))
                    {
                        _filesQueue.Enqueue(path);
                        _filesToDeleteQueue.Enqueue(file);
                    }
                    else
                    {
                        _logger.Error($"No dicom file: {path}");
                        _filesToMoveQueue.Enqueue(new MoveFileModel()
                        {
                            SourceFile = file,
                            DestFile = Path.Combine(_configuration.WorkPath, "InvalidFile", Path.GetFileName(file))
                        });
                    }

                    // A matching .err file in the work folder root is deleted along with the
                    // recovered job.
                    var jobFileError = Path.Combine(_configuration.WorkPath, $"{Path.GetFileNameWithoutExtension(file)}.err");
                    if (File.Exists(jobFileError))
                    {
                        _filesToDeleteQueue.Enqueue(jobFileError);
                    }
                }
            }
        }

        /// <summary>
        /// Подготовка файла к отправке
        /// </summary>
        private void PrepareFile()
        {
            // Each thread gets its own hasher, reused for every file and disposed when the loop
            // ends, because a HashAlgorithm instance must not be shared across threads.
            var sha256 = SHA256.Create();
            while (_working)
            {
                if (!_filesQueue.IsEmpty)
                {
                    // IsEmpty is only a hint. Several PrepareFile threads race for items, so
                    // TryDequeue can still fail, and the loop then simply polls again.
                    if (_filesQueue.TryDequeue(out var path))
                    {
                        if (!File.Exists(path))
                        {
                            _logger.Error($"No File: {path}");
                            continue;
                        }
                        
                        _logger.Info($"Start prepare file: {path}");

                        var fileName = Path.GetFileName(path);
                        var fileNameJob = FileUtility.GenerateNameJob(fileName);
                        // Later stages address the working files as filePathJob plus .job and
                        // .bz2. That is why every failure below moves filePathJob.job to
                        // InvalidFile.
                        var filePathJob = Path.Combine(_configuration.WorkPath, "ProcessingFile", fileNameJob);
                        try
                        {
                            FileUtility.SaveFileJob(path, filePathJob);
                        }
                        catch
                        {
                            _logger.Error($"Error creating job file: {path}");
                            continue;
                        }
                        
                        (string sopInstance, int numberOfFrames) tagInfo = new("", 0);
                        try
                        {
                            // If the tags cannot be read, the job file moves to InvalidFile and
                            // the file is skipped; the source stays in place.
                            tagInfo = FileUtility.ReadTags(path);
                        }
                        catch
                        {
                            _logger.Error($"Error reading dicom tags: {path}");
                            _filesToMoveQueue.Enqueue(new MoveFileModel()
                            {
                                SourceFile = filePathJob + ".job",
                                DestFile = Path.Combine(_configuration.WorkPath, "InvalidFile", fileName+ ".job")
                            });
                            continue;
                        }

                        var uploadInfo = new UploadFileInfo()
                        {
                            Path = path,
                            SOPInstance = tagInfo.sopInstance,
                            NumberOfFrames = tagInfo.numberOfFrames,
                            FileName = fileName
                        };

                        // Example with CacheDuplicateInterval 10: a SOP first seen at 12:00 is
                        // stored with 12:10. The same SOP at 12:05 finds 12:10 >= 12:05, so its
                        // job file is deleted and the file is skipped. At 12:15 the stored time
                        // has passed and the file continues. A zero or negative interval turns
                        // this check off.
                        if (_configuration.CacheDuplicateInterval > 0)
                        {
                            if (!_duplicateSopDictionary.TryAdd(tagInfo.sopInstance, DateTime.Now.AddMinutes(_configuration.CacheDuplicateInterval)))
                            {
                                if (_duplicateSopDictionary.TryGetValue(tagInfo.sopInstance, out var expires) && expires >= DateTime.Now)
                                {
                                    _logger.Info($"Duplicate by SOPInstanceUID file: {path}");
                                    _filesToDeleteQueue.Enqueue($"{filePathJob}.job");
                                    continue;
                                }
                            }
                        }

                        uploadInfo.FileNameJob = fileNameJob;

                        try
                        {
                            // Later stages expect the compressed output at filePathJob.bz2. From
                            // here on, Path holds the job base path rather than the source path.
                            FileUtility.Compress(uploadInfo.Path, filePathJob);
                            uploadInfo.Path = filePathJob;
                            uploadInfo.ClinicId = _configuration.ClinicId;
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e);
                            _filesToMoveQueue.Enqueue(new MoveFileModel()
                            {
                                SourceFile = filePathJob + ".job",
                                DestFile = Path.Combine(_configuration.WorkPath, "InvalidFile", fileName+ ".job")
                            });
                            continue;
                        }
                        
                        // The hash check runs only when MaxDaysCheckDuplicateHash is positive, the
                        // same condition under which StartWorkingThreads starts the hash-check
                        // threads; otherwise the file goes straight to upload.
                        if (_configuration.MaxDaysCheckDuplicateHash > 0)
                        {
                            try
                            {
                                using (var fileStream = new FileStream($"{uploadInfo.Path}.bz2", FileMode.Open))
                                {
                                    fileStream.Position = 0;
                                    // SHA-256 of the compressed file, written as 64 uppercase hex
                                    // characters (32 bytes, two digits each).
                                    var hashValue = sha256.ComputeHash(fileStream);
                                    var hashSB = new StringBuilder();
                                    for (int i = 0; i < hashValue.Length; i++)
                                    {
                                        hashSB.Append($"{hashValue[i]:X2}");
                                    }
                                    uploadInfo.FileHash = hashSB.ToString();
                                    _readyToCheckDuplicatesQueue.Enqueue(uploadInfo);
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e);
                                _filesToMoveQueue.Enqueue(new MoveFileModel()
                                {
                                    SourceFile = filePathJob + ".job",
                                    DestFile = Path.Combine(_configuration.WorkPath, "InvalidFile", fileName+ ".job")
                                });
                                continue;
                            }
                        }
                        else
                        {
                            _readyToUploadQueue.Enqueue(uploadInfo);
                        }
                        _logger.Info($"Finish prepare file: {path}");
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
            sha256.Dispose();
        }

        /// <summary>
        /// Проверка дубликатов по хешу
        /// </summary>
        private void CheckDuplicatesByHash()
        {
            while (_working)
            {
                if (!_readyToCheckDuplicatesQueue.IsEmpty)
                {
                    if (_readyToCheckDuplicatesQueue.TryDequeue(out var fileInfo))
                    {
                        _logger.Info($"Checking duplicates by hash: {fileInfo.FileName}");

                        // Makes up to three attempts. An attempt that throws sleeps 10, then 15,
                        // then 20 seconds, while a call that returns isChecked false counts as an
                        // attempt with no wait. Only a checked result breaks out before repeat is
                        // incremented, so repeat reaching 3 means every attempt failed.
                        var repeat = 0;
                        var waitMs = 10000;
                        while (repeat < 3)
                        {
                            try
                            {
                                var (isChecked, isDuplicate) = _http.CheckDuplicatesByHash(fileInfo);
                                if (isChecked)
                                {
                                    if (isDuplicate)
                                    {
                                        _logger.Info($"File is duplicate by hash: {fileInfo.FileName}");
                                        // A server-side duplicate discards both working files; the
                                        // source file is not touched.
                                        _filesToDeleteQueue.Enqueue(fileInfo.Path + ".bz2");
                                        _filesToDeleteQueue.Enqueue(fileInfo.Path + ".job");
                                    }
                                    else
                                    {
                                        _readyToUploadQueue.Enqueue(fileInfo);
                                    }
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.Error($"Count {repeat}. " + e);
                                Thread.Sleep(waitMs);
                                waitMs += 5000;
                            }
                            repeat++;
                        }

                        if (repeat >= 3)
                        {
                            // Releasing the SOP from the cache means a later resend of the same
                            // file within the cache interval is not dropped as a duplicate.
                            _duplicateSopDictionary.Remove(fileInfo.SOPInstance, out _);
                            // The job file goes to HttpError, where StartHttpErrorFiles requeues
                            // its source on the next start. The .bz2 stays in ProcessingFile, and
                            // CheckUnfinishedWork deletes it then.
                            _filesToMoveQueue.Enqueue(new MoveFileModel()
                            {
                                SourceFile = fileInfo.Path + ".job",
                                DestFile = Path.Combine(_configuration.WorkPath, "HttpError", fileInfo.FileNameJob + ".job")
                            });
                            _logger.Error($"Http error while checking duplicatse by hash: {fileInfo.FileName}");
                        }
                        else
                        {
                            _logger.Info($"Finish checking duplicates by hash: {fileInfo.FileName}");
                        }
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Отправка файла
        /// </summary>
        private void UploadFile()
        {
            while (_working)
            {
                if (!_readyToUploadQueue.IsEmpty)
                {
                    if (_readyToUploadQueue.TryDequeue(out var fileInfo))
                    {
                        _logger.Info($"Start upload file: {fileInfo.FileName}");

                        var fileId = "";
                        var repeat = 0;
                        // Uses the same retry scheme as the hash check, with waits of 5, 10 and 15
                        // seconds. A successful upload queues both working files for deletion.
                        var waitMs = 5000;
                        while (repeat < 3)
                        {
                            try
                            {
                                var (isUploaded, id) = _http.UploadFile(fileInfo);
                                if (isUploaded)
                                {
                                    fileId = id;
                                    _filesToDeleteQueue.Enqueue(fileInfo.Path + ".bz2");
                                    _filesToDeleteQueue.Enqueue(fileInfo.Path + ".job");
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                _logger.Error($"Count {repeat}. " + e);
                                Thread.Sleep(waitMs);
                                waitMs += 5000;
                            }
                            repeat++;
                        }
                        
                        if (repeat >= 3)
                        {
                            // Failure handling matches CheckDuplicatesByHash: the SOP is released
                            // from the cache and the job file moves to HttpError.
                            _duplicateSopDictionary.Remove(fileInfo.SOPInstance, out _);
                            _filesToMoveQueue.Enqueue(new MoveFileModel()
                            {
                                SourceFile = fileInfo.Path + ".job",
                                DestFile = Path.Combine(_configuration.WorkPath, "HttpError", fileInfo.FileNameJob + ".job")
                            });
                            _logger.Error($"Invalid upload file: {fileInfo.FileName}");
                        }
                        else
                        {
                            _logger.Info($"Finish upload file: {fileInfo.FileName} _id={fileId}");
                        }
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Очистка ошибочных файлов
        /// </summary>
        private void StartCleaning()
        {
            // File deletion and cache expiry share this one thread.
            var duplicateCacheCleanDate = DateTime.Now;
            
            while (_working)
            {
                if (_filesToDeleteQueue.Count > 0)
                {
                    // The count is taken first, so files that fail to delete and are requeued wait
                    // for the next pass instead of spinning in this one. A file that stays locked
                    // keeps being retried on later passes.
                    var count = _filesToDeleteQueue.Count;
                    for (int i = 0; i < count; i++)
                    {
                        _filesToDeleteQueue.TryDequeue(out var file);
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                            _filesToDeleteQueue.Enqueue(file);
                        }
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }

                // Removes SOP entries whose expiry has passed, then resets the sweep timestamp.
                // ConcurrentDictionary allows removal while it is being enumerated.
                if (_duplicateSopDictionary.Count > 0 && (DateTime.Now - duplicateCacheCleanDate).Minutes >= 5)
                {
                    foreach (var duplSop in _duplicateSopDictionary)
                    {
                        if (duplSop.Value < DateTime.Now)
                        {
                            _duplicateSopDictionary.Remove(duplSop.Key, out _);
                        }
                    }
                    duplicateCacheCleanDate = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Перемещение файлов
        /// </summary>
        private void StartMoveFile()
        {
            while (_working)
            {
                if (_filesToMoveQueue.Count > 0)
                {
                    if (_filesToMoveQueue.TryDequeue(out var file))
                    {
                        // Makes up to three moves with waits of 3, 6 and 9 seconds, overwriting
                        // any existing target. Only the last error is logged, after which the move
                        // is dropped and the source stays where it was.
                        var repeat = 0;
                        var waitMs = 3000;
                        while (repeat < 3)
                        {
                            try
                            {
                                File.Move(file.SourceFile, file.DestFile, true);
                                break;
                            }
                            catch (Exception e)
                            {
                                repeat++;
                                Thread.Sleep(waitMs);
                                waitMs += 3000;

                                if (repeat == 3)
                                {
                                    _logger.Error(e);
                                }   
                            }
                        }
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Проверка ошибок Http
        /// </summary>
        private void StartHttpErrorFiles()
        {
            // Runs once per start rather than looping. Job files in HttpError from earlier failed
            // sends are read and their sources requeued, handled the same way as in startup
            // recovery.
            var httpErrorFolder = Path.Combine(_configuration.WorkPath, "HttpError");
            if (Directory.Exists(httpErrorFolder))
            {
                var httpErrorFiles = Directory.GetFiles(httpErrorFolder, "*.job");

                foreach (var file in httpErrorFiles)
                {
                    try
                    {
                        using (var streamReader = new StreamReader(file))
                        {
                            var path = streamReader.ReadToEnd();
                            if (File.Exists(path))
                            {
                                _filesQueue.Enqueue(path);
                                _filesToDeleteQueue.Enqueue(file);
                            }
                            else
                            {
                                _logger.Error($"No dicom file: {path}");
                                _filesToMoveQueue.Enqueue(new MoveFileModel()
                                {
                                    SourceFile = file,
                                    DestFile = Path.Combine(_configuration.WorkPath, "InvalidFile", Path.GetFileName(file))
                                });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// Добавление задания
        /// </summary>
        /// <param name="path"></param>
        public void AddJob(string path)
        {
            // Paths are queued without a check; PrepareFile logs and drops any path whose file
            // does not exist.
            _logger.Info($"File accepted from gRPC: {path}");
            _filesQueue.Enqueue(path);
        }

        private void FileWatcherFileCreated(object sender, FileSystemEventArgs e)
        {
            // Raised on the watcher's own thread, so it only queues the path and leaves reading to
            // StartFileWatcherThread.
            _fileWatcherQueue.Enqueue(e.FullPath);
        }
        
        /// <summary>
        /// Запуск считывания задании с диска
        /// </summary>
        private void StartFileWatcherThread()
        {
            // The watcher lives for the whole loop and is disposed when the thread exits after
            // Stop. It reports only .job files created directly in the work folder, using a
            // 16384-byte event buffer.
            using var watcher = new FileSystemWatcher(_configuration.WorkPath);

            watcher.InternalBufferSize = 16384;
            watcher.NotifyFilter = NotifyFilters.FileName;

            watcher.Created += FileWatcherFileCreated;
            
            watcher.Filter = "*.job";
            watcher.IncludeSubdirectories = false;
            watcher.EnableRaisingEvents = true;

            while (_working)
            {
                if (_fileWatcherQueue.Count > 0)
                {
                    if (_fileWatcherQueue.TryDequeue(out var file))
                    {
                        try
                        {
                            // The job file content is the source path. An empty file queues
                            // nothing but is still deleted.
                            var path = "";
                            using (var streamReader = new StreamReader(file))
                            {
                                path = streamReader.ReadToEnd();
                            }

                            if (!string.IsNullOrEmpty(path))
                            {
                                _filesQueue.Enqueue(path);
                                _logger.Info($"File accepted: {path}");
                            }

                            _filesToDeleteQueue.Enqueue(file);
                        }
                        catch (IOException e)
                        {
                            // A job file still held open by its writer raises this message, so its
                            // path is requeued and read again on a later pass. Other IO errors are
                            // only logged, and that job file is not deleted.
                            if (e.Message.StartsWith("The process cannot access the file"))
                            {
                                _fileWatcherQueue.Enqueue(file);
                            }
                            else
                            {
                                _logger.Error(e);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e);
                        }
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Thread counts come from configuration, and a zero count starts no threads for that
        /// stage. The threads are not kept or joined, so stopping depends on each loop seeing
        /// _working.
        /// </summary>
        private void StartWorkingThreads()
        {
            var cleaningThread = new Thread(StartCleaning);
            cleaningThread.Start();
            
            var moveFileThread = new Thread(StartMoveFile);
            moveFileThread.Start();
            
            var httpErrorThread = new Thread(StartHttpErrorFiles);
            httpErrorThread.Start();
            
            var fileWatcherThread = new Thread(StartFileWatcherThread);
            fileWatcherThread.Start();
            
            for (int i = 0; i < _configuration.PrepareThread; i++)
            {
                var thread = new Thread(PrepareFile);
                thread.Start();
            }
            
            if (_configuration.MaxDaysCheckDuplicateHash > 0)
            {
                for (int i = 0; i < _configuration.CheckDuplicateHashThread; i++)
                {
                    var thread = new Thread(CheckDuplicatesByHash);
                    thread.Start();
                }
            }

            for (int i = 0; i < _configuration.UploadThread; i++)
            {
                var thread = new Thread(UploadFile);
                thread.Start();
            }
        }

        private void CheckAuthString()
        {
            try
            {
                // Either AuthString or both the login and the password must be set. The
                // constructor has already turned a login and password into AuthString when one was
                // missing.
                if (string.IsNullOrEmpty(_configuration.AuthString))
                {
                    if (string.IsNullOrEmpty(_configuration.UserLogin) ||
                        string.IsNullOrEmpty(_configuration.UserPassword))
                    {
                        throw new Exception(
                            "Parameters [UserLogin] and [UserPassword], or [AuthString] is empty");
                    }
                }

                // Login is tried three times with waits of 10, 15 and 20 seconds, clearing
                // RedirectUrl after each failure. The last exception is rethrown after the third
                // failure.
                var repeat = 0;
                var timeout = 10000;
                Exception exception = null;
                
                while (repeat < 3)
                {
                    try
                    {
                        repeat++;
                        _http.Login();
                        break;
                    }
                    catch (Exception e)
                    {
                        exception = e;
                        _configuration.RedirectUrl = null;
                        Thread.Sleep(timeout);
                        timeout += 5000;
                    }

                    if (repeat == 3)
                    {
                        if (exception != null)
                            throw exception;
                        
                        throw new Exception(
                            $"No connection: {(string.IsNullOrEmpty(_configuration.RedirectUrl) ? _configuration.Url : _configuration.RedirectUrl)}");
                    }
                }

                // After a successful login, the whole configuration is written over
                // appsettings.json in the application folder, which persists any AuthString built
                // in the constructor.
                string filePath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                string jsonString = JsonSerializer.Serialize(_configuration, new JsonSerializerOptions() { WriteIndented = true });
                File.WriteAllText(filePath, jsonString);
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so Start stops before recovering work or
                // starting any thread.
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Order matters: authorization must succeed first, and recovery queues leftover paths
        /// before the threads start consuming.
        /// </summary>
        public void Start()
        {
            _logger.Info("Service started. Checking authorization.");
            
            CheckAuthString();
            
            _logger.Info("Authorization success.");
            
            CheckUnfinishedWork();
            
            StartWorkingThreads();
        }

        public void Stop()
        {
            // Only clears the flag. Threads finish their current item, so a thread inside a retry
            // loop can stay busy for tens of seconds after Stop.
            _working = false;
            _logger.Info("Service stopped.");
        }
    }
}
