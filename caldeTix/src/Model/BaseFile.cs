/*
 * Carries one database file row added by Bases.Init: the owning database, logical name, full path,
 * file id and type, where Rows marks a data file and Log marks a log file.
 */
using System;

namespace caldeTix.Model {
    public class BaseFile {
        public String BaseName { get; set; }
        public String LogicalName { get; set; }
        public String FullFileName { get; set; }
        public int Fileid { get; set; }
        public EBaseFileType FileType { get; set; }

        public BaseFile(String baseName, String logicalName, String fullFileName, int fileid, EBaseFileType fileType) {
            this.BaseName = baseName;
            this.LogicalName = logicalName;
            this.FullFileName = fullFileName;
            this.Fileid = fileid;
            this.FileType = fileType;
        }
    }
}
