/*
 * Helpers that resolve stored Windows-style paths against the web application's root folder and
 * append timestamped exceptions to App_Data\exceptions.log.
 */
using System;
using System.IO;
using System.Web;

namespace LicService
{
    public class LicenseService
    {
        // The paths are written with Windows separators; this gives them the running platform's.
        public static string MakePortablePath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public static string GetRealFilePath(string path)
        {
            // Every occurrence of the placeholder is replaced, but separators are left unchanged.
            return path.Replace("%AppDomainAppPath%", HttpRuntime.AppDomainAppPath);
        }

        public static void LogException(Exception ex)
        {
            string logFile = Path.Combine(HttpRuntime.AppDomainAppPath, MakePortablePath("App_Data\\exceptions.log"));
            // Appends a sortable local timestamp and the exception's full ToString text, creating
            // the file if it does not exist.
            File.AppendAllText(logFile, DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
        }
    }
}
