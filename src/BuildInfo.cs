/*
 * Static helpers: GetVersion returns the executing assembly's version as a dotted string, and
 * ComputeMd5Hex returns the MD5 hash of a string's UTF-8 bytes in hex.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;
using System.Security.Cryptography;

public class BuildInfo
{
    public static string GetVersion()
    {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    public static string ComputeMd5Hex(string input)
    {
        // Use input string to calculate MD5 hash
        MD5 md5 = System.Security.Cryptography.MD5.Create();
        byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
        byte[] hash = md5.ComputeHash(inputBytes);

        // Convert the byte array to hexadecimal string
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < hash.Length; i++)
        {
            // Each of the 16 hash bytes becomes two lowercase hex digits, so 10 gives "0a" and the
            // result is always 32 characters.
            sb.Append(hash[i].ToString("x2"));
        }
        return sb.ToString();
    }        
}
