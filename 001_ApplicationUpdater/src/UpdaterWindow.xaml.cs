/*
 * Runs one version's update actions one after another on BackgroundWorker threads, logs each step
 * to the Console box and offers to restore backed-up files if anything failed. The constructor
 * starts the first worker; each completion handler prints what the worker queued in consoleOut,
 * then advances counter and starts the next worker, or reruns the same step after ten seconds when
 * a WaitForApplicationEnd step finds the process still running. Workers write backupPath,
 * backupList and errors, which the UI thread reads later; only one worker exists at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Diagnostics;

namespace ApplicationUpdater
{
    /// <summary>
    /// Interaction logic for UpdaterWindow.xaml
    /// </summary>
    public partial class UpdaterWindow : Window
    {
        /// <summary>
        /// The steps of the chosen version; counter is the index of the next one to run.
        /// </summary>
        private List<UpdateAction> Actions;

        /// <summary>
        /// Set by a BackupFolder step; BackupFile falls back to "backup/" while it is still empty.
        /// </summary>
        private string backupPath = "";
        private string downloadPath = "";
        /// <summary>
        /// Messages of the current step: worker_DoWork clears and fills it,
        /// worker_RunWorkerCompleted prints and empties it on the UI thread.
        /// </summary>
        private List<string> consoleOut = new List<string>();
        /// <summary>
        /// Two entries per backed-up file, backup copy first and original second, added by
        /// BackupFile and read in pairs by the revert loop.
        /// </summary>
        private List<string> backupList = new List<string>();
        private int counter = 0;
        /// <summary>
        /// Counts failed steps, whether a step reported them itself or threw; any nonzero value
        /// leads to the revert prompt.
        /// </summary>
        private int errors = 0;
        /// <summary>
        /// Log timestamps are measured from the moment the window is created.
        /// </summary>
        DateTime Start = DateTime.Now;

        public UpdaterWindow(List<UpdateAction> _list)
        {
            InitializeComponent();
            Actions = _list;
            // With an empty list no worker is started at all.
            if (Actions.Count > 0)
            {
                BackgroundWorker worker = new BackgroundWorker();

                worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                // Each step gets its own worker, and the next one is only created in the
                // completion handler, so steps never overlap.
                worker.RunWorkerAsync(Actions[counter]);
            }
            if (App.Args != null)
                Console.Text += string.Format("{0} Executing {1} instruction, version {2} ==\n", FormatTime(new TimeSpan(0)), App.Args[0], App.Args[1]);

            // Maximum equals the step count and Value rises by one per finished step, so the bar
            // is full once counter reaches Actions.Count.
            progress.Maximum = Actions.Count;
        }

        /// <summary>
        /// Hours and minutes appear only when nonzero; e.g. 1 h 2 min 3 s 45 ms gives "1.2.03:045",
        /// a zero span gives "00:000".
        /// </summary>
        private string FormatTime(TimeSpan span)
        {
            string minutes = "";
            if (span.Hours > 0)
                minutes += string.Format("{0}.", span.Hours);
            if (span.Minutes > 0)
                minutes += string.Format("{0}.", span.Minutes);
            minutes += string.Format("{0:D2}:{1:D3}", span.Seconds, span.Milliseconds);
            return minutes;
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after the worker has finished, so reading consoleOut here does
            // not race with worker_DoWork.
            while (consoleOut.Count > 0)
            {
                TimeSpan diff = DateTime.Now - Start;
                string curr = FormatTime(diff);
                string str = consoleOut[0];
                Console.Text += string.Format("{0} - {1}\n", curr, str);
                consoleOut.Remove(str);
            }
            bool success = true;
            try
            {
                // BackgroundWorker rethrows the step's exception when Result is read, so a step
                // that threw lands in the catch; a normal step leaves true unless
                // WaitForApplicationEnd set false.
                success = (bool)e.Result;
            }
            catch
            {
                // The step threw, so e.Error holds why. It counts as an error, which the revert
                // prompt at the end looks at, and the update goes on with the next step.
                Console.Text += string.Format("{0} - ERROR: {1}\n", FormatTime(DateTime.Now - Start), e.Error.Message);
                errors++;
                success = true;
            }

            // Only a false result skips counter++, so the timer reruns the same step; waiting for
            // a running program repeats every ten seconds until it is gone.
            if (success)
            {
                counter++;
                progress.Value += 1;
            }
            else
            {
                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(10);
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();
                return;
            }

            // After the last step counter equals Actions.Count, which ends the chain and enables
            // closing.
            if (counter < Actions.Count)
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                worker.RunWorkerAsync(Actions[counter]);
            }
            else
            {
                CloseButton.IsEnabled = true;
                CloseButton.Content = "Close";
                if (errors > 0)
                {
                    Console.Text += string.Format("\nThere was {0} errors during update.", errors);
                    MessageBoxResult result = MessageBox.Show("Revert changes?", "There was errors during update. Do you want to revert changes?", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Half the entry count is the number of backed-up files; e.g. six entries
                        // restore three files, each copied from its backup over the original.
                        int count = (int)(backupList.Count * 0.5f);
                        int i = 0;
                        while (i < count)
                        {
                            string src = backupList[i * 2];
                            string dest = backupList[i * 2 + 1];
                            File.Copy(src, dest, true);
                            i++;
                        }
                    }
                }
                else Console.Text += string.Format("\nUpdate was successful.", errors);
                this.Focus();
            }
        }

        /// <summary>
        /// A new timer is made for every wait, so it is stopped on its first tick and the step runs
        /// just once more.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = (sender as DispatcherTimer);
            timer.Stop();
            if (counter < Actions.Count)
            {
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                worker.RunWorkerAsync(Actions[counter]);
            }
        }

        /// <summary>
        /// Logs a message only when the folder is actually created.
        /// </summary>
        private void DirectoryCheck(string dir)
        {
            if (!Directory.Exists(dir))
            {
                consoleOut.Add(string.Format("New directory: {0}", dir));
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Runs on a pool thread; e.Result starts as true, so every case except a still-running
        /// wait counts as finished.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            consoleOut.Clear();
            e.Result = true;
            UpdateAction item = (UpdateAction)e.Argument;

            switch (item.Type)
            {
                case UpdateActions.BackupFolder:
                    backupPath = item.Object;
                    DirectoryCheck(item.Object);
                    consoleOut.Add(string.Format("New backup path: {0}", item.Object));
                    break;
                case UpdateActions.DownloadFolder:
                    downloadPath = item.Object;
                    DirectoryCheck(item.Object);
                    consoleOut.Add(string.Format("New download path: {0}", item.Object));
                    break;
                case UpdateActions.BackupFile:
                    if (File.Exists(item.Object))
                    {
                        if (backupPath == string.Empty)
                        {
                            consoleOut.Add(string.Format("No backup path. Using path 'backup/'."));
                            backupPath = "backup/";
                            DirectoryCheck("backup/");
                        }
                        // The copy keeps the file's relative folders under the backup path; a
                        // rooted path leaves its root out.
                        string name = Path.Combine(backupPath, item.Object.Substring(Path.GetPathRoot(item.Object).Length));
                        // With backupPath "backup/" and file "C:\app\a.dll" the copy goes to
                        // "backup/app\a.dll", and its folder is created first.
                        DirectoryCheck(Path.GetDirectoryName(name));
                        File.Copy(item.Object, name, true);
                        consoleOut.Add(string.Format("BACKUP: {0}", item.Object));
                        // The backup copy is added before the original, which is the order the
                        // revert loop expects.
                        backupList.Add(name);
                        backupList.Add(item.Object);
                    }
                    else
                    {
                        consoleOut.Add(string.Format("File {0} not found. Can`t backup it.", item.Object));
                        errors++;
                    }
                    break;
                case UpdateActions.DownloadFile:
                    // The old target is removed before downloading, so a failed download leaves no
                    // file at the target.
                    if (File.Exists(item.Target))
                    {
                        File.Delete(item.Target);
                        consoleOut.Add(string.Format("DELETED: {0} before downloading", item.Target));
                    }
                    try
                    {
                        using (WebClient client = new WebClient())
                            client.DownloadFile(item.Object, item.Target);
                        consoleOut.Add(string.Format("DOWNLOADED: {0}", item.Object));
                        consoleOut.Add(string.Format("SAVED: {0}", item.Target));
                    }
                    catch
                    {
                        consoleOut.Add(string.Format("Can`t download {0}", item.Object));
                        errors++;
                    }
                    break;
                case UpdateActions.Execute:
                    try
                    {
                        // A failure to start the program counts as an error; the update does not
                        // wait for the program.
                        Process.Start(item.Object);
                        consoleOut.Add(string.Format("EXECUTE {0}", item.Object));
                    }
                    catch
                    {
                        consoleOut.Add(string.Format("Can`t execute {0}", item.Object));
                        errors++;
                    }
                    break;
                case UpdateActions.CopyFile:
                    if (!File.Exists(item.Object))
                    {
                        consoleOut.Add(string.Format("ERROR: no file to copy {0}", item.Object));
                        errors++;
                    }
                    else
                    {
                        // Compares the strings as written, so two different spellings of one path
                        // are not caught here.
                        if (item.Target == item.Object)
                        {
                            consoleOut.Add(string.Format("ERROR: can`t copy {0} to itself", item.Object));
                            errors++;
                        }
                        else
                        {
                            if (File.Exists(item.Target))
                            {
                                File.Delete(item.Target);
                                consoleOut.Add(string.Format("DELETED: {0} before copying", item.Target));
                            }
                            File.Copy(item.Object, item.Target, true);
                            consoleOut.Add(string.Format("COPY: {0} to {1}", item.Object, item.Target));
                        }
                    }
                    break;
                case UpdateActions.DeleteFile:
                    if (!File.Exists(item.Object))
                    {
                        consoleOut.Add(string.Format("ERROR: no file to delete {0}", item.Object));
                        errors++;
                    }
                    else
                    {
                        File.Delete(item.Object);
                        consoleOut.Add(string.Format("DELETE {0}", item.Object));
                    }
                    break;
                case UpdateActions.Close:
                    // Closing has to happen on the UI thread, so it is queued through the
                    // Dispatcher instead of called from the worker.
                    Dispatcher.BeginInvoke(new Action(this.Close));
                    break;
                case UpdateActions.WaitForApplicationEnd:
                    Process[] processes = Process.GetProcesses();
                    bool applicationClosed = true;
                    foreach (Process p in processes)
                    {
                        try
                        {
                            // Matching is on the module file name ignoring case, e.g. "App.EXE"
                            // matches "app.exe"; processes whose module can't be read throw and
                            // are skipped.
                            if (p.MainModule.ModuleName.ToLower() == item.Object.ToLower())
                            {
                                applicationClosed = false;
                                // false makes the completion handler keep counter and retry this
                                // step from the timer.
                                e.Result = false;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (applicationClosed)
                        consoleOut.Add(string.Format("APPLICATION {0} closed", item.Object));
                    else
                        consoleOut.Add(string.Format("APPLICATION {0} need to be closed", item.Object));
                    break;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void progress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Uses counter, which is already raised when Value changes; e.g. 3 of 8 steps gives
            // 37.5, cut to 37, shown as "37%".
            int val = (int)(((float)counter / (float)Actions.Count) * 100);
            label.Content = string.Format("{0:D2}%", val);
        }
    }
}
