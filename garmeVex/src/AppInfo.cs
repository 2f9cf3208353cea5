/*
 * Describes the running application for the update check: its name, its file, the folder of that
 * file with a trailing separator, and its version. AppVersion holds four version numbers, gives a
 * short title and compares two versions number by number.
 */
using System.IO;

namespace garmeVex
{
    public class AppInfo
    {
        public AppInfo(string appName, string fullFileName, AppVersion version)
        {
            AppName = appName;
            FullFileName = fullFileName;
            Version = version;
        }

        public string AppName { get; private set; }

        public string FullFileName { get; private set; }

        public string FilePath
        {
            get { return Path.GetDirectoryName(FullFileName) + Path.DirectorySeparatorChar; }
        }

        public AppVersion Version { get; private set; }
    }

    public enum AppVersionCompare
    {
        Equal = 0,
        LeftMore = 1,
        RightMore = 2,
    }

    public class AppVersion
    {
        public AppVersion(int ver1, int ver2, int ver3, int ver4)
        {
            Ver1 = ver1;
            Ver2 = ver2;
            Ver3 = ver3;
            Ver4 = ver4;
        }

        public int Ver1 { get; private set; }

        public int Ver2 { get; private set; }

        public int Ver3 { get; private set; }

        public int Ver4 { get; private set; }

        /// <summary>
        /// The first two numbers always, the later ones only while they are not zero: 2.1.0.0
        /// gives "2.1", 2.1.3.0 gives "2.1.3".
        /// </summary>
        public string Title
        {
            get
            {
                string title = Ver1 + "." + Ver2;
                if (Ver3 != 0 || Ver4 != 0)
                {
                    title += "." + Ver3;
                }
                if (Ver4 != 0)
                {
                    title += "." + Ver4;
                }
                return title;
            }
        }

        public AppVersionCompare Compare(AppVersion compareVersion)
        {
            if (compareVersion == null)
            {
                return AppVersionCompare.LeftMore;
            }
            int[] left = { Ver1, Ver2, Ver3, Ver4 };
            int[] right = { compareVersion.Ver1, compareVersion.Ver2, compareVersion.Ver3, compareVersion.Ver4 };
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] > right[i])
                {
                    return AppVersionCompare.LeftMore;
                }
                if (left[i] < right[i])
                {
                    return AppVersionCompare.RightMore;
                }
            }
            return AppVersionCompare.Equal;
        }
    }
}
