/*
 * Stand-in for NetUtility.WebUrlOpener (NetUtility library, not served here): opens a URL in the
 * user's default browser.
 */
using System.Diagnostics;

namespace NetUtility;

public static class WebUrlOpener
{
    public static void Open(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
