/*
 * Extension methods that take the last or first characters of a string, returning the input
 * unchanged when it is null, empty or no longer than asked, and a helper that appends a backslash
 * to folder paths.
 */
using System;


namespace welvoVex
{
    static class Jam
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






        public static String IO_Path_AddBackslash(String path)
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



    }  // class ends

}
