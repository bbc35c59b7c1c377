/*
 * Runs the update for the row table handed over by the startup window. Each row not marked '-' is
 * downloaded into a TemporaryFiles folder under the local directory. Only after every download
 * succeeds are the files copied into the local directory, or deleted from it for '-' rows. The
 * temporary folder is then removed, the startup file launched and the window closed. The window is
 * its own DataContext, and Data must be assigned before the window loads.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using Updater.Utils;

namespace Updater
{
    /// <summary> 
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public static readonly DependencyProperty UpdateMessageProperty =
            DependencyProperty.Register("UpdateMessage", typeof(string), typeof(MainWindow),
                new PropertyMetadata(""));

        public static readonly DependencyProperty UpdaterCheckResultProperty =
            DependencyProperty.Register("UpdaterCheckResult", typeof(string), typeof(MainWindow),
                new PropertyMetadata(""));

        /// <summary>
        /// Hides the inherited Window title with a separate string property. Its default is the
        /// localized app name, looked up once when the class is initialized; Window_Loaded replaces
        /// it with App.UpdaterTitle.
        /// </summary>
        public static readonly new DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(MainWindow),
                new PropertyMetadata(Utils.Language.TryGet("Lang.UpdaterApp")));

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(DataTable),
                typeof(MainWindow),
                new PropertyMetadata(null));

        public static readonly DependencyProperty IsFreeProperty =
            DependencyProperty.Register("IsFree", typeof(bool), typeof(MainWindow),
                new PropertyMetadata(true));

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register("Hint", typeof(string),
                typeof(MainWindow),
                new PropertyMetadata(Utils.Language.TryGet("Lang.DownloadMessage")));

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register("Progress", typeof(int), typeof(MainWindow),
                new PropertyMetadata(0));

        /// <summary>
        /// Evaluated when the window is constructed, so App.LocalDir must already be set. Because
        /// LocalDir ends with a backslash, this becomes LocalDir followed by TemporaryFiles\.
        /// </summary>
        public string SourceFiles { get; set; } = App.LocalDir + "TemporaryFiles\\";

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public string UpdateMessage
        {
            get => (string)GetValue(UpdateMessageProperty);
            set => SetValue(UpdateMessageProperty, value);
        }

        public string UpdaterCheckResult
        {
            get => (string)GetValue(UpdaterCheckResultProperty);
            set => SetValue(UpdaterCheckResultProperty, value);
        }

        public new string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public DataTable Data
        {
            get => (DataTable)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        public bool IsFree
        {
            get => (bool)GetValue(IsFreeProperty);
            set => SetValue(IsFreeProperty, value);
        }
        public int Progress
        {
            get => (int)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = App.UpdaterTitle;
            // The row count goes through TryGet as if it were a resource key, so unless a resource
            // has that name, the number itself fills the placeholder. Get throws if the format key
            // is missing.
            UpdaterCheckResult = Utils.Language.Get("Lang.UpdaterCheckResult", Data.Rows.Count.ToString());
        }

        private async void StartUpdate(object sender, RoutedEventArgs e)
        {
            IsFree = false;
            foreach (DataRow row in Data.Rows)
            {
                if (row["mode"].Equals("-"))
                {
                    continue;
                }
                string path = row["path"] as string;
                FileInfo file = new FileInfo(App.LocalDir + path);
                if (!file.Directory.Exists)
                {
                    file.Directory.Create();
                }
                // Each file gets up to two attempts. A success breaks out, a first failure moves
                // on to the second attempt, and a second failure shows the error and abandons the
                // whole update before anything is copied into the local directory.
                for (int i = 0; i < 2; i++)
                {
                    WebClient wc = new WebClient();
                    try
                    {
                        // A new WebClient per attempt keeps handlers from piling up. Each event
                        // writes the percentage into the row and into Progress, so Progress
                        // reflects only the current file.
                        wc.DownloadProgressChanged += (sd, ev) =>
                        {
                            row["progress"] = ev.ProgressPercentage;
                            Progress = ev.ProgressPercentage;
                        };
                        // Backslashes are used on disk and forward slashes in the URL. For
                        // example, bin\a.dll is saved as TemporaryFiles\bin\a.dll and fetched from
                        // ServerURL + bin/a.dll.
                        string realPath = SourceFiles + path.Replace('/', '\\');
                        Directory.CreateDirectory(Path.GetDirectoryName(realPath));
                        await wc.DownloadFileTaskAsync(new Uri(App.ServerURL + path.Replace('\\', '/')), realPath);
                        break;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // If the failing file's name ends in .exe in any case, every process
                            // whose name exactly matches the name without its extension is killed
                            // before the retry, with a 500 ms pause after each kill. For example,
                            // tools\Foo.exe ends processes named Foo. Errors in this step are
                            // ignored so the retry still happens.
                            string processName = path.Replace('/', '\\');
                            int lastSeparator = processName.LastIndexOf("\\");
                            if (lastSeparator != -1)
                            {
                                processName = processName.Substring(lastSeparator + 1);
                            }
                            if (processName.ToLower().EndsWith(".exe"))
                            {
                                processName = processName.Substring(0, processName.Length - 4);
                                foreach (Process process in Process.GetProcesses())
                                {
                                    if (process.ProcessName.Equals(processName))
                                    {
                                        process.Kill();
                                        Thread.Sleep(500);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }

                        if (i > 0)
                        {
                            MessageBox.Show(ex.Message);
                            IsFree = true;
                            return;
                        }
                    }
                    finally
                    {
                        wc.Dispose();
                    }
                }

            }

            // Every downloaded row now has a copy in the temporary folder. Any failure from here
            // on leaves the window open and shows the message.
            IsFree = true;
            try
            {
                DirectoryCopy(SourceFiles, App.LocalDir);
                DirectoryInfo theFolder = new DirectoryInfo(App.LocalDir + @"TemporaryFiles");
                if (theFolder.Exists)
                {
                    theFolder.Delete(true);
                }
                Process.Start(App.StartupFile);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Walks the rows rather than the source directory. A '-' row deletes its target when the
        /// target exists; every other row overwrites the target with the downloaded copy, creating
        /// the directory first. The first failure stops the loop, leaving earlier rows applied, and
        /// is rethrown with the relative path at the front of the message.
        /// </summary>
        private void DirectoryCopy(string sourceDirectory, string targetDirectory)
        {
            string file = "";
            try
            {
                for (int i = 0; i < Data.Rows.Count; i++)
                {
                    file = Data.Rows[i]["path"].ToString();
                    var source = sourceDirectory + file;
                    var target = targetDirectory + file;
                    if (Data.Rows[i]["mode"].Equals("-") && File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(source, target, true);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(file + "复制文件出现异常" + e.Message, e);
            }
        }
    }
}
