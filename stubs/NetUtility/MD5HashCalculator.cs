/*
 * Stand-in for NetUtility.MD5HashCalculator (NetUtility library, not served here): MD5 of a file as
 * 32 lowercase hex characters without dashes.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace NetUtility;

public static class MD5HashCalculator
{
    public static string GetHash(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
    }
}
