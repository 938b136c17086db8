/*
 * Locates the application's files under one base folder and reads its settings. The subfolder
 * properties create their folder when it is missing, so callers can combine a file name with them
 * without checking that it exists. Settings are read from application.properties in the base
 * folder when the object is built, then cached. GetSettings(true) rereads the file, and
 * GetSettings() returns the cached copy.
 */
using System.Text.RegularExpressions;
using System.IO;
using System;

namespace RalvoZo.Data {
    public class Storage {
        public readonly string BasePath;

        private Settings _settings;
        /// <summary>
        /// Matches lines of the form key: value, with at least one whitespace character after the
        /// colon. Because the first group is greedy, a line with two colon-space separators splits
        /// at the last one: a: b: c gives key a: b and value c.
        /// </summary>
        private static Regex _cfgRegex = new Regex("^(.+):\\s+(.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public string DatalogPath {
            get{ return _CreateDirectoryIfRequired("datalog");}
        }
        
        public string TasksPath {
            get{ return _CreateDirectoryIfRequired("tasks");}
        }
        
        public string TempPath {
            get{ return _CreateDirectoryIfRequired("temp");}
        }

        public string FilePath (string filename) {
            return Path.Combine(BasePath, filename);
        }

        /// <summary>
        /// Ignores BasePath and joins the given root with the file name.
        /// </summary>
        public string FilePath (string root, string filename) {
            return Path.Combine(root, filename);
        }

        public string DatalogFilePath (string filename) {
            return Path.Combine(DatalogPath, filename);
        }

        public string TasksFilePath (string filename) {
            return Path.Combine(TasksPath, filename);
        }
        
        public string TempFilePath (string filename) {
            return Path.Combine(TempPath, filename);
        }

        /// <summary>
        /// With load true the file is reread and the cache replaced even if reading fails, in which
        /// case defaults are cached.
        /// </summary>
        public Settings GetSettings(bool load){
            if (load) _settings = _LoadSettings();
            return _settings;
        }

        public Settings GetSettings(){
            return GetSettings(false);
        }

        /// <summary>
        /// Returns BasePath joined with the folder name and creates that directory if absent, so
        /// each property read may touch the disk.
        /// </summary>
        private string _CreateDirectoryIfRequired (string folder) {
            string dir = Path.Combine(BasePath, folder);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        } 
        
        private Settings _LoadSettings () {
            // These defaults stand for any key the file does not set, or for everything when the
            // file cannot be opened. vatRatio and appPath are never read from the file.
            Settings settings = new Settings() {
                appPath     = BasePath,
                database    = string.Empty,
                tariff      = string.Empty,
                vatRatio    = 0.0,
                locale      = "es",
                cguid       = string.Empty,
                company     = string.Empty,
                taxCode     = string.Empty,
                address     = string.Empty,
                email       = string.Empty,
                phone       = string.Empty,
                fax         = string.Empty
            };
            try {
                Match m = null;
                string line = string.Empty;
                string key = string.Empty;
                string value = string.Empty;
                StreamReader file  = File.OpenText(FilePath("application.properties"));

                line = file.ReadLine();
                // Reading runs to the end of the file; a blank line matches no key and is skipped.
                while (line != null) {
                    m = _cfgRegex.Match(line);
                    // A regex with two groups reports Count 3, group 0 plus the two captures, so
                    // the effective filter is m.Success.
                    if (m.Success && (m.Groups.Count == 3)) {
                        key = m.Groups[1].Value;
                        value = m.Groups[2].Value;
                        // Keys are compared exactly, case included, although the regex ignores
                        // case; unknown keys are dropped silently.
                        switch (key) {
                            case "database": settings.database = value; break;
                            case "tariff": settings.tariff = value; break;
                            case "locale": settings.locale = value; break;
                            case "cguid": settings.cguid = value; break;
                            case "company": settings.company = value; break;
                            case "taxCode": settings.taxCode = value; break;
                            case "address": settings.address = value; break;
                            case "email": settings.email = value; break;
                            case "phone": settings.phone = value; break;
                            case "fax": settings.fax = value; break;
                        }
                    }
                    line = file.ReadLine();
                }
                file.Close();
            } catch (Exception){}
            return settings;
        }

        /// <summary>
        /// Loads settings at once, so the cache is filled before any GetSettings() call.
        /// </summary>
        public Storage (string path) {
            BasePath = path;
            GetSettings(true);
        }
    }
}
