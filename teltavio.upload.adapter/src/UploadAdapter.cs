using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using teltavio.upload.definitions;
using teltavio.upload.definitions.configuration;

namespace teltavio.upload.adapter
{
    /// <summary>
    /// Collects files waiting for upload. The config property must be set first. UploadFiles then
    /// reads size limits from the application settings and per-adapter options from config, walks
    /// the folder, and returns the files that pass the extension and size filters.
    /// </summary>
    public class UploadAdapter : IUploadAdapter, IDisposable
    {
        #region Constructor(s)
        //Default constructor
        public UploadAdapter()
        {
        }
        #endregion

        #region Fields
        //Obtain one copy of the logger object. Used to log all exceptions and write messages to the trace log(s).
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        #region methods
       
        /// <summary>
        /// sAdapterCount is spliced into the setting keys, so "2" reads
        /// "uploadadapter2.filepath.readytoupload" and the matching fileoption keys. A missing
        /// folder yields an empty list instead of an exception.
        /// </summary>
        public List<Document> UploadFiles(string sAdapterCount)
        {
            FileInfo fi;

            if (config == null) throw new ArgumentNullException("Config not set");
            logger.Trace("Lijst van bestanden samenstellen");

            List<Document> files = new List<Document>();

            // These two limits come from the application's appSettings, not from config. An absent
            // or empty value falls back to a 5-byte minimum and a maximum of 0, and 0 disables the
            // upper bound in fileSizeCheck.
            string minimumFileSize = ConfigurationManager.AppSettings.Get("minimumFileSize");
            string maximumFileSize = ConfigurationManager.AppSettings.Get("maximumFileSize");
            if (minimumFileSize == null) minimumFileSize = "";
            if (maximumFileSize == null) maximumFileSize = "";

            minimumFileSize = minimumFileSize.Length > 0 ? minimumFileSize : "5";
            maximumFileSize = maximumFileSize.Length > 0 ? maximumFileSize : "0";
          
            this.minimumFileSize = (long)Convert.ToDouble(minimumFileSize);
            this.maximumFileSize = (long)Convert.ToDouble(maximumFileSize);

            // Trailing backslashes are dropped, so "C:\in\" becomes "C:\in". This read and the two
            // option reads below call GetSetting directly, so a failure there is not swallowed.
            string path = config.GetSetting("uploadadapter" + sAdapterCount + ".filepath.readytoupload").TrimEnd('\\');

            string allSubDirectoriesOption = config.GetSetting("uploadadapter" + sAdapterCount + ".fileoption.allSubDirectories");
            string filesFileExtensionList = config.GetSetting("uploadadapter" + sAdapterCount + ".fileoption.fileExtensionList");

            // This is read through getSettingSafe, so a lookup failure, an empty value or a
            // non-integer all end at the default of 1000.
            string maxNumberOfFilesString = getSettingSafe("max.number.of.upload.files");
            if (string.IsNullOrEmpty(maxNumberOfFilesString))
            {
                maxNumberOfFilesString = defaultMaxNumberOfFiles.ToString();
            }
            if (!Int32.TryParse(maxNumberOfFilesString, out maxNumberOfFiles))
            {
                maxNumberOfFiles = defaultMaxNumberOfFiles;
            }

            int maxLengthFileFullname = getMaxLengthFileFullname();

            List<string> fileTypeList = filesFileExtensionList.Split(';').ToList();

            logger.Trace("Bestanden opvragen uit: {0}", path);

            var dirInfo = new DirectoryInfo(path);
            if (!dirInfo.Exists)
            {
                logger.Error("Folder {0} not found.", path);
                return files;
            }

            fi = null;
            long numberOfFiles = 0;
            // The file cap is applied during this search, before extension and size filtering, so
            // fewer than maxNumberOfFiles entries may be returned.
            var filesInDir = allSubDirSearch(path, allSubDirectoriesOption);

            foreach (string foundFile in filesInDir)
            {
                fi = new FileInfo(foundFile);

                // An entry containing "*" accepts every file; otherwise the lower-cased extension,
                // without its dot, only has to appear inside an entry, so "pdf" also matches a
                // ".pd" file. A file without an extension passes "*" alone.
                if (fileTypeList.Any(s => (fi.Extension.Length > 0 && s.ToLower().Contains(fi.Extension.ToLower().Replace(".", ""))) || s.Contains("*")))
                {
                    // Only files within the size limits become Documents, and ClientNumber is left
                    // empty.
                    if (fileSizeCheck(fi))
                    {
                        files.Add(new Document()
                        {
                            FileName = fi.Name,
                            ClientNumber = "",
                            FileFullPath = fi.FullName
                        });
                        numberOfFiles++;
                    }
                }
            }

            logger.Trace("{0} bestanden zijn toegevoegd aan de lijst voor de upload.", numberOfFiles);
            return files;
        }

        /// <summary>
        /// Recurses into every subdirectory only when the tag is exactly "1". Any exception inside
        /// one call is logged, and that call returns the files it had gathered so far, so a parent
        /// call keeps searching its remaining subdirectories.
        /// </summary>
        private List<string> allSubDirSearch(string sDir, string allSubDirectoriesTag)
        {
            List<string> files = new List<string>();
            try
            {
                foreach (string file in Directory.GetFiles(sDir))
                {
                    // check counter
                    if (fileCounter > maxNumberOfFiles)
                    {
                        logger.Trace("Het maximun aantal bestanden heeft bereikt (" + maxNumberOfFiles.ToString() + " bestanden).");
                        break;
                    }
                    //check File.Exists
                    if (File.Exists(file))
                    {
                        fileCounter++;
                        files.Add(file);
                    }
                    else
                    {
                        logger.Error("File could not find: " + file);
                    }
                }

                if (allSubDirectoriesTag.Equals("1"))
                {
                    foreach (string dir in Directory.GetDirectories(sDir))
                        files.AddRange(allSubDirSearch(dir, allSubDirectoriesTag));
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException(string.Format("Fout bij het zoeken in (sub)directory {0}", sDir), ex);
            }
            return files;
        }

        private static readonly int defaultMaxNumberOfFiles = 1000;
        private int maxNumberOfFiles = defaultMaxNumberOfFiles;

        private static readonly int defaultMaxLengthFileFullname = 239;
        private int maxLengthFileFullname = defaultMaxLengthFileFullname;

        /// <summary>
        /// Besides returning the value, TryParse writes it into the maxLengthFileFullname field. An
        /// empty or non-integer setting gives 239.
        /// </summary>
        public int getMaxLengthFileFullname()
        {
            string maxLengthFileFullnameTag = getSettingSafe("max.length.file.fullname");
            if (string.IsNullOrEmpty(maxLengthFileFullnameTag))
            {
                maxLengthFileFullnameTag = defaultMaxLengthFileFullname.ToString();
            }
            if (!Int32.TryParse(maxLengthFileFullnameTag, out maxLengthFileFullname))
            {
                maxLengthFileFullname = defaultMaxLengthFileFullname;
            }
            return maxLengthFileFullname;
        }

        #endregion

        #region fileandfolderfunctions

        /// <summary>
        /// Returns false for files shorter than minimumFileSize, or longer than maximumFileSize
        /// when that is above zero. With a minimum of 5 and a maximum of 0, a 4-byte file is
        /// rejected and a very large file passes.
        /// </summary>
        private bool fileSizeCheck(FileInfo fi)
        {
            try
            {
                if (fi.Length < minimumFileSize)
                {
                    logger.Warn("Bestanden kleiner dan " + minimumFileSize.ToString() + " bytes worden niet geupload (" + fi.FullName + ").");
                    return false;
                }

                if (maximumFileSize > 0)
                    if (fi.Length > maximumFileSize)
                    {
                        logger.Warn("Bestanden groter dan " + maximumFileSize.ToString() + " bytes worden niet geupload (" + fi.FullName + ").");
                        return false;
                    }

                return true;
            }
            catch (Exception)
            {
                // If reading the length throws, for instance because the file was removed after
                // the search, the file is still accepted.
                return true;
            }
        }
        /// <summary>
        /// UploadFiles overwrites both fields before it calls fileSizeCheck, so this initial 3 is
        /// replaced by the setting or by 5.
        /// </summary>
        private long minimumFileSize = 3;
        private long maximumFileSize;

        /// <summary>
        /// Any exception from GetSetting, including one from a null config, becomes an empty
        /// string, which callers treat as "use the default".
        /// </summary>
        private string getSettingSafe(string configName)
        {
            try
            {
                return config.GetSetting(configName);
            }
            catch (Exception)
            {
                return "";
            }
        }
        #endregion


        #region Properties (explicit and implicit interface implementation)
        /// <summary>
        /// Contains reference to the configuration object.
        /// </summary>
        public UploadModuleElement config { get; set; }

        /// <summary>
        /// Starts at 1 rather than 0, which is why the cap check in allSubDirSearch uses a strict
        /// greater-than.
        /// </summary>
        private int fileCounter = 1;
        #endregion

        #region
        /// <summary>
        /// Dispose all managed resources. Implementation of the IDisposable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // get rid of managed resources
            }

            // get rid of unmanaged resources
        }

        // only for safety: 
        // in case Dispose() is not called, the destructor will be called by the garbage collector
        ~UploadAdapter()
        {
            // Passes false so that only unmanaged cleanup would run when called from the
            // finalizer.
            Dispose(false);
        }
        #endregion
    }

    class UploadHelper
    {
        public string Guid { get; set; }
        public string TypeAangifte { get; set; }
    }
}
