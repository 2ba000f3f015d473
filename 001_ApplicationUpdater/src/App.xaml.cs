/*
 * Starts the updater: with no command-line arguments it opens MainWindow, otherwise it treats the
 * first argument as an XML update file and the second as a version number, and opens UpdaterWindow
 * on that version's actions. XML2Object turns the file into a Hashtable keyed by int version, each
 * value a List<UpdateAction> in document order. The arguments stay in the static Args field, which
 * UpdaterWindow reads again for its header line. An exception while loading, parsing or choosing a
 * version is shown in a message box and the application shuts down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using System.Collections;
using System.Windows.Threading;

namespace ApplicationUpdater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set only by GetArguments, and only when at least one argument was given, so null here
        /// means a plain start with the main window.
        /// </summary>
        public static string[] Args;

        private string ApplicationStartup 
        { 
            get 
            {
                if (Args != null)
                    return "MainWindow.xaml";
                else
                    return "MainWindow.xaml"; 
            } 
        }

        /// <summary>
        /// Leaves Args untouched for an empty array, which is what lets OnStartup's null test stand
        /// for "no arguments".
        /// </summary>
        private void GetArguments(StartupEventArgs e)
        {
            if (!(e.Args == null || e.Args.Count() <= 0))
                App.Args = e.Args;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            GetArguments(e);
            if (Args == null)
            {
                MainWindow window = new MainWindow();
                window.Show();
            }
            else
            {
                try
                {
                    // Args[0] is the path of the update file; Args[1], checked below, picks the
                    // version inside it.
                    string fileName = Args[0];

                    Hashtable UpdateList = XML2Object(fileName);
                    // An empty file and a missing version argument both end in the message and
                    // shutdown, e.g. a start with only the file name.
                    if (UpdateList.Count > 0 && Args.Count() > 1)
                    {
                        // The key has to be an int because XML2Object stores versions as boxed
                        // ints; a non-numeric argument makes int.Parse throw, which the catch
                        // below reports.
                        int key = int.Parse(Args[1]);
                        List<UpdateAction> actions = (List<UpdateAction>)UpdateList[key];
                        UpdaterWindow window = new UpdaterWindow(actions);
                        window.Show();
                    }
                    else
                    {
                        MessageBox.Show("Give an update file that holds versions, and the version to run.", "Nothing to update");
                        // No window is open on this path, so the application is ended explicitly.
                        Shutdown();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Update failed");
                    // Like the branch above, this path opens no window, so Shutdown ends the
                    // process after the message.
                    Shutdown();
                }
            }
        }

        /// <summary>
        /// Parses a saved file into version -&gt; action list. Duplicate versions, a missing
        /// version attribute or a missing object throw. A missing target reads as "", as Save
        /// leaves it out when empty. Unknown element names are skipped.
        /// </summary>
        public static Hashtable XML2Object(string fileName) {
            Hashtable table = new Hashtable();
            XDocument doc = XDocument.Load(fileName);
            foreach (XElement update in doc.Root.Elements()) {
                int version = int.Parse(update.Attribute("version").Value);
                List<UpdateAction> actions = new List<UpdateAction>();
                // The list goes into the table before it is filled; it is the same instance, so
                // the actions appended below are what the table returns.
                table.Add(version, actions);
                // Child elements keep their file order, and that is the order UpdaterWindow runs
                // them in.
                foreach (XElement action in update.Elements()) {
                    switch (action.Name.LocalName) {
                        case "CopyFile":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.CopyFile,
                              Object = action.Attribute("object").Value,
                              Target = (string)action.Attribute("target") ?? string.Empty });
                            break;
                        case "DeleteFile":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.DeleteFile,
                              Object = action.Attribute("object").Value });
                            break;
                        case "DownloadFile":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.DownloadFile,
                              Object = action.Attribute("object").Value,
                              Target = (string)action.Attribute("target") ?? string.Empty });
                            break;
                        case "BackupFile":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.BackupFile,
                              Object = action.Attribute("object").Value });
                            break;
                        case "BackupFolder":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.BackupFolder,
                              Object = action.Attribute("object").Value });
                            break;
                        case "DownloadFolder":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.DownloadFolder,
                              Object = action.Attribute("object").Value });
                            break;
                        case "WaitForApplicationEnd":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.WaitForApplicationEnd,
                              Object = action.Attribute("object").Value });
                            break;
                        case "Execute":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.Execute,
                              Object = action.Attribute("object").Value });
                            break;
                        case "Close":
                            // Close is the only action built without reading any attribute.
                            actions.Add(new UpdateAction { Type = UpdateActions.Close });
                            break;
                        default:
                            break;
                    }
                }
            }
            return table;
        }

    }
}
