/*
 * Edits update scripts, which are lists of UpdateAction objects grouped under integer versions and
 * saved as XML. AllActions maps each version key to its list, and Actions is the list of the
 * selected version, bound to dataGrid. Handlers add, remove or move rows in that list in place and
 * then refresh the grid. Menu handlers open a modal dialog that clears ObjectHolder and fills it
 * on confirm; after ShowDialog returns, a non-null value is cast to the type that dialog stores.
 * Saving walks AllActions into an UpdateHost document, and opening replaces AllActions with what
 * App.XML2Object returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Xml.Linq;

namespace ApplicationUpdater {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// The list shown in dataGrid. It is the same object stored under the selected version in
        /// AllActions, and RemoveVersionButton_Click and EditVersionButton_Click find its key by
        /// comparing references.
        /// </summary>
        private List<UpdateAction> Actions =
          new List<UpdateAction>();
        /// <summary>
        /// Result slot shared with the dialogs: FileAction stores a string, FileTargetAction a
        /// string[2] and VersionNumber an int. Each dialog sets it to null in its constructor, so
        /// null after ShowDialog means nothing was confirmed.
        /// </summary>
        public object ObjectHolder = null;
        /// <summary>
        /// Keys are boxed int versions and values are List&lt;UpdateAction&gt;. Hashtable
        /// enumeration follows hashing, not insertion, so the "first" entry used by Open and Remove
        /// is whichever the enumerator yields first.
        /// </summary>
        private Hashtable AllActions = new Hashtable();
        public int currentVersion = 1;

        public MainWindow() {
            InitializeComponent();
            // Seeds version 1 so the grid has a list to add actions to from the start.
            AddNewVersion(1);
            VersionBox.SelectedIndex = 0;
        }
        /// <summary>
        /// Creates an empty list under version, makes it current and selects it; the selection
        /// raises VersionBox_SelectionChanged, which looks the same list up again. Hashtable.Add
        /// throws if version is already a key.
        /// </summary>
        private void AddNewVersion(int version) {
            Actions = new List<UpdateAction>();
            AllActions.Add(version, Actions);
            dataGrid.ItemsSource = Actions;
            VersionBox.Items.Add(version);
            VersionBox.SelectedItem = version;
        }
        /// <summary>
        /// Pattern for the single-value menu items: show FileAction modally, and only if it stored
        /// text, build an action of the item's type and append it to the current list. Target stays
        /// empty, so Save writes only an object attribute.
        /// </summary>
        private void backupitem_Click(object sender, RoutedEventArgs e) {
            FileAction fa = new FileAction(this, "Backup File");
            fa.ShowDialog();
            if (this.ObjectHolder != null) {
                UpdateAction ua = new UpdateAction();
                ua.Object = (string)this.ObjectHolder;
                ua.Type = UpdateActions.BackupFile;
                this.Actions.Add(ua);
                // A List<T> raises no change notifications, so the grid must be refreshed by hand
                // after each edit.
                dataGrid.Items.Refresh();
            }
        }
        private void DeleteButton_Click(object sender, RoutedEventArgs e) {
            // Get the selected row
            UpdateAction ua = (UpdateAction)dataGrid.SelectedItem;

            if (ua == null) return;
            // UpdateAction does not override Equals, so Remove drops this exact object.
            Actions.Remove(ua);
            dataGrid.Items.Refresh();
        }
        /// <summary>
        /// Position of ua in Actions by reference comparison, or -1 if it is absent.
        /// </summary>
        private int GetIndex(UpdateAction ua) {
            for (int i = 0; i < Actions.Count; i++) {
                if (Actions[i] == ua) return i;
            }
            return -1;
        }
        private void UpButton_Click(object sender, RoutedEventArgs e) {
            UpdateAction ua = (UpdateAction)dataGrid.SelectedItem;
            if (ua == null) return;
            int index = GetIndex(ua);

            // Example: a row at index 2 is removed and reinserted at 1, swapping places with its
            // predecessor; the top row (index 0) does not move.
            if (index > 0) {
                Actions.Remove(ua);
                Actions.Insert(index - 1, ua);
                dataGrid.Items.Refresh();
            }
        }
        private void DownButton_Click(object sender, RoutedEventArgs e) {
            UpdateAction ua = (UpdateAction)dataGrid.SelectedItem;
            if (ua == null) return;
            int index = GetIndex(ua);

            // With 3 rows, index 1 is removed (2 left) and reinserted at 2, the end. The last row,
            // or a row not found (-1), stays put.
            if (index >= 0 && index < Actions.Count - 1) {
                Actions.Remove(ua);
                Actions.Insert(index + 1, ua);
                dataGrid.Items.Refresh();
            }
        }

        private void dataGrid_KeyDown(object sender, KeyEventArgs e) {

        }
        private void backupFolderitem_Click(object sender, RoutedEventArgs e) {
            FileAction fa = new FileAction(this, "Set Backup Folder");
            fa.ShowDialog();
            if (this.ObjectHolder != null) {
                UpdateAction ua = new UpdateAction();
                ua.Object = (string)this.ObjectHolder;
                ua.Type = UpdateActions.BackupFolder;
                this.Actions.Add(ua);
                dataGrid.Items.Refresh();
            }
        }

        private void downloadFolderitem_Click(object sender, RoutedEventArgs e) {
            FileAction fa = new FileAction(this, "Set Download Folder");
            fa.ShowDialog();
            if (this.ObjectHolder != null) {
                UpdateAction ua = new UpdateAction();
                ua.Object = (string)this.ObjectHolder;
                ua.Type = UpdateActions.DownloadFolder;
                this.Actions.Add(ua);
                dataGrid.Items.Refresh();
            }
        }

        /// <summary>
        /// Object and Target come from the first and second boxes of FileTargetAction. An empty
        /// second box leaves Target empty, and Save then omits the target attribute.
        /// </summary>
        private void downloaditem_Click(object sender, RoutedEventArgs e) {
            FileTargetAction fa = new FileTargetAction(this, "Download File");
            fa.ShowDialog();
            if (this.ObjectHolder != null) {
                UpdateAction ua = new UpdateAction();
                ua.Object = ((string[])this.ObjectHolder)[0];
                ua.Target = ((string[])this.ObjectHolder)[1];
                ua.Type = UpdateActions.DownloadFile;
                this.Actions.Add(ua);
                dataGrid.Items.Refresh();
            }
        }

        private void Newitem_Click(object sender, RoutedEventArgs e) {
            // Clearing Actions empties the list object itself before AddNewVersion replaces it
            // with a fresh list under version 1.
            AllActions.Clear();
            Actions.Clear();
            dataGrid.Items.Refresh();
            // Any selection change raised here reaches VersionBox_SelectionChanged with no items
            // and is ignored.
            VersionBox.Items.Clear();
            AddNewVersion(1);
        }

        private void Saveitem_Click(object sender, RoutedEventArgs e) {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = "Update"; // Default file name
            dlg.DefaultExt = ".xml";
            dlg.Filter = "XML documents (.xml)|*.xml";

            // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true) {
                // Save document
                String fileName = dlg.FileName;
                // Output shape: UpdateHost holds one Update element per version with a version
                // attribute. Each action becomes a child named after its TypeString, with an
                // object attribute and, when Target is not empty, a target attribute.
                XDocument doc = new XDocument(new XElement("UpdateHost"));
                IDictionaryEnumerator enums = AllActions.GetEnumerator();
                while (enums.MoveNext()) {
                    DictionaryEntry structure = (DictionaryEntry)enums.Current;
                    List<UpdateAction> versionActions = (List<UpdateAction>)structure.Value;

                    doc.Root.Add(new XElement("Update", new XAttribute("version", structure.Key)));

                    // Finds the Update element just added by comparing its version attribute with
                    // the key as text. Keys are unique ints, so version 3 matches only the element
                    // written as "3".
                    XElement currentUpdate = null;
                    foreach (XElement update in doc.Root.Elements()) {
                        if (update.Attribute("version").Value == structure.Key.ToString()) {
                            currentUpdate = update;
                            break;
                        }
                    }

                    foreach (UpdateAction action in versionActions) {
                        if (action.Target == string.Empty)
                            currentUpdate.Add(new XElement(action.TypeString,
                                new XAttribute("object", action.Object)));
                        else currentUpdate.Add(new XElement(action.TypeString,
                            new XAttribute("object", action.Object),
                            new XAttribute("target", action.Target)));

                    }
                }
                doc.Save(fileName);
            }
        }

        private void Openitem_Click(object sender, RoutedEventArgs e) {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.FileName = "Update"; // Default file name
            dlg.DefaultExt = ".xml"; // Default file extension
            dlg.Filter = "XML documents (.xml)|*.xml";

            Nullable<bool> result = dlg.ShowDialog();
            if (result == true) {
                // Open document
                String fileName = dlg.FileName;
                // The grid then shows the first list the enumerator yields from the returned
                // table.
                AllActions = App.XML2Object(fileName);
                bool first = true;
                VersionBox.Items.Clear();
                IDictionaryEnumerator enums = AllActions.GetEnumerator();
                while (enums.MoveNext()) {
                    DictionaryEntry structure = (DictionaryEntry)enums.Current;
                    if (first) {
                        Actions = (List<UpdateAction>)structure.Value;
                        first = false;
                    }
                    VersionBox.Items.Add(structure.Key);
                }
                // Index 0 holds that same first key, so the selection agrees with Actions; the
                // resulting selection change reloads Actions by key.
                VersionBox.SelectedIndex = 0;
                dataGrid.ItemsSource = Actions;
            }
        }

        private void VersionBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            ComboBox comboBox = sender as ComboBox;
            // Guards the empty combo box left by Items.Clear in Newitem_Click and Openitem_Click.
            if (comboBox.Items.Count == 0)
                return;
            if (comboBox.SelectedItem == null) return;
            // Items hold boxed ints, so the value is turned into text and parsed back to match the
            // int keys: item 2 becomes "2", then 2, then AllActions[2].
            string selected = comboBox.SelectedValue.ToString();
            Actions = (List<UpdateAction>)AllActions[int.Parse(selected)];
            dataGrid.ItemsSource = Actions;
        }

        private void AddVersionButton_Click(object sender, RoutedEventArgs e) {
            VersionNumber vn = new VersionNumber(this, AllActions);
            vn.ShowDialog();
            // VersionNumber stores an int only when its text parses; AddNewVersion then creates
            // and selects an empty list for it.
            if (ObjectHolder != null)
                AddNewVersion((int)ObjectHolder);

        }

        /// <summary>
        /// Removes the shown version and switches to a neighbouring list from the enumeration.
        /// nextActions ends as the first entry that is not the removed one, with nextVersion its
        /// version key, which selects that version's entry in the combo box.
        /// </summary>
        private void RemoveVersionButton_Click(object sender, RoutedEventArgs e) {
            int removedVersion = -1;
            List<UpdateAction> nextActions = null;
            List<UpdateAction> secondActions = null;
            int nextVersion = -1, secondVersion = -1;
            bool found = false;

            // Each pass records the first and second entries seen. When the current entry is
            // Actions, its key is kept, and if it was also the first entry, the second entry takes
            // its place. If no second entry has been seen yet, found lets the loop run one more
            // step to pick it up.
            IDictionaryEnumerator enums = AllActions.GetEnumerator();
            while (enums.MoveNext()) {
                DictionaryEntry structure = (DictionaryEntry)enums.Current;
                if (nextActions == null) {
                    nextActions = (List<UpdateAction>)structure.Value;
                    nextVersion = (int)structure.Key;
                } else if (secondActions == null) {
                    secondActions = (List<UpdateAction>)structure.Value;
                    secondVersion = (int)structure.Key;
                }
                if (found) break;
                if ((List<UpdateAction>)structure.Value == Actions) {
                    removedVersion = (int)structure.Key;
                    if (nextActions == Actions) {
                        nextActions = secondActions;
                        nextVersion = secondVersion;
                    }
                    if (nextActions != null) break;
                    found = true;
                }
            }

            if (removedVersion != -1) {

                AllActions.Remove(removedVersion);
                // nextActions is null only when the removed version was the last one, so a fresh
                // version 1 replaces it.
                if (nextActions != null) {
                    Actions = nextActions;
                    dataGrid.ItemsSource = Actions;
                    dataGrid.Items.Refresh();
                    // The old item is captured and removed only after the selection moves to
                    // nextVersion, so the combo box goes straight from the removed version to its
                    // neighbour.
                    object remove = VersionBox.SelectedItem;
                    VersionBox.SelectedItem = nextVersion;
                    VersionBox.Items.Remove(remove);
                } else {
                    // AllActions is empty here, so adding key 1 cannot collide.
                    VersionBox.Items.Remove(removedVersion);
                    AddNewVersion(1);
                }
            }

        }

        private void CloneVersionButton_Click(object sender, RoutedEventArgs e) {
            // The clone is a new list holding the same UpdateAction objects: reordering or
            // removing rows in one version leaves the other alone, but the action objects are
            // shared.
            List<UpdateAction> clone = new List<UpdateAction>();
            foreach (UpdateAction action in Actions)
                clone.Add(action);
            // Random.Next gives a non-negative int as the clone's version, which the edit button
            // can rename.
            int version = (new Random()).Next();
            AllActions.Add(version, clone);
            VersionBox.Items.Add(version);
            // Selecting the new key makes VersionBox_SelectionChanged switch Actions and the grid
            // to the clone.
            VersionBox.SelectedItem = version;
        }

        private void EditVersionButton_Click(object sender, RoutedEventArgs e) {
            // Opens VersionNumber prefilled with the selected version; the unboxing cast expects a
            // version to be selected.
            VersionNumber vn = new VersionNumber(this, AllActions, (int)VersionBox.SelectedItem);
            vn.ShowDialog();
            if (ObjectHolder != null) {
                int nversion = (int)ObjectHolder;
                int version = -1;
                // The current key is found by comparing references with Actions rather than read
                // from the combo box.
                IDictionaryEnumerator enums = AllActions.GetEnumerator();
                while (enums.MoveNext()) {
                    DictionaryEntry structure = (DictionaryEntry)enums.Current;
                    if ((List<UpdateAction>)structure.Value == Actions) {
                        version = (int)structure.Key;
                        break;
                    }
                }
                if (version != -1) {
                    // The old key is removed before the new one is added, so confirming the same
                    // number re-adds it. A number already used by another version makes
                    // Hashtable.Add throw.
                    AllActions.Remove(version);
                    AllActions.Add(nversion, Actions);
                    VersionBox.Items.Remove(version);
                    // The combo item is replaced and reselected, which reloads the same list
                    // through VersionBox_SelectionChanged.
                    VersionBox.Items.Add(nversion);
                    VersionBox.SelectedItem = nversion;
                }
            }
        }

        private void executeitem_Click(object sender, RoutedEventArgs e) {
            FileAction fa = new FileAction(this, "Execute file / html");
            fa.ShowDialog();
            if (this.ObjectHolder != null) {
                UpdateAction ua = new UpdateAction();
                ua.Object = (string)this.ObjectHolder;
                ua.Type = UpdateActions.Execute;
                this.Actions.Add(ua);
                dataGrid.Items.Refresh();
            }
        }

        /// <summary>
        /// Same two-value flow as downloaditem_Click, with CopyFile as the type.
        /// </summary>
        private void copyitem_Click(object sender, RoutedEventArgs e) {
            FileTargetAction fa = new FileTargetAction(this, "Copy File");
            fa.ShowDialog();
            if (this.ObjectHolder != null) {
                UpdateAction ua = new UpdateAction();
                ua.Object = ((string[])this.ObjectHolder)[0];
                ua.Target = ((string[])this.ObjectHolder)[1];
                ua.Type = UpdateActions.CopyFile;
                this.Actions.Add(ua);
                dataGrid.Items.Refresh();
            }
        }

        private void deleteitem_Click(object sender, RoutedEventArgs e) {
            FileAction fa = new FileAction(this, "Delete File");
            fa.ShowDialog();
            if (this.ObjectHolder != null) {
                UpdateAction ua = new UpdateAction();
                ua.Object = (string)this.ObjectHolder;
                ua.Type = UpdateActions.DeleteFile;
                this.Actions.Add(ua);
                dataGrid.Items.Refresh();
            }
        }

        private void AboutProgram_Click(object sender, RoutedEventArgs e) {
            AboutWindow aw = new AboutWindow();
            aw.ShowDialog();
        }

        /// <summary>
        /// Close needs no input, so no dialog is shown. Object and Target are empty, which gives an
        /// element with an empty object attribute on save.
        /// </summary>
        private void closeitem_Click(object sender, RoutedEventArgs e) {
            UpdateAction ua = new UpdateAction();
            ua.Object = "";
            ua.Type = UpdateActions.Close;
            this.Actions.Add(ua);
            dataGrid.Items.Refresh();
        }

        private void waititem_Click(object sender, RoutedEventArgs e) {
            FileAction fa = new FileAction(this, "Wait for application");
            fa.ShowDialog();
            // The entered text becomes the action's Object, as in the other single-value items.
            if (this.ObjectHolder != null) {
                UpdateAction ua = new UpdateAction();
                ua.Object = (string)this.ObjectHolder;
                ua.Type = UpdateActions.WaitForApplicationEnd;
                this.Actions.Add(ua);
                dataGrid.Items.Refresh();
            }
        }

        private DateTime KeyEvent = new DateTime();
    }
}
