/*
 * Finds every .dcm file under each configured folder, descending into subfolders, and launches the
 * configured program once per file with that file's path as its only argument. Settings come from
 * an optional appsettings.json, and environment variables override it.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Collections.Generic;

namespace TestUploadService
{
    class Program
    {
        /// <summary>
        /// точка входа программы
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Environment variables are added after the JSON file, so a variable with the same key
            // replaces the file's value.
            var builder = new ConfigurationBuilder().AddJsonFile("appsettings.json", true, true).AddEnvironmentVariables();
            var config = builder.Build();
            var pathToApp = config.GetValue<string>("pathApp");
            var pathDicom = config.GetValue<string>("pathDicom");
            // pathDicom holds comma-separated folders; each is trimmed, so a space after a comma
            // is not part of the next path.
            foreach (var path in pathDicom.Split(",", StringSplitOptions.TrimEntries))
            {
                foreach (var file in GetFiles(path))
                {
                    StartUpload(file, pathToApp);
                }
            }
        }


        static void StartUpload(string file, string pathApp)
        {
            var startInfo = new ProcessStartInfo(pathApp);
            startInfo.ArgumentList.Add(file);
            // The started process is not waited on, so later files launch without waiting for
            // earlier ones to finish.
            Process.Start(startInfo);
            Console.WriteLine(file);
        }
        /// <summary>
        /// Subfolders are collected depth-first before this folder's own files, so for a/b, files
        /// under b come before those directly in a.
        /// </summary>
        static IEnumerable<string> GetFiles(string start_path)
        {
            var data = new List<string>();
            foreach (var d in Directory.GetDirectories(start_path))
            {
                data.AddRange(GetFiles(d));
            }
            foreach (var f in Directory.GetFiles(start_path, "*.dcm"))
            {
                data.Add(f);
            }
            return data;
        }
    }
}
