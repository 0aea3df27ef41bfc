using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace FileRouterUploader.Services
{
    /// <summary>
    /// Calls of the archive server: login, check of duplicates by hash, upload
    /// </summary>
    public class HttpUtility
    {
        private readonly Configuration _configuration;
        private readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// HttpUtility constructor
        /// </summary>
        /// <param name="configuration">Configuration object, shared with Worker</param>
        public HttpUtility(Configuration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Logs in and takes the address of the node to use
        /// </summary>
        public void Login()
        {
            var redirectUrl = Send(HttpMethod.Post, "api/login", null).GetProperty("redirectUrl").GetString();
            if (!string.IsNullOrEmpty(redirectUrl))
            {
                _configuration.RedirectUrl = redirectUrl;
            }
        }

        /// <summary>
        /// Asks whether a file with the same hash was received in the last MaxDaysCheckDuplicateHash days
        /// </summary>
        /// <param name="fileInfo">File to send</param>
        public (bool isChecked, bool isDuplicate) CheckDuplicatesByHash(UploadFileInfo fileInfo)
        {
            var answer = Send(HttpMethod.Get,
                $"api/files/exists?hash={Uri.EscapeDataString(fileInfo.FileHash)}&days={_configuration.MaxDaysCheckDuplicateHash}", null);
            return (true, answer.GetProperty("found").GetBoolean());
        }

        /// <summary>
        /// Uploads the job's .bz2 file with its tags
        /// </summary>
        /// <param name="fileInfo">File to send</param>
        public (bool isUploaded, string id) UploadFile(UploadFileInfo fileInfo)
        {
            using var file = File.OpenRead(fileInfo.Path + ".bz2");
            using var content = new MultipartFormDataContent
            {
                { new StreamContent(file), "file", fileInfo.FileName + ".bz2" },
                { new StringContent(fileInfo.FileName), "FileName" },
                { new StringContent(fileInfo.SOPInstance), "SOPInstance" },
                { new StringContent(fileInfo.NumberOfFrames.ToString()), "NumberOfFrames" },
                { new StringContent(fileInfo.ClinicId.ToString()), "ClinicId" },
                { new StringContent(fileInfo.FileHash ?? ""), "FileHash" }
            };
            return (true, Send(HttpMethod.Post, "api/files", content).GetProperty("id").GetString());
        }

        private JsonElement Send(HttpMethod method, string path, HttpContent content)
        {
            var baseUrl = string.IsNullOrEmpty(_configuration.RedirectUrl) ? _configuration.Url : _configuration.RedirectUrl;
            using var request = new HttpRequestMessage(method, $"{baseUrl.TrimEnd('/')}/{path}") { Content = content };
            request.Headers.TryAddWithoutValidation("Authorization", _configuration.AuthString);
            using var response = _client.Send(request);
            response.EnsureSuccessStatusCode();
            using var answer = JsonDocument.Parse(response.Content.ReadAsStream());
            return answer.RootElement.Clone();
        }
    }
}
