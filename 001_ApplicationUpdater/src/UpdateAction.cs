/*
 * Describes one step of an update script: an UpdateActions kind, an Object string and an optional
 * Target string, all set through plain properties after construction.
 */
using System;

namespace ApplicationUpdater {
    public enum UpdateActions {
        CopyFile,
        DeleteFile,
        DownloadFile,
        BackupFile,
        BackupFolder,
        DownloadFolder,
        WaitForApplicationEnd,
        Execute,
        Close
    };

    public class UpdateAction {
        private UpdateActions _Type;

        /// <summary>
        /// Enum name such as "CopyFile", used as the XML element name when MainWindow saves.
        /// </summary>
        public string TypeString {
            get {
                return _Type.ToString();
            }
        }

        public UpdateActions Type {
            set {
                _Type = value;
            }
            get {
                return _Type;
            }
        }

        public string Object {
            get {
                return _object;
            }
            set {
                _object = value;
            }
        }

        public string Target {
            get {
                return _target;
            }
            set {
                _target = value;
            }
        }
        /// <summary>
        /// Both default to empty, and Save treats an empty Target as having no target attribute.
        /// </summary>
        string _object = "";
        string _target = "";

        public UpdateAction() { }
    }
}
