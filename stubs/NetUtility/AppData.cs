/*
 * Stand-in for NetUtility.AppData (NetUtility library, not served here): the per-user data folder
 * ApplicationData/<developedBy>/<appName>, created on construction, and paths inside it.
 */
using System;
using System.IO;

namespace NetUtility;

public class AppData
{
    public AppData(string developedBy, string appName)
    {
        DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), developedBy, appName);
        Directory.CreateDirectory(DirectoryPath);
    }

    public string DirectoryPath { get; }

    public string GetPath(string name)
    {
        return Path.Combine(DirectoryPath, name);
    }
}
