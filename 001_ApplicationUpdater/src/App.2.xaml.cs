using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Xml.Linq;

namespace ApplicationUpdater {
    public partial class App : Application {
        /// <summary>
        /// Parses a saved file into version -&gt; action list. Duplicate versions, a missing
        /// version attribute or a missing required object/target throw. Unknown element names are
        /// skipped.
        /// </summary>
        public static Hashtable XML2Object(string fileName) {
            Hashtable table = new Hashtable();
            XDocument doc = XDocument.Load(fileName);
            foreach (XElement last in doc.Root.Elements()) {
                int version = int.Parse(last.Attribute("version").Value);
                List<UpdateAction> actions = new List<UpdateAction>();
                table.Add(version, actions);
                foreach (XElement action in last.Elements()) {
                    switch (action.Name.LocalName) {
                        case "CopyFile":
                            actions.Add(new UpdateAction {
                              Type = UpdateActions.CopyFile,
                              Object = action.Attribute("object").Value,
                              Target = action.Attribute("target").Value });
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
                              Target = action.Attribute("target").Value });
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
                            // Object stays "", as written by Save.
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
