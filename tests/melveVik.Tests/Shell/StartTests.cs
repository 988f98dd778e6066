/*
 * Start-up reads the appInfo section of the AppSettings.json shipped beside the program; it names
 * the application, the data folder and the documentation.
 */
using melveVik.SharedModule.Models;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace melveVik.Tests.Shell;

public class StartTests
{
    [Fact]
    public void ShippedSettingsDescribeTheApp()
    {
        IConfigurationRoot configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("AppSettings.json")
            .Build();

        var appInfo = configuration.GetSection("appInfo").Get<AppInfoModel>();

        Assert.Equal("melveVik", appInfo.Name);
        Assert.False(string.IsNullOrEmpty(appInfo.Version));
        Assert.False(string.IsNullOrEmpty(appInfo.DevelopedBy));
        Assert.StartsWith("https://", appInfo.DocumentationUrl);
    }
}
