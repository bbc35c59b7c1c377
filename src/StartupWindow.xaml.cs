/*
 * Builds the list of files that need updating and hands it to the update window. On a background
 * thread it downloads the update manifest into the local directory, parses its file entries and
 * keeps only the needed ones. It then returns to the UI thread to hide itself, open MainWindow
 * when at least one row remains, and close. Any download or parse failure closes the window and
 * shows a localized error.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using Updater.Utils;

namespace Updater
{
    /// <summary>
    /// Interaction logic for StartupWindow.xaml
    /// </summary>
    public partial class StartupWindow : Window
    {
        public string UpdateFiles { get; set; } = "UpdateFiles.xml";

        public StartupWindow()
        {
            InitializeComponent();
        }

        private DataTable Data { get; set; }

        private String UpdateMessage { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Thread thread = new Thread(Load);
            thread.Start();
        }

        private void Load()
        {
            // MainWindow reads these columns by name, so the names must match on both sides.
            DataTable table = new DataTable();
            table.Columns.Add("mode");
            table.Columns.Add("path");
            table.Columns.Add("md5");
            table.Columns.Add("progress");
            Data = table;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(new Uri(App.ServerURL + UpdateFiles), App.LocalDir + UpdateFiles);
                }
                XmlDocument xd = new XmlDocument();
                xd.Load(App.LocalDir + UpdateFiles);
                // Expects a files root whose file children carry mode, path and md5 attributes; a
                // missing attribute throws and aborts the whole check. Only the first descreption
                // element, spelled as in the manifest, supplies the update message.
                XmlNodeList filelist = xd.SelectNodes("files/file");
                XmlNodeList description = xd.SelectNodes("files/descreption");
                if (description != null && description.Count > 0)
                {
                    UpdateMessage = description[0].InnerText;
                }
                foreach (XmlNode file in filelist)
                {
                    string mode = file.Attributes["mode"].Value;
                    string path = file.Attributes["path"].Value;
                    string md5 = file.Attributes["md5"].Value;
                    // Strips one leading slash, so /bin/a.dll becomes bin/a.dll. Entries that
                    // resolve outside the local directory are dropped.
                    if (path.StartsWith("\\") || path.StartsWith("/"))
                    {
                        path = path.Substring(1);
                    }
                    if (!IsInsideLocalDir(path))
                    {
                        continue;
                    }
                    FileInfo dataFile = new FileInfo(App.LocalDir + path);
                    // A '-' row is kept only if the file exists to be deleted. A '+' row is kept
                    // only if the file is missing or its MD5 differs, compared in upper case.
                    // Other modes are skipped.
                    if (mode.Equals("-") && dataFile.Exists)
                    {
                        DataRow dr = Data.NewRow();
                        dr["mode"] = mode;
                        dr["path"] = path;
                        dr["md5"] = md5;
                        dr["progress"] = 0;
                        Data.Rows.Add(dr);
                    }
                    else if (mode.Equals("+"))
                    {
                        if (!dataFile.Exists || !md5.ToUpper().Equals(MD5(dataFile.FullName)))
                        {
                            DataRow dr = Data.NewRow();
                            dr["mode"] = mode;
                            dr["path"] = path;
                            dr["md5"] = md5;
                            dr["progress"] = 0;
                            Data.Rows.Add(dr);
                        }
                    }
                }
                // Window changes must run on the UI thread, so this is invoked from the worker
                // thread.
                Dispatcher.Invoke(() =>
                {
                    Visibility = Visibility.Collapsed;
                    
                    if(Data.Rows.Count > 0)
                    {
                        Console.WriteLine(@"Update");
                        new MainWindow { UpdateMessage = this.UpdateMessage, Data = this.Data }.Show();
                    }
                    Close();
                });
            }
            catch (Exception e)
            {
                Dispatcher.Invoke(() =>
                {
                    Visibility = Visibility.Collapsed;
                    Close();
                    MessageBox.Show(Utils.Language.TryGet("Lang.UpdaterError") + @"," + e.Message);
                });
            }
        }

        /// <summary>
        /// Resolves both paths fully and requires a prefix match that ignores case. For example,
        /// with LocalDir C:\App\, the path ..\x.dll resolves to C:\x.dll and is rejected, and the
        /// trailing backslash stops C:\AppOld from matching.
        /// </summary>
        private static bool IsInsideLocalDir(string path)
        {
            string baseDir = Path.GetFullPath(App.LocalDir);
            string fullPath = Path.GetFullPath(App.LocalDir + path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes the whole file into 32 upper-case hex digits; for example, bytes 0A FF format as
        /// 0aff and then become 0AFF. Any error is rethrown with the original message text.
        /// </summary>
        private static string MD5(string fileName)
        {
            try
            {
                FileStream fileStream = new FileInfo(fileName).OpenRead();
                MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider();
                byte[] computeHash = md5CryptoServiceProvider.ComputeHash(fileStream);
                fileStream.Close();
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < computeHash.Length; i++)
                {
                    stringBuilder.Append(computeHash[i].ToString("x2"));
                }
                return stringBuilder.ToString().ToUpper();
            }
            catch (Exception ex)
            {
                throw new Exception("Get md5 fail,error:" + ex.Message);
            }
        }
    }
}
