/*
 * Application identity read from the "appInfo" section of AppSettings.json.
 */
namespace melveVik.SharedModule.Models
{
    public class AppInfoModel
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string DevelopedBy { get; set; }

        public string DocumentationUrl { get; set; }
    }
}
