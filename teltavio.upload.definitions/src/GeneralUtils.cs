/*
 * Static helpers for uploads: text casing, file-name trimming, integer checks, reading a whole
 * file, and moving or deleting files, with failures returned as message strings instead of
 * exceptions. moveFile relies on makeNewFullPath to find a free target name, and
 * checkExistsConfigAdapter reads a numbered adapter's setting through IUploadAdapter.config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NLog;

namespace teltavio.upload.definitions
{
    public class GeneralUtils
    {
        /// <summary>
        /// Lazy iterator: the first character and each one after a space are uppercased and the
        /// rest lowercased, so "aB cD" yields "Ab Cd".
        /// </summary>
        public IEnumerable<char> CharsToTitleCase(string s)
        {
            bool newWord = true;
            foreach (char c in s)
            {
                if (newWord) { yield return Char.ToUpper(c); newWord = false; }
                else yield return Char.ToLower(c);
                if (c == ' ') newWord = true;
            }
        }

        /// <summary>
        /// onderstaande CultureInfo.TextInfo.ToTitleCase zet strings om in:
        /// de eerste letter van ieder woord hoofdletter, de rest kleine letter
        /// </summary>
        public static string MakeProperCase(string s) {
            // Lowercasing first matters because ToTitleCase leaves all-uppercase words unchanged;
            // this way "HET OUDE HUIS" becomes "Het Oude Huis".
            CultureInfo cult = new CultureInfo("nl", false);
            TextInfo culTextInfo = cult.TextInfo;
            return culTextInfo.ToTitleCase(s.ToLower());
        }

        public static string GetFilenameWithoutExtension(string sFileName)
        {
            try
            {
                string sResult = sFileName;
                int iLast = sFileName.LastIndexOf(".");
                // The result keeps the dot: "123.pdf" gives "123.", and a name without a dot comes
                // back unchanged.
                if (iLast > -1) sResult = sFileName.Substring(0, iLast + 1); // + 1
                return sResult;
            }
            catch (Exception)
            {
                return sFileName;
            }

        }

        public static bool isStringNumeric(string sValue)
        {
            try
            {
                int iValue;
                // Only values that fit a 32-bit int count, so null, decimals and "3000000000" give
                // false.
                if (Int32.TryParse(sValue, out iValue)) return true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static byte[] GetFileContent(FileInfo fi, Logger logger)
        {
            byte[] toSend = new byte[fi.Length];
            using (FileStream fs = fi.OpenRead())
            {
                int offset = 0, read;
                // Read may return fewer bytes than requested, so this loops until the buffer,
                // sized from the file length at call time, is full or the stream ends.
                while (offset < toSend.Length && (read = fs.Read(toSend, offset, toSend.Length - offset)) > 0)
                    offset += read;
                fs.Close();
            }
            return toSend;
        }

        /// <summary>
        /// Returns an empty string on success and a message otherwise. An existing target is not
        /// overwritten but renamed by makeNewFullPath, and an empty name from it skips the move.
        /// </summary>
        public static string moveFile(string fullPath1, string fullPath2)
        {
            string message = "";
            try
            {
                if (!File.Exists(fullPath1))
                {
                    message = "movefile: file " + fullPath1 + " is niet gevonden.";
                }
                else
                {
                    fullPath2 = makeNewFullPath(fullPath2);
                    if (fullPath2.Length > 0)
                    {
                        if (!Directory.Exists(Path.GetDirectoryName(fullPath2))) Directory.CreateDirectory(Path.GetDirectoryName(fullPath2));
                        File.Move(fullPath1, fullPath2);
                    }
                    else
                    {
                        message = "movefile: file " + fullPath1 + " is niet verplaatst.";
                    }
                }
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            return message;
        }

        public static string deleteFile(string fullPath1)
        {
            string message = "";
            try
            {
                if (!File.Exists(fullPath1)) message = "deletefile: file " + fullPath1 + " is niet gevonden.";
                else File.Delete(fullPath1);
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            return message;
        }

        public static bool checkExistsConfigAdapter(IUploadAdapter adapter, int adapterCount)
        {
            try
            {
                // For adapterCount 2 the key is "uploadadapter2.filepath.readytoupload". A missing
                // key throws in GetSetting and gives false, and so does a value that is only
                // backslashes.
                string sFilepath = adapter.config.GetSetting("uploadadapter" + adapterCount.ToString() + ".filepath.readytoupload").TrimEnd('\\');
                if (sFilepath.Length == 0) return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string makeNewFullPath(string fullPath2)
        {
            string newFullPath = fullPath2;
            try
            {
                int cMAXTRIES = 75;
                int iTries = 0;
                if (!File.Exists(fullPath2)) return newFullPath;
                // Each pass inserts "_1" before the last dot: "a.txt" becomes "a_1.txt", then
                // "a_1_1.txt".
                while (File.Exists(newFullPath))
                {
                    iTries++;
                    if (iTries > cMAXTRIES)
                    {
                        break;
                    }
                    // If the 75th candidate still exists, it is deleted and returned, so File.Move
                    // takes its place.
                    if (iTries == cMAXTRIES)
                    {
                        File.Delete(newFullPath);
                        return newFullPath;
                    }
                    string sTrimmed = newFullPath.Substring(0, newFullPath.LastIndexOf('.'));
                    sTrimmed = sTrimmed + "_1" + newFullPath.Substring(newFullPath.LastIndexOf('.'), newFullPath.Length - newFullPath.LastIndexOf('.'));
                    newFullPath = sTrimmed;
                }
                return newFullPath;
            }
            catch (Exception)
            {
                // Also reached for a path without a dot, because Substring gets a negative length;
                // moveFile then reports the file as not moved.
                return "";
            }

        }

    }
}
