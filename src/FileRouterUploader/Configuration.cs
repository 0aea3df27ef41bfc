using Microsoft.Extensions.Configuration;

namespace FileRouterUploader
{
    /// <summary>
    /// Service settings, bound from appsettings.json; Worker writes them back to that file
    /// </summary>
    public class Configuration
    {
        public string Url { get; set; }
        public string RedirectUrl { get; set; }
        public string UserLogin { get; set; }
        public string UserPassword { get; set; }
        public string AuthString { get; set; }
        public int ClinicId { get; set; }
        public string WorkPath { get; set; }
        public int PrepareThread { get; set; }
        public int CheckDuplicateHashThread { get; set; }
        public int UploadThread { get; set; }
        public int CacheDuplicateInterval { get; set; }
        public int MaxDaysCheckDuplicateHash { get; set; }
        public int HttpPortgRPC { get; set; }

        /// <summary>
        /// Configuration constructor
        /// </summary>
        /// <param name="configuration">Application configuration to bind</param>
        public Configuration(IConfiguration configuration)
        {
            configuration.Bind(this);
        }
    }
}
