/*
 * Collects a plain-text bug report and copies of the log files into a new, timestamped folder
 * under the application data folder, and returns that folder's path. The data folder comes from
 * the application's configuration manager. When there is no application or no configuration
 * manager, the static PerseusConfigurationManager.AppDataFolder is used instead. Without
 * application info, the version, platform and plug-in lines are left out of the report.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// Writes a bug report: a folder in &lt;AppDataDirectoryPath&gt;\&lt;BugReportFolderName&gt;
    /// holding the description, the contact, what the program runs with, and the log files.
    /// </summary>
    public class BugReport
    {
        /// <summary>Writes the report and returns its folder.</summary>
        public string GenerateBugReport(IPerseusApplication application, string description, string name, string email)
        {
            string appData = application?.ConfigurationManager?.AppDataDirectoryPath ?? PerseusConfigurationManager.AppDataFolder;
            string folderName = ConfigurationManager.AppSettings["BugReportFolderName"];
            // An unset or empty BugReportFolderName falls back to "BugReports", so with data
            // folder D the reports go under D\BugReports.
            string folder = Path.Combine(appData, string.IsNullOrEmpty(folderName) ? "BugReports" : folderName);
            Directory.CreateDirectory(folder);

            var text = new StringBuilder();
            text.AppendLine("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            text.AppendLine("Name: " + name);
            text.AppendLine("E-mail: " + email);
            var info = application?.PerseusApplicationInfo;
            if (info != null)
            {
                text.AppendLine("Version: " + info.Version);
                text.AppendLine("Platform: " + info.CurrentPlatform);
                text.AppendLine("Plug-ins: " + string.Join(", ", info.ActivePlugins));
            }
            text.AppendLine("Machine: " + Environment.MachineName + ", " + Environment.OSVersion);
            text.AppendLine();
            text.AppendLine("Description:");
            text.AppendLine(description);

            // The format gives names of the form BugReport_yyyyMMdd_HHmmss_fff, so two reports
            // written in the same second still get separate folders.
            string reportFolder = Path.Combine(folder, "BugReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(reportFolder);
            File.WriteAllText(Path.Combine(reportFolder, "Report.txt"), text.ToString());
            // Logs are copied only when the log directory exists; otherwise the report folder
            // holds Report.txt alone. Each copied file keeps its own name inside a Logs subfolder.
            if (Directory.Exists(Log.LogDirectory))
            {
                string logs = Directory.CreateDirectory(Path.Combine(reportFolder, "Logs")).FullName;
                foreach (string log in Directory.GetFiles(Log.LogDirectory))
                {
                    // Read shared: the log may be open for writing.
                    using (var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var target = File.Create(Path.Combine(logs, Path.GetFileName(log))))
                        source.CopyTo(target);
                }
            }
            Log.Write("Bug report written: " + reportFolder);
            return reportFolder;
        }
    }
}
