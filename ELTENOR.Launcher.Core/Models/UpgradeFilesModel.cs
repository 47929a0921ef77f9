/*
 * Plain data holders for an upgrade manifest: top-level version and timing fields, plus a list of
 * entries that each pair a file path with an md5 string and an action.
 */
using System.Collections.Generic;

namespace ELTENOR.Launcher.Core.Models
{
    class UpgradeFilesModel
    {
        public string baseUrl { get; set; }
        public string version { get; set; }
        public string lastUpdated {get;set;}
        public int applyWithinDays {get;set;}
        public List<UpgradeFile> files { get; set; }
    }

    class UpgradeFile
    {
        public string filePath { get; set; }
        public string md5 { get; set; }
        public string action { get; set; }
    }
}     
