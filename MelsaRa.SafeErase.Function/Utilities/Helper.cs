using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using static MelsaRa.SafeErase.Function.Platform.Eal;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.WMI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Disk = MelsaRa.Shared.Lib.WMI.Disk; 

namespace MelsaRa.SafeErase.Function.Utilities
{
    /// <summary>
    /// A class containing multiple methods for any purpose
    /// </summary>
    public class Helper
    {
        private static bool? _IsStartedAsAdministrator = null;

        private const long TeraByteToBytesMultiplicator = 1024L * 1024 * 1024 * 1024;
        private const long GigaByteToBytesMultiplicator = 1024L * 1024 * 1024;
        private const long MegaByteToBytesMultiplicator = 1024L * 1024;
        private const long KiloByteToBytesMultiplicator =1024;

        private const long CutSecondsIfMoreMinutesAs = 10L;
        private const long CutMinutesAndSecondsIfMoreHoursAs = 3L;

        public static T GetObjectFromPayload<T>(object value)
        {
            try
            {
                if (value is JToken token)
                {
                    if (token.Type == JTokenType.String)
                    {
                        string serializedPayload = token.Value<string>();
                        if (string.IsNullOrEmpty(serializedPayload)) return default(T);
                        return JsonConvert.DeserializeObject<T>(serializedPayload);
                    }

                    return token.ToObject<T>();
                }

                if (value is T typedValue) return typedValue;

                if (value is string textPayload && !string.IsNullOrEmpty(textPayload))
                {
                    string trimmedValue = textPayload.TrimStart();
                    if (trimmedValue.StartsWith("{") || trimmedValue.StartsWith("["))
                    {
                        return JsonConvert.DeserializeObject<T>(textPayload);
                    }
                }

                if (value == null) return default(T);

                // Fallback to plain conversion
                return JToken.FromObject(value).ToObject<T>();

            }
            catch (JsonException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Gets a formated string from all inner exception messages
        /// </summary>
        /// <param name="ex">The exceptin to get the string from</param>
        /// <returns>A formated string of all multiple messages</returns>
        private static string GetFormatedException(Exception ex)
        {
            if (ex == null) return null;
            string result = ex.Message + Environment.NewLine;
            result += "-----------------------------" + Environment.NewLine;
            result += ex.GetType()?.ToString() + Environment.NewLine;
            result += ex.StackTrace + Environment.NewLine;
            result += Environment.NewLine;
            result += Environment.NewLine;
            if (ex.InnerException == null) return result;
            result += "**********************************" + Environment.NewLine;
            result += "*****     InnerException     *****" + Environment.NewLine;
            result += "**********************************" + Environment.NewLine;
            result += Environment.NewLine;
            result += GetFormatedException(ex.InnerException);
            return result;
        }

        /// <summary>
        /// Gets the size of a folder in bytes
        /// </summary>
        /// <param name="path">The path of the file to calculate its size</param>
        /// <returns>The files size in bytes</returns>
        public static long GetDirectorySize(string path, bool doNotResolveReparsePointTarget)
        {
            return MelsaRa.SafeErase.Function.Utilities.Common.CommonUtilities.GetDirectorySize(path, doNotResolveReparsePointTarget);
        }

        /// <summary>
        /// Gets all files of a folder
        /// </summary>
        /// <param name="folderPath">Path of the folder that the files should be retrieved from</param>
        /// <returns>An array of the filenames contained in folder</returns>
        public static string[] GetFilesOfFolder(string folderPath)
        {
            try
            {
                return Directory.GetFiles(folderPath);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return new string[0];
        }

        /// <summary>
        /// Returns all subfolders of a parent directory
        /// </summary>
        /// <param name="parentDir">The parent directroy</param>
        /// <returns>An array of all it subfolders</returns>
        public static DirectoryInfo[] GetFoldersOfFolder(DirectoryInfo parentDir)
        {
            try
            {
                return parentDir.GetDirectories();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return new DirectoryInfo[0];
        }

        /// <summary>
        /// get the path of the given driver object's driver letter
        /// </summary>
        /// <param name="code">The driveobject</param>
        /// <returns>The path of the driver letter or an empty string if the driver letter is 0</returns>
        public static string GetDriveLetterFromCharCode(int code)
        {
            if (code == 0) return String.Empty;
            try
            {
                return Char.ConvertFromUtf32(code) + ":\\";
            }
            catch (ArgumentOutOfRangeException ex)
            {
                LogException(ex);
                return String.Empty;
            }
        }

        /// <summary>
        /// logs an exception to logfile if its not null
        /// </summary>
        /// <param name="ex">the exception to be logged</param>
        public static void LogException(Exception ex)
        {
            if (ex == null) return;
            ServiceInterface.WriteToLog("*****************************" + Environment.NewLine +
                                         "*****     Exception     *****" + Environment.NewLine +
                                         "*****************************" + Environment.NewLine +
                                         GetFormatedException(ex) +
                                         "Exception END");
        }

        /// <summary>
        /// Gets wether the current user has Administrator priviledges or not
        /// </summary>
        public static bool IsStartedAsAdministrator
        {
            get
            {
                if (_IsStartedAsAdministrator != null) return (bool)_IsStartedAsAdministrator;
                WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                _IsStartedAsAdministrator = wp.IsInRole(WindowsBuiltInRole.Administrator);
                return (bool)_IsStartedAsAdministrator;
            }
        }

        /// <summary>
        /// Gets the size of a file in bytes
        /// </summary>
        /// <param name="fileName">The filename or path of the file</param>
        /// <returns>The files size in bytes or 0 if unable to retrieve it</returns>
        public static long GetFileSize(string fileName)
        {
            try
            {
                FileInfo fi = new FileInfo(fileName);
                return fi.Length;
            } 
            catch (Exception)
            { }
            return 0;
        }

        /// <summary>
        /// gets a more human readable format of size
        /// </summary>
        /// <param name="byteCount">the filesize in bytes</param>
        /// <returns>a more human readable format of size</returns>
        public static string GetReadableFileSize(long byteCount)
        {
            string result = "0 " + Strings.BytesAbbreviation;
            if (byteCount >= TeraByteToBytesMultiplicator)
            {
                var size = ((float)byteCount / TeraByteToBytesMultiplicator);
                result = $"{size:##.##} {Strings.TerabytesAbbreviation}";
            }
            else if (byteCount >= GigaByteToBytesMultiplicator)
            {
                var size = ((float)byteCount / GigaByteToBytesMultiplicator);
                result = $"{size:##.##} {Strings.GigabytesAbbreviation}";
            }
            else if(byteCount >= MegaByteToBytesMultiplicator)
            {
                var size = ((float)byteCount / MegaByteToBytesMultiplicator);
                result = $"{size:##.##} {Strings.MegabytesAbbreviation}";
            }
            else if (byteCount >= KiloByteToBytesMultiplicator)
            {
                var size = ((float)byteCount / KiloByteToBytesMultiplicator);
                result = $"{size:##.##} {Strings.KilobytesAbbreviation}";
            }
            else if(byteCount > 0 && byteCount < KiloByteToBytesMultiplicator)
            {
                result = $"{byteCount} {Strings.BytesAbbreviation}";
            }
            return result;
        }


        /// <summary>
        /// gets the size in bytes of a formatted size string
        /// </summary>
        /// <param name="sizeString">the to be converted formatted size string</param>
        /// <returns>the cobverted size string's size in bytes</returns>
        public static long ConvertToBytes(string sizeString)
        {
            double size = 0;
            if (sizeString.Contains(Strings.TerabytesAbbreviation))
            {
                sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.TerabytesAbbreviation.ToCharArray()));
                sizeString = sizeString.Trim();
                size = Convert.ToDouble(sizeString);
                size *= TeraByteToBytesMultiplicator;
            }
            else if (sizeString.Contains(Strings.GigabytesAbbreviation))
            {
                sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.GigabytesAbbreviation.ToCharArray()));
                sizeString = sizeString.Trim();
                size = Convert.ToDouble(sizeString);
                size *= (int)GigaByteToBytesMultiplicator;
            }
            else if (sizeString.Contains(Strings.MegabytesAbbreviation))
            {
                sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.MegabytesAbbreviation.ToCharArray()));
                sizeString = sizeString.Trim();
                size = Convert.ToDouble(sizeString);
                size *= (int)MegaByteToBytesMultiplicator;
            }
            else if (sizeString.Contains(Strings.KilobytesAbbreviation))
            {
                sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.KilobytesAbbreviation.ToCharArray()));
                sizeString = sizeString.Trim();
                size = Convert.ToDouble(sizeString);
                size *= KiloByteToBytesMultiplicator;
            }
            else if (sizeString.Contains(Strings.BytesAbbreviation))
            {
                sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.BytesAbbreviation.ToCharArray()));
                sizeString = sizeString.Trim();
                size = Convert.ToDouble(sizeString);
            }
            return Convert.ToInt64(size);
        }

        /// <summary>
        /// get a human readable representation of the provided timespan
        /// </summary>
        /// <param name="time">the timespan to be humanified</param>
        /// <returns>a human readable format of the provided timespan</returns>
        public static string GetFormatedTimeString(TimeSpan time)
        {
            // Still calculating if time is negative
            string result = String.Empty;
            if (time.Ticks < 0)
                return Strings.CalculatingRemainingTime;
            
            // Show remaining hours instead od remaining time because the user wont want to wait for so long
            if (time > new TimeSpan(Convert.ToInt32(CutMinutesAndSecondsIfMoreHoursAs), 0, 0))
            {
                return string.Format(Strings.MoreAsHours, time.Days * 24 + time.Hours);
            }

            // Set the labels accordingly
            if (time >= new TimeSpan(1, 0, 0))
            {
                // hh:mm
                result += AddHours(time);
                result += AddMinutes(time);
                return result.Trim();
            }
            if (time >= new TimeSpan(0, Convert.ToInt32(CutSecondsIfMoreMinutesAs), 0) && time.Minutes > 0)
            {
                // mm
                result = AddMinutes(time);
                return result.Trim();
            }
            if (time >= new TimeSpan(0, 1, 0) && time.Minutes > 0)
            {
                // mm:ss
                result += AddMinutes(time);
                result += AddSeconds(time);
                return result.Trim();
            }

            if (time.Seconds > 0)
            {
                result = AddSeconds(time);
            }

            return result.Trim();
        }

        private static string AddMinutes(TimeSpan ts)
        {
            // Calculate minutes to be the remaining minutes (0-59)
            string result = string.Empty;
            if (ts.Minutes > 0)
            {
                result = " " + (ts.Minutes > 1 ? string.Format(Strings.MoreMinutesTimeFormat, ts.Minutes) : Strings.OneMinuteTimeFormat);
            }

            return result;
        }

        private static string AddSeconds(TimeSpan ts)
        {
            string result = string.Empty;
            if (ts.Seconds > 0)
            {
                result = " " + (ts.Seconds > 1 ? string.Format(Strings.MoreSecondsTimeFormat, ts.Seconds) : Strings.OneSecondTimeFormat);
            }

            return result;
        }

        private static string AddHours(TimeSpan ts)
        {
            string result = string.Empty;
            if (ts.Hours > 0)
            {
                result = " " + (ts.Hours > 1 ? string.Format(Strings.MoreHoursTimeFormat, ts.Hours) : Strings.OneHourTimeFormat);
            }

            return result;
        }

        /// <summary>
        /// Get all files and subfiles of the given folder
        /// </summary>
        /// <param name="folderName">the path of the folder</param>
        /// <returns>the paths of all files and subfolders contained by the given folder</returns>
        public static List<MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets.EraseTarget> GetFilesOfFoldersRecursive(string folderName, bool includeFolder, bool resolveReparsePoints)
        {
            return MelsaRa.SafeErase.Function.Utilities.Common.CommonUtilities.GetFilesOfFoldersRecursive(folderName, includeFolder, resolveReparsePoints);
        }
    }
}
