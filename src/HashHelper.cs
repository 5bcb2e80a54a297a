/*
 * Computes MD5 hashes as hex text, one over a file's contents and one over a string's UTF-8 bytes.
 * Each byte is formatted with a format string from ResourceStrings.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

internal static class HashHelper
{
    internal static string ComputeFileMd5(string path)
    {
        // Any failure, such as a missing file, returns an empty string instead of throwing.
        string result = string.Empty;
        try
        {
            MD5CryptoServiceProvider myMD5 = new MD5CryptoServiceProvider();
            // The file is opened read-only with FileShare.Read, so other readers may keep it open.
            using (FileStream fsFileInfo = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                myMD5.ComputeHash(fsFileInfo);
            }
            byte[] retVal = myMD5.Hash;
            myMD5.Clear();
            StringBuilder sb = new StringBuilder(32);
            for (int i = 0; i < retVal.Length; i++)
            {
                sb.Append(retVal[i].ToString(ResourceStrings.GetString(-1150876390)));
            }
            // The result is lowercased, whatever case the format string produces.
            result = sb.ToString().ToLower();
        }
        catch { }
        return result;
    }

    internal static string ComputeTextMd5(string s)
    {
        byte[] sourceBytes = Encoding.UTF8.GetBytes(s);

        MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
        byte[] hash = md5.ComputeHash(sourceBytes);
        md5.Clear();

        string result = string.Empty;
        for (int i = 0; i < hash.Length; i++)
        {
            // Each byte's text is padded to two characters with a leading zero. A null string
            // throws from GetBytes.
            result += hash[i].ToString(ResourceStrings.GetString(-1150876383)).PadLeft(2, '0');
        }
        return result;
    }
}
