/*
 * Builds the Timeline tab's controls and holds no chart logic. The chart image goes into a picture
 * box that sizes itself to the image, inside a white panel that scrolls, so a chart wider or
 * taller than the tab gets scroll bars. The help label sits above the chart, and a four-panel
 * status bar sits below it, where the first panel springs to take whatever width the three fixed
 * panels leave. The context menu starts with one item, Auto-Scale Chart, checkable and checked.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Timeline
{
    /// <summary>
    /// The Timeline tab's content: the scrolling chart, the help text, the hover status bar and
    /// the chart's context menu.
    /// </summary>
    internal class TimelineView : UserControl
    {
        internal Panel pnlChart = new Panel();
        internal PictureBox pbChart = new PictureBox();
        internal Label lblHelpText = new Label();
        internal StatusBarPanel sbpURI = new StatusBarPanel();
        internal StatusBarPanel sbpMIME = new StatusBarPanel();
        internal StatusBarPanel sbpSentSize = new StatusBarPanel();
        internal StatusBarPanel sbpRecSize = new StatusBarPanel();
        internal ContextMenuStrip mnuContext = new ContextMenuStrip();
        internal ToolStripMenuItem miAutoScale = new ToolStripMenuItem("Auto-Scale Chart");

        public TimelineView()
        {
            miAutoScale.CheckOnClick = true;
            miAutoScale.Checked = true;
            mnuContext.Items.Add(miAutoScale);

            pbChart.Location = new Point(0, 0);
            pbChart.SizeMode = PictureBoxSizeMode.AutoSize;
            pnlChart.AutoScroll = true;
            pnlChart.BackColor = Color.White;
            pnlChart.Dock = DockStyle.Fill;
            pnlChart.Controls.Add(pbChart);

            lblHelpText.Dock = DockStyle.Top;
            lblHelpText.Height = 40;
            lblHelpText.TextAlign = ContentAlignment.MiddleCenter;
            lblHelpText.Text = "Select one or more sessions...";

            StatusBar sbStatus = new StatusBar();
            sbStatus.ShowPanels = true;
            sbpURI.AutoSize = StatusBarPanelAutoSize.Spring;
            sbpMIME.Width = 140;
            sbpSentSize.Width = 160;
            sbpRecSize.Width = 190;
            sbStatus.Panels.AddRange(new[] { sbpURI, sbpMIME, sbpSentSize, sbpRecSize });

            // Docking lays out the last-added control first, so the status bar (docked Bottom by
            // default) and then the label take their edges, and the panel, added first, fills what
            // is left.
            Controls.Add(pnlChart);
            Controls.Add(lblHelpText);
            Controls.Add(sbStatus);
        }
    }
}
