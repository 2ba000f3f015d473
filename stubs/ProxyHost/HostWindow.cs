// A plain stand-in for the web-debugging proxy host: its main window and its start. It shows the
// sessions of a file, loads the extensions of an assembly and hands them the host's events.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Fiddler
{
    public class HostWindow : Form
    {
        public TabControl tabsViews = new TabControl();
        public ListView lvSessions = new ListView();
        public StatusBarPanel sbpInfo = new StatusBarPanel();
        public ImageList imglToolbar = new ImageList();
        public ImageList imglSessionIcons = new ImageList();
        public List<IFiddlerExtension> listExtensions = new List<IFiddlerExtension>();
        private readonly TabPage pageInspectors = new TabPage("Inspectors");
        private readonly TextBox txtInspector = NewInspectorBox();
        private readonly TextBox txtCommand = new TextBox();
        private Session[] arrSessions = new Session[0];
        private bool bReportPending;

        public HostWindow()
        {
            Text = "ProxyHost (stand-in)";
            Size = new Size(1100, 650);
            // Blank placeholders: the extensions draw icons by index from these lists.
            for (int i = 0; i < 21; i++) imglToolbar.Images.Add(new Bitmap(16, 16));
            for (int i = 0; i < 17; i++) imglSessionIcons.Images.Add(new Bitmap(16, 16));

            lvSessions.View = View.Details;
            lvSessions.FullRowSelect = true;
            lvSessions.HideSelection = false;
            lvSessions.Dock = DockStyle.Left;
            lvSessions.Width = 420;
            lvSessions.Columns.Add("#", 40);
            lvSessions.Columns.Add("Result", 55);
            lvSessions.Columns.Add("URL", 300);
            lvSessions.SelectedIndexChanged += delegate { QueueReport(); };

            pageInspectors.Controls.Add(txtInspector);
            tabsViews.TabPages.Add(pageInspectors);
            tabsViews.Dock = DockStyle.Fill;
            tabsViews.SelectedIndexChanged += delegate { QueueReport(); };

            txtCommand.Dock = DockStyle.Bottom;
            txtCommand.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                ExecCommand(txtCommand.Text);
                txtCommand.Clear();
            };

            StatusBar sbStatus = new StatusBar();
            sbStatus.ShowPanels = true;
            sbpInfo.AutoSize = StatusBarPanelAutoSize.Spring;
            sbStatus.Panels.Add(sbpInfo);

            Controls.Add(tabsViews);
            Controls.Add(new Splitter { Dock = DockStyle.Left });
            Controls.Add(lvSessions);
            Controls.Add(txtCommand);
            Controls.Add(sbStatus);
            FiddlerApplication.UI = this;
        }

        /// <summary>
        /// Raises CalculateReport once the current change of selection or tab is done, so that a
        /// burst of changes, or one made by an extension's own handler, reports once afterwards.
        /// </summary>
        private void QueueReport()
        {
            if (bReportPending) return;
            bReportPending = true;
            BeginInvoke((MethodInvoker)delegate
            {
                bReportPending = false;
                FiddlerApplication.RaiseCalculateReport(GetSelectedSessions());
            });
        }

        internal static TextBox NewInspectorBox()
        {
            return new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f) };
        }

        public void LoadSessions(Session[] arrNewSessions)
        {
            arrSessions = arrNewSessions;
            lvSessions.Items.Clear();
            foreach (Session oSession in arrSessions)
            {
                oSession.ViewItem = new ListViewItem(new[] { oSession.id.ToString(), oSession.bHasResponse ? oSession.oResponse.headers.HTTPResponseCode.ToString() : "-", oSession.fullUrl });
                oSession.ViewItem.Tag = oSession;
                lvSessions.Items.Add(oSession.ViewItem);
            }
        }

        /// <summary>
        /// Creates each public class of the assembly that implements IFiddlerExtension and calls
        /// its OnLoad.
        /// </summary>
        public void LoadExtensions(string sAssemblyPath)
        {
            foreach (Type oType in Assembly.LoadFrom(sAssemblyPath).GetExportedTypes())
            {
                if (oType.IsClass && !oType.IsAbstract && typeof(IFiddlerExtension).IsAssignableFrom(oType))
                {
                    IFiddlerExtension oExtension = (IFiddlerExtension)Activator.CreateInstance(oType);
                    listExtensions.Add(oExtension);
                    oExtension.OnLoad();
                }
            }
        }

        /// <summary>
        /// "prefs set &lt;name&gt; &lt;value&gt;" stores a pref; any other line goes to each
        /// extension's OnExecAction until one takes it.
        /// </summary>
        public void ExecCommand(string sLine)
        {
            string[] arrParams = Utilities.Parameterize(sLine);
            if (arrParams.Length < 1) return;
            if (arrParams.Length == 4 && arrParams[0] == "prefs" && arrParams[1] == "set")
            {
                FiddlerApplication.Prefs.SetStringPref(arrParams[2], arrParams[3]);
                sbpInfo.Text = arrParams[2] + " = " + arrParams[3];
                return;
            }
            try
            {
                foreach (IHandleExecAction oHandler in listExtensions.OfType<IHandleExecAction>())
                {
                    if (oHandler.OnExecAction(sLine)) return;
                }
                sbpInfo.Text = "Unknown command: " + sLine;
            }
            catch (Exception eX)
            {
                FiddlerApplication.ReportException(eX, "Command failed");
            }
        }

        public Session[] GetAllSessions()
        {
            return arrSessions;
        }

        public Session[] GetSelectedSessions()
        {
            return lvSessions.SelectedItems.Cast<ListViewItem>().Select(oItem => (Session)oItem.Tag).ToArray();
        }

        public void actInspectSession()
        {
            Session[] arrSelected = GetSelectedSessions();
            if (arrSelected.Length < 1) return;
            txtInspector.Text = arrSelected[0].HeadsText();
            tabsViews.SelectedTab = pageInspectors;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            FiddlerApplication.isClosing = true;
            foreach (IFiddlerExtension oExtension in listExtensions) oExtension.OnBeforeUnload();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// ProxyHost.exe &lt;extension.dll&gt; &lt;sessions file&gt;
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: ProxyHost.exe <extension.dll> <sessions file>");
                return 2;
            }
            Application.EnableVisualStyles();
            HostWindow oWindow = new HostWindow();
            oWindow.LoadSessions(Session.FromXml(XDocument.Load(args[1])));
            oWindow.LoadExtensions(args[0]);
            Application.Run(oWindow);
            return 0;
        }
    }
}
