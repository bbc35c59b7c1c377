/*
 * Decodes the updater's command-line arguments into static settings that the windows read later: a
 * server base URL, a local install directory, a file to launch after updating, and a window title.
 * Each argument is Base64 of UTF-8 text. Missing, blank or undecodable arguments show a message
 * and shut the application down.
 */
using System;
using System.IO;
using System.Windows;
using System.Text;

namespace Updater
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set once in OnStartup and made to end with '/' there, so relative file paths can be
        /// appended by plain concatenation.
        /// </summary>
        public static string ServerURL { get; set; }
        /// <summary>
        /// After OnStartup this ends with a backslash and the directory exists, since it is created
        /// when absent; other paths are built by concatenating onto it.
        /// </summary>
        public static string LocalDir { get; set; }
        public static string StartupFile { get; set;}
        public static string UpdaterTitle { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args == null ||
                e.Args.Length < 3 ||
                String.IsNullOrWhiteSpace(e.Args[0]) ||
                String.IsNullOrWhiteSpace(e.Args[1]) ||
                String.IsNullOrWhiteSpace(e.Args[2]))
            {
                MessageBox.Show("Invalid startup args");
                Current.Shutdown();
                return;
            }
            else
            {
                try
                {

                    ServerURL = UnBase64String(e.Args[0]);
                    LocalDir = UnBase64String(e.Args[1]);
                    StartupFile = UnBase64String(e.Args[2]);

                    // A title is taken only when there are exactly four arguments. With three, or
                    // with five or more, the localized default is used, which falls back to the
                    // key text if the resource is missing.
                    if (e.Args.Length == 4) //update title
                    {
                        UpdaterTitle = UnBase64String(e.Args[3]);
                    }
                    else
                    {
                        UpdaterTitle = Utils.Language.TryGet("Lang.UpdaterApp");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    Current.Shutdown();
                    return;
                }
            }

            if (!ServerURL.EndsWith("/"))
            {
                ServerURL += "/";
            }

            if (!LocalDir.EndsWith("\\"))
            {
                LocalDir += "\\";
            }
            DirectoryInfo theFolder = new DirectoryInfo(LocalDir);
            if (!theFolder.Exists)
            {
                theFolder.Create();
            }
        }

        private string UnBase64String(string value)
        {
           
            // An empty value yields an empty string. Invalid Base64 throws FormatException, which
            // OnStartup reports before shutting down.
            if (value == null || value == "")
            {
                return "";
            }
            var bytes = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
