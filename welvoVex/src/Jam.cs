/*
 * Extension methods that take the last or first characters of a string, returning the input
 * unchanged when it is null, empty or no longer than asked, and a helper that appends a backslash
 * to folder paths; also reads a text from an http address and gives a file's MD5 checksum.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;


namespace welvoVex
{
    public static class Jam
    {

        /// <summary>
        /// Keeps the last length characters: for "abcdef" and length 2 the start index is 6 - 2 =
        /// 4, giving "ef".
        /// </summary>
        public static String Right(this String value, int length)
        {
            if(value == null) { return null; }
            if(String.IsNullOrEmpty(value) == true) { return value; }
            // else
            if (length >= value.Length) return value;
            // else
            return value.Substring(value.Length - length);
        }



        public static String Left(this String value, int length)
        {
            if (value == null) { return null; }
            if (String.IsNullOrEmpty(value) == true) { return value; }
            // else
            if (length >= value.Length) return value;
            // else
            return value.Substring(0, length);

        }






        public static String IO_Path_AddBackslash(this String path)
        {
            if (path == null)
            {
                return null;
            }
            // else
            if (String.IsNullOrEmpty(path))
            {
                return path;
            }
            // else
            if (Right(path, 1) != @"\")
            {
                // Only the last character is checked, so "C:\data" becomes "C:\data\" while a path
                // already ending in a backslash is returned unchanged.
                return path + @"\";
            }
            // else
            return path;
        }

        /// <summary>
        /// Returns the text found at an http address.
        /// </summary>
        public static async Task<String> GetTextFileFromHttpAsync(String url)
        {
            using (var client = new HttpClient())
            {
                return await client.GetStringAsync(url);
            }
        }

        /// <summary>
        /// The file's MD5 as lower-case hex, the form md5sum prints.
        /// </summary>
        public static String FileCheckSum(String fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return Convert.ToHexStringLower(MD5.HashData(stream));
            }
        }

    }  // class ends

}
