/*
 * Holds the version value types used by the updater. Version is a three-part number with an
 * ordered comparison. AppVersionForUpdate turns the raw strings of one version-list entry into
 * typed values and records whether every required part decoded. VersionInfoList walks the same
 * app-and-version XML layout as Update, optionally restricted to one application name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using garmeVex;


namespace beldeVia.Model
{
    public class Version
    {
        public Version(int ver1,int ver2,int ver3)
        {
            Ver1 = ver1;
            Ver2 = ver2;
            Ver3 = ver3;
        }

        public int Ver1 { get; private set; }

        public int Ver2 { get; private set; }

        public int Ver3 { get; private set; }

        /// <summary>
        /// Compares part by part, and the first differing part decides; for example, 1.2.10 against
        /// 1.3.0 stops at the second part, 2 &lt; 3, and returns RightMore. A null argument counts
        /// as smaller, giving LeftMore.
        /// </summary>
        public VersionCompare Compare(Version compareVersion)
        {
            if (compareVersion == null)
            {
                return VersionCompare.LeftMore;
            }
            if (Ver1 > compareVersion.Ver1)
            {
                return VersionCompare.LeftMore;
            }
            if (Ver1 < compareVersion.Ver1)
            {
                return VersionCompare.RightMore;
            }
            if (Ver2 > compareVersion.Ver2)
            {
                return VersionCompare.LeftMore;
            }
            if (Ver2 < compareVersion.Ver2)
            {
                return VersionCompare.RightMore;
            }
            if (Ver3 > compareVersion.Ver3)
            {
                return VersionCompare.LeftMore;
            }
            if (Ver3 < compareVersion.Ver3)
            {
                return VersionCompare.RightMore;
            }
            return VersionCompare.Equal;
        }

    }

    public class AppVersionForUpdate
    {
        /// <summary>
        /// Decodes in a fixed order and returns at the first failure, leaving IssuccessfullyDecoded
        /// false and the remaining properties at their defaults. Required parts are a valid
        /// version, a yyyyMMdd date, a non-empty file name and checksum, and an allowuse value that
        /// Enum.TryParse accepts; note may be empty.
        /// </summary>
        public AppVersionForUpdate(string ver1, string ver2, string ver3, string ver4, string date, string fullFileName,
            string fileCheckSum, string allowUse, string note)
        {
            IssuccessfullyDecoded = false;
            Version = DecodeVersion(ver1, ver2, ver3, ver4);
            if (Version == null)
            {
                return;
            }

            DateTime? dat = DecodeDate(date);
            if (dat == null)
            {
                return;
            }
            Date = dat.Value;

            if (string.IsNullOrEmpty(fullFileName))
            {
                return;
            }
            FullFileName = fullFileName;

            if (string.IsNullOrEmpty(fileCheckSum))
            {
                return;
            }
            FileCheckSum = fileCheckSum;

            VersionInfoAllowUse allowUseValue;
            // Matching ignores case, so "yes" and "YES" both parse; Enum.TryParse also accepts
            // numeric strings.
            if (!Enum.TryParse(allowUse, true, out allowUseValue))
            {
                return;
            }
            AllowUse = allowUseValue;
            Note = note;

            IssuccessfullyDecoded = true;
        }

        /// <summary>
        /// Update adds an entry to its list only when this is true.
        /// </summary>
        public bool IssuccessfullyDecoded { get; private set; }

        public garmeVex.AppVersion Version { get; private set; }

        public DateTime Date { get; private set; }

        public string FullFileName { get; private set; }

        public string FileCheckSum { get; private set; }

        public VersionInfoAllowUse AllowUse { get; private set; }

        public string Note { get; private set; }

        /// <summary>
        /// ver1 is required, and ver2 to ver4 default to 0 when empty. Any non-numeric part, any
        /// negative part, or all parts being zero yields null. For ("2", "", "5", null) the result
        /// is 2.0.5.0.
        /// </summary>
        private static garmeVex.AppVersion DecodeVersion(string ver1, string ver2, string ver3, string ver4)
        {
            int iver1 = 0;
            int iver2 = 0;
            int iver3 = 0;
            int iver4 = 0;

            if (string.IsNullOrEmpty(ver1))
            {
                return null;
            }
            // int.TryParse allows surrounding whitespace and a leading sign, so "-1" parses here
            // and is rejected by the sign checks below.
            if (false == int.TryParse(ver1, out iver1))
            {
                return null;
            }

            if (string.IsNullOrEmpty(ver2))
            {
                iver2 = 0;
            }
            else
            {
                if (false == int.TryParse(ver2, out iver2))
                {
                    return null;
                }
            }

            if (string.IsNullOrEmpty(ver3))
            {
                iver3 = 0;
            }
            else
            {
                if (false == int.TryParse(ver3, out iver3))
                {
                    return null;
                }
            }

            if (string.IsNullOrEmpty(ver4))
            {
                iver4 = 0;
            }
            else
            {
                if (false == int.TryParse(ver4, out iver4))
                {
                    return null;
                }
            }

            if (iver1 < 0)
            {
                return null;
            }
            if (iver2 < 0)
            {
                return null;
            }
            if (iver3 < 0)
            {
                return null;
            }
            if (iver4 < 0)
            {
                return null;
            }

            // Rejects an all-zero version, even though each part alone is valid.
            if (iver1 == 0 & iver2 == 0 & iver3 == 0 & iver4 == 0)
            {
                return null;
            }

            return new garmeVex.AppVersion(iver1, iver2, iver3, iver4);
        }

        /// <summary>
        /// Accepts only eight digits in year, month, day order, with whitespace allowed; anything
        /// else, including null, gives null.
        /// </summary>
        private static DateTime? DecodeDate(string date)
        {
            DateTime dat;
            if (DateTime.TryParseExact(date,
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out dat))
            {
                return dat;
            }
            return null;
        }


    }

    public class VersionInfoList
    {
        public List<AppVersionForUpdate> List;

        /// <summary>
        /// An empty or null textinfo leaves List empty. An empty needAppName accepts the app
        /// element whatever its name; otherwise the name attribute must match exactly.
        /// </summary>
        public VersionInfoList(string textinfo, string needAppName = "")
        {
            List = new List<AppVersionForUpdate>();

            if (string.IsNullOrEmpty(textinfo))
            {
                return;
            }

            //----- decoding -------
            var xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.LoadXml(textinfo);
            // As in Update, this matches only a root element named "app".
            XmlNodeList appelList = xdoc.SelectNodes("app");
            if (appelList == null)
            {
                return;
            }

            foreach (XmlNode xmlAppItem in appelList)
            {
                string appname = string.Empty;
                if (xmlAppItem.Attributes != null && xmlAppItem.Attributes["name"] != null)
                {
                    appname = xmlAppItem.Attributes["name"].Value;
                }

                if (!string.IsNullOrEmpty(needAppName))
                {
                    if (needAppName != appname)
                    {
                        continue;
                    }
                }

                XmlNodeList verList = xmlAppItem.SelectNodes("version");
                if (verList != null)
                {
                    foreach (XmlNode xmlVersionItem in verList)
                    {
                        int iver1 = 0;
                        int iver2 = 0;
                        int iver3 = 0;
                        string text = string.Empty;

                        if (xmlVersionItem.Attributes == null)
                        {
                            continue;
                        }

                        // Unlike AppVersionForUpdate, a missing ver attribute counts as 0 here,
                        // while an attribute that is not an integer skips the whole version
                        // element.
                        if (xmlVersionItem.Attributes["ver1"] != null)
                        {
                            if (!int.TryParse(xmlVersionItem.Attributes["ver1"].Value, out iver1))
                            {
                                continue;
                            }
                        }
                        if (xmlVersionItem.Attributes["ver2"] != null)
                        {
                            if (!int.TryParse(xmlVersionItem.Attributes["ver2"].Value, out iver2))
                            {
                                continue;
                            }
                        }
                        if (xmlVersionItem.Attributes["ver3"] != null)
                        {
                            if (!int.TryParse(xmlVersionItem.Attributes["ver3"].Value, out iver3))
                            {
                                continue;
                            }
                        }
                        XmlNode xmlItem = xmlVersionItem.SelectSingleNode("fullfilename");
                        // A version element without a fullfilename child is skipped.
                        if (xmlItem == null)
                        {
                            continue;
                        }
                        text = xmlItem.InnerText;
                        xmlItem = xmlVersionItem.SelectSingleNode("note");
                        if (xmlItem != null)
                        {
                            text = xmlItem.InnerText;
                        }
                        xmlItem = xmlVersionItem.SelectSingleNode("allowuse");
                    }
                }
            }
        }

    }


}
