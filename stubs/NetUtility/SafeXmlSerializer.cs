/*
 * Stand-in for NetUtility.SafeXmlSerializer (NetUtility library, not served here): XML file
 * serialization that writes to a temporary file first, so a failed write leaves the old file intact.
 */
using System.IO;
using System.Xml.Serialization;

namespace NetUtility;

public static class SafeXmlSerializer
{
    public static void Serialize<T>(T obj, string path)
    {
        var tempPath = path + ".tmp";
        using (var stream = File.Create(tempPath))
        {
            new XmlSerializer(typeof(T)).Serialize(stream, obj);
        }

        File.Move(tempPath, path, true);
    }

    public static T Deserialize<T>(string path)
    {
        using var stream = File.OpenRead(path);
        return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
    }
}
