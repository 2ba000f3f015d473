/*
 * Adds a "Timeline" tab to Fiddler and draws a chart of the chosen sessions. Whenever Fiddler
 * calculates a report while that tab is selected, CalculateTimeline passes the sessions to
 * InternalCalcTimeline. That method fills listEntries with one ChartEntry per session, records
 * earliestRequest and latestResponse, and turns each session's timers into millisecond offsets
 * from the earliest request. DrawReportFromData then draws a single-session chart, a waterfall, or
 * a client or server pipe map into a new bitmap, and ShowChart places it in the view. Each drawing
 * method stores an oDisplayRect on the entries it lays out, and the mouse handlers use those
 * rectangles to find the hovered entry. The CHARTALL and CHARTSELECTED exec actions run the same
 * calculation and the waterfall drawing to save a PNG, and they replace the entries the tab is
 * showing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Fiddler;

namespace Timeline
{
    /// <summary>
    /// Fiddler extension and exec-action handler that owns the Timeline tab, its lazily created
    /// view, and the chart data shared by the calculation, drawing and mouse-handling methods
    /// below.
    /// </summary>
    public class Timeline : Fiddler.IHandleExecAction, IFiddlerExtension
    {
        /// <summary>
        /// Set once by OnBeforeUnload. CalculateTimeline and DrawReportFromData check it and stop,
        /// so nothing is drawn while the extension is unloading.
        /// </summary>
        bool _bIsClosing = false;
        TabPage oPage;
        /// <summary>
        /// Created once in the constructor and used by every chart. fontURI is for URIs, pipe keys
        /// and scale labels, and fontTitle is for the chart heading.
        /// </summary>
        Font fontURI, fontTitle;
        /// <summary>
        /// Null until the first calculation, and set back to null by ClearReport.
        /// InternalCalcTimeline rebuilds it and sorts it, so its order is the waterfall's row order
        /// and also the order in which hover hit-testing checks entries.
        /// </summary>
        List<ChartEntry> listEntries;
        /// <summary>
        /// earliestRequest and latestResponse begin at opposite extremes, so any real timestamp
        /// replaces them. InternalCalcTimeline resets them before each scan, and their difference
        /// is the span in milliseconds that every chart scales to.
        /// </summary>
        DateTime earliestRequest = DateTime.MaxValue;
        DateTime latestResponse = DateTime.MinValue;
        /// <summary>
        /// Created by EnsureView the first time a chart is needed. Nearly every method below reads
        /// oView's controls, so they all depend on EnsureView having run first.
        /// </summary>
        TimelineView oView;
        /// <summary>
        /// Entry under the mouse as of the last MouseMove. It is cleared on every redraw and clear,
        /// because the rectangles it was matched against are rebuilt then.
        /// </summary>
        ChartEntry oHoverEntry;

        /// <summary>
        /// Largest number of selected sessions that will be charted. Selecting more shows a help
        /// message instead of a chart. The constructor replaces the default of 500 from a
        /// preference.
        /// </summary>
        internal int iMAXSessionDisplayCount = 500;

        /// <summary>
        /// Builds the fonts and reads the session limit. UI objects are not created until OnLoad
        /// and EnsureView run.
        /// </summary>
        public Timeline()
        {
            fontURI = new Font("Tahoma", 7.0f);
            fontTitle = new Font("Tahoma", 10.0f, FontStyle.Bold | FontStyle.Underline);
            // The current value, 500, is passed as the default, so it stays in force when the
            // preference "fiddler.timeline.SessionLimit" is not set.
            iMAXSessionDisplayCount = FiddlerApplication.Prefs.GetInt32Pref("fiddler.timeline.SessionLimit", iMAXSessionDisplayCount);
        }

        /// <summary>
        /// Adds the empty tab page and subscribes to CalculateReport. The view inside the tab is
        /// not built here; EnsureView builds it when a report first arrives while the tab is
        /// selected.
        /// </summary>
        public void OnLoad()
        {
            oPage = new TabPage("Timeline");
            oPage.ImageIndex = 22;
            FiddlerApplication.UI.tabsViews.TabPages.Add(oPage);
            FiddlerApplication.CalculateReport += new CalculateReportHandler(CalculateTimeline);
        }

        /// <summary>
        /// Only raises the closing flag. The tab, the view and the event subscription are left as
        /// they are.
        /// </summary>
        public void OnBeforeUnload()
        {
            _bIsClosing = true;
        }

         /// <summary>
         /// A left double-click on a hovered session makes it the only selected item in the session
         /// list and then opens the session inspector, which works on that selection.
         /// </summary>
         void pbChart_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if ((e.Button == MouseButtons.Left) && isSessionHovered())
            {
                // The list is cleared first, so the hovered session ends up as the only selected
                // item when the inspector opens.
                FiddlerApplication.UI.lvSessions.SelectedItems.Clear();
                oHoverEntry.oSession.ViewItem.Selected = true;
                FiddlerApplication.UI.actInspectSession();
            }
        }

        /// <summary>
        /// True only when there is a hovered entry whose session still has a list item. Without the
        /// ViewItem check, selecting or opening the session could fail on a null reference.
        /// </summary>
        private bool isSessionHovered(){
            return (oHoverEntry != null && oHoverEntry.oSession != null && oHoverEntry.oSession.ViewItem != null);
        }

        /// <summary>
        /// Three outcomes, tried in this order. A click in the title band near the centre opens the
        /// context menu. A Shift+left click on a hovered entry opens its session in a new window.
        /// Any other click puts focus on the chart panel.
        /// </summary>
        void pbChart_MouseClick(object sender, MouseEventArgs e)
        {
            // The help label being visible means no chart is shown, so clicks on the title band
            // are ignored until a chart appears.
            if (!oView.lblHelpText.Visible && e.Location.Y < MAGICS.TitleRowHeight)
            {
                // Each chart draws its title starting 80 px left of centre, so this band covers
                // the title. For example, on a 1000 px wide chart, x values from 421 to 579 open
                // the menu.
                if (Math.Abs(e.Location.X - (oView.pbChart.Width/2)) < 80)
                {

                    // The cursor is set back to the default before the menu shows, because
                    // MouseMove had set it to a hand over the title.
                    oView.Cursor = Cursors.Default;
                    oView.mnuContext.Show(oView.pbChart, e.Location);
                    return;
                }
            }
            if ((Control.ModifierKeys == Keys.Shift) &&
                e.Button == MouseButtons.Left &&
                isSessionHovered())
            {
                if (Control.ModifierKeys == Keys.Shift)
                {
                    oHoverEntry.oSession.actInspectInNewWindow();
                }
                return;
            }
            // Focus goes to the panel that holds the picture box, so later keyboard input goes to
            // the chart area.
            oView.pnlChart.Focus();
        }



        /// <summary>
        /// Updates the hover state, the cursor and the four status panes as the mouse moves. A hand
        /// cursor appears over the title band or over an entry's rectangle; anywhere else the hover
        /// and the panes are cleared. Any exception thrown while doing this is swallowed.
        /// </summary>
        void pbChart_MouseMove(object sender, MouseEventArgs e)
        {
            // Nothing is charted before the first calculation or after ClearReport, so there is
            // nothing to hit-test.
            if (null == listEntries) return;
            bool bCursorChanged = false;
            try
            {
                if (!oView.lblHelpText.Visible)
                {
                    if (e.Location.Y < MAGICS.TitleRowHeight)
                    {
                        if (Math.Abs(e.Location.X - (oView.pbChart.Width/2)) < 80)
                        {
                            oView.Cursor = Cursors.Hand;
                            bCursorChanged = true;
                        }
                    }
                    else
                    {
                        // Entries are checked in list order and the first rectangle containing the
                        // point wins. In the pipe maps, where several bars share a row, this
                        // decides which overlapping bar is reported.
                        foreach (ChartEntry oEntry in listEntries)
                        {
                            if (oEntry.oDisplayRect.Contains(e.Location))
                            {
                                oHoverEntry = oEntry;
                                // For example, session 12 gives "[12] " followed by its full URL.
                                oView.sbpURI.Text = "[" + Convert.ToString(oEntry.iSessionID) + "] " + oEntry.sURI;
                                // A response without a usable Content-Type shows "???" in the MIME
                                // pane.
                                oView.sbpMIME.Text = (null == oEntry.sMIMEType) ? "???" : oEntry.sMIMEType;
                                // "N0" adds group separators with no decimals; for example 12345
                                // shows as "12,345" in an English culture. "(conditional)" marks
                                // requests that carried If-Modified-Since or If-None-Match.
                                oView.sbpSentSize.Text = oEntry.iRequestByteCount.ToString("N0") + ((oEntry.bWasConditional) ? " sent (conditional)" : " sent");
                                oView.sbpRecSize.Text = oEntry.iResponseByteCount.ToString("N0") + ((oEntry.bWasBuffered) ? " received (buffered)" : " received (streamed)");
                                oView.Cursor = Cursors.Hand;
                                bCursorChanged = true;
                                break;
                            }
                        }
                    }
                }

                // When the mouse is over nothing clickable, the hover is dropped so that later
                // clicks and double-clicks do nothing.
                if (!bCursorChanged)
                {
                    oHoverEntry = null;
                    oView.Cursor = Cursors.Default;
                    oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
                }
            }
            catch (Exception){}
        }

        /// <summary>
        /// Builds the view once and returns at once on later calls. The mouse, resize and
        /// auto-scale handlers are attached only here, so they are never attached twice.
        /// </summary>
        private void EnsureView()
        {
            if (null != oView) return;
            oView = new TimelineView();
            oPage.Controls.Add(oView);
            oView.Dock = DockStyle.Fill;
            oView.pbChart.MouseMove += new MouseEventHandler(pbChart_MouseMove);
            oView.pbChart.MouseDoubleClick += new MouseEventHandler(pbChart_MouseDoubleClick);
            oView.pbChart.MouseClick += new MouseEventHandler(pbChart_MouseClick);
            oView.pnlChart.Resize += new EventHandler(pnlChart_Resize);
            oView.miAutoScale.CheckedChanged += new EventHandler(miAutoScale_CheckedChanged);
        }

        /// <summary>
        /// CalculateReport handler. It does nothing unless the Timeline tab is the selected tab and
        /// Fiddler is not closing. An empty selection, or one larger than the limit, clears the
        /// chart and shows a help message instead.
        /// </summary>
        void CalculateTimeline(Session[] arrSessions)
        {
            if ((FiddlerApplication.UI.tabsViews.SelectedTab != oPage) || FiddlerApplication.isClosing) return;

            EnsureView();

            // For example, with the limit at 500, selecting 501 sessions shows "Please select
            // fewer than 500 Sessions...", and selecting none shows "Select one or more
            // sessions...".
            if ((arrSessions.Length < 1) || (arrSessions.Length > this.iMAXSessionDisplayCount ))
            {
                ClearReport();
                oView.lblHelpText.Visible = true;
                oView.lblHelpText.Text = (arrSessions.Length > this.iMAXSessionDisplayCount ? String.Format("Please select fewer than {0} Sessions...", this.iMAXSessionDisplayCount) : "Select one or more sessions...");
                return;
            }
            // Checked after the help-text branch, so the help text can still appear while the
            // extension is unloading, but no new data is built.
            if (_bIsClosing) return;

            // Order matters: the data must exist before drawing. The help label is hidden so the
            // click handler treats the title band as active. If DrawReportFromData then clears the
            // chart, the label stays hidden.
            InternalCalcTimeline(arrSessions);
            oView.lblHelpText.Visible = false;
            DrawReportFromData();
        }

        /// <summary>
        /// Rebuilds listEntries from the given sessions and recomputes the time range. Offsets are
        /// in whole milliseconds from the earliest client request among the kept entries. It reads
        /// no UI state, so the exec actions can reuse it.
        /// </summary>
        private void InternalCalcTimeline(Session[] arrSessions)
        {
            // The capacity is only a hint; sessions filtered out below leave the list shorter than
            // the array.
            listEntries = new List<ChartEntry>(arrSessions.Length);
            foreach (Session s in arrSessions)
            {
                // Sessions with no response, and CONNECT tunnels, are skipped, so they never get a
                // row or a pipe.
                if (s.bHasResponse && !s.HTTPMethodIs("CONNECT"))
                {
                    ChartEntry oEntry = new ChartEntry();
                    oEntry.iSessionID = s.id;
                    oEntry.oSession = s;

                    // The pipe keys group entries in the pipe maps. For example, an x-ProcessInfo
                    // value of X and client port 5000 give "X(p5000)", and egress port 6000 to
                    // host example.com gives "p6000-> example.com".
                    oEntry.sClientPipeKey = String.Format("{0}(p{1})", s["x-ProcessInfo"], s.clientPort.ToString());
                    oEntry.sServerPipeKey = String.Format("p{0}-> {1}", s["x-EgressPort"], s.host);

                    // The reuse flags set the colour of the socket circles in the waterfall: green
                    // when a socket was reused, red when it was new.
                    if (s.oRequest.bClientSocketReused)
                        oEntry.bWasClientSocketReused = true;
                    if (s.oResponse.bServerSocketReused)
                        oEntry.bWasServerSocketReused = true;

                    // Each byte count is the header bytes plus the body length. Missing headers or
                    // a missing body add nothing, so a session with neither has a count of 0.
                    if (s.oRequest.headers != null)
                    {
                        oEntry.iRequestByteCount += s.oRequest.headers.ByteCount();
                        oEntry.bWasConditional = s.oRequest.headers.Exists("If-Modified-Since") ||
                                                 s.oRequest.headers.Exists("If-None-Match");
                    }
                    if (s.requestBodyBytes != null)
                    {
                        oEntry.iRequestByteCount += s.requestBodyBytes.Length;
                    }

                    // Buffered means the response was not flagged as streamed. ChooseTransferBrush
                    // draws buffered bars hatched and streamed bars solid.
                    oEntry.bWasBuffered = !s.isFlagSet(SessionFlags.ResponseStreamed);

                    if (s.oResponse.headers != null)
                    {
                        oEntry.iResponseByteCount += s.oResponse.headers.ByteCount();
                        // Counted as closed when Connection or Proxy-Connection contains "close",
                        // or when an HTTP/1.0 response lacks "Connection: Keep-Alive". The
                        // waterfall and the pipe maps mark these with a red X after the bar.
                        oEntry.bWasClosed = s.oResponse.headers.ExistsAndContains("Connection", "close")
                            || s.oResponse.headers.ExistsAndContains("Proxy-Connection", "close")
                            || ((s.oResponse.headers.HTTPVersion == "HTTP/1.0")
                                && (!s.oResponse.headers.ExistsAndContains("Connection", "Keep-Alive")));
                        // Set only when response headers exist. The waterfall chooses its status
                        // icon from this code.
                        oEntry.iResponseCode = s.oResponse.headers.HTTPResponseCode;
                    }
                    if (s.responseBodyBytes != null)
                    {
                        oEntry.iResponseByteCount += s.responseBodyBytes.Length;
                    }

                    oEntry.sMIMEType = s["RESPONSE", "Content-Type"];
                    // Parameters after ';' are cut and the type is lower-cased. For example,
                    // "Text/HTML; charset=utf-8" becomes "text/html". A null value is kept, and
                    // the status pane then shows "???".
                    if (oEntry.sMIMEType != null) oEntry.sMIMEType = Utilities.TrimAfter(oEntry.sMIMEType, ';').ToLower();
                    oEntry.sURI = s.fullUrl;
                    // A reference to the session's timers is kept; all the offsets below and the
                    // single-session chart read from it.
                    oEntry.Timers = s.Timers;

                    listEntries.Add(oEntry);
                }
            }

            // Uses ChartEntry's own comparison. The resulting order is the waterfall's row order
            // and the order within each pipe.
            listEntries.Sort();

            // Timers whose Ticks are 0 were never set and are ignored, so an unfinished phase
            // cannot pull the range back to DateTime.MinValue.
            earliestRequest = DateTime.MaxValue;
            latestResponse = DateTime.MinValue;
            foreach (ChartEntry oEntry in listEntries)
            {
                if ((oEntry.Timers.ClientBeginRequest.Ticks > 0) && (oEntry.Timers.ClientBeginRequest < earliestRequest)) earliestRequest = oEntry.Timers.ClientBeginRequest;
                if ((oEntry.Timers.ClientDoneResponse.Ticks > 0) && (oEntry.Timers.ClientDoneResponse > latestResponse)) latestResponse = oEntry.Timers.ClientDoneResponse;
            }
            foreach (ChartEntry oEntry in listEntries)
            {
                // For example, if the earliest request began at 10:00:00.000 and this one at
                // 10:00:01.250, iStartMS becomes 1250. A timer that is still 0 leaves its field
                // unassigned.
                if (oEntry.Timers.ClientBeginRequest.Ticks > 0) oEntry.iStartMS = (oEntry.Timers.ClientBeginRequest.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond;
                if (oEntry.Timers.ServerBeginResponse.Ticks > 0) oEntry.iTTFBMS = (oEntry.Timers.ServerBeginResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond;
                if (oEntry.Timers.ClientDoneResponse.Ticks > 0) oEntry.iFinishMS = (oEntry.Timers.ClientDoneResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond;
            }
        }

        /// <summary>
        /// The fitted scale depends on the view width, so every resize draws a new bitmap from the
        /// existing data without recalculating it.
        /// </summary>
        private void pnlChart_Resize(object sender, EventArgs e)
        {
            DrawReportFromData();
        }

        /// <summary>
        /// Toggling auto-scale switches between a fixed pixels-per-millisecond scale and fitting to
        /// the width, so the chart is redrawn.
        /// </summary>
        private void miAutoScale_CheckedChanged(object sender, EventArgs e)
        {
            DrawReportFromData();
        }

        /// <summary>
        /// Draws from the current data without recalculating it. It clears the chart when there are
        /// no entries or when the span exceeds ten days. A single entry with more than one recorded
        /// server read gets the single-session chart; otherwise the "fiddler.timeline.mode"
        /// preference chooses the chart. Drawing errors are reported to Fiddler and not rethrown.
        /// </summary>
        private void DrawReportFromData()
        {
            if (_bIsClosing) return;
            try
            {
                // TicksPerHour * 24 * 10 is ten days. Longer spans are not drawn at any scale.
                if ((null == listEntries) || (listEntries.Count < 1) || ((latestResponse.Ticks - earliestRequest.Ticks) > (TimeSpan.TicksPerHour * 24 *10))) 
                {
                    ClearReport();
                    return;
                }
                // The drawing methods below rebuild every oDisplayRect, so the old hover and the
                // status text would point at stale positions.
                oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
                oHoverEntry = null;

                Bitmap bmpResult;
                int iHeight;

                // The starting width is 20 px narrower than the view but never below
                // ChartMinWidth. Each drawing method receives it by reference and may widen it.
                int iWidthHint = Math.Max(oView.Width - 20, MAGICS.ChartMinWidth);

                // The single-session chart plots individual server reads, so it is chosen only
                // when there is more than one read to plot.
                if (listEntries.Count == 1 && 
                    listEntries[0].oSession.Timers.ServerReads != null &&
                    listEntries[0].oSession.Timers.ServerReads.Count > 1)
                {
                    bmpResult = DrawSingleSession(!oView.miAutoScale.Checked, ref iWidthHint, out iHeight);
                    // The picture box is sized to the bitmap that was actually made. When a
                    // drawing method returns null, it has set the size to 1x1.
                    oView.pbChart.Size = new Size(iWidthHint, iHeight);
                    ShowChart(bmpResult);
                    return;
                }


                // A mode of 1 gives the client pipe map and 2 the server pipe map. Any other
                // value, including the default 0, gives the waterfall.
                int iChartMode = FiddlerApplication.Prefs.GetInt32Pref("fiddler.timeline.mode", 0);

                switch (iChartMode)
                {
                    default:
                        // Unchecking auto-scale asks for a fixed scale. The last argument is the
                        // whole span in milliseconds, which sets the width of the time axis.
                        bmpResult = DrawWaterfall(!oView.miAutoScale.Checked, (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, ref iWidthHint, out iHeight);
                        break;
                    case 1:
                        bmpResult = DrawClientPipeMap(!oView.miAutoScale.Checked, (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, ref iWidthHint, out iHeight);
                        break;
                    case 2:
                        bmpResult = DrawServerPipeMap(!oView.miAutoScale.Checked, (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, ref iWidthHint, out iHeight);
                        break;
                }

                oView.pbChart.Size = new Size(iWidthHint, iHeight);
                ShowChart(bmpResult);
            }
            catch (Exception eX)
            {
                FiddlerApplication.ReportException(eX, "Charting Failed");
            }
        }

        /// <summary>
        /// Draws one session on a 250 px high bitmap. It shades the whole transfer and the
        /// server-processing interval, marks time to first byte and the finish, and plots the
        /// cumulative bytes read from the server as red dots. The fixed scale is 0.1 px per ms,
        /// which is 100 px per second.
        /// </summary>
        private Bitmap DrawSingleSession(bool bFixedScale, ref int iImageWidth, out int iImageHeight)
        {
            if ((null == listEntries) || (listEntries.Count < 1))
            {
                iImageWidth = iImageHeight = 1;
                return null;
            }
            float flScale = 0.1f;
            ChartEntry oEntry = listEntries[0];

            iImageHeight = 250;

            // The width for this chart comes from this session's own span, from
            // FiddlerBeginRequest to ServerDoneResponse, not from the span of the whole list.
            int iMaxMS = (int) ((oEntry.Timers.ServerDoneResponse.Ticks - oEntry.Timers.FiddlerBeginRequest.Ticks) / TimeSpan.TicksPerMillisecond);

            // How wide?
            if (bFixedScale)
            {
                // For example, a 5000 ms session needs 500 px plus the URI column and both
                // margins. Math.Max keeps the image at least as wide as the width it was given.
                int iNewWidth = Math.Max(iImageWidth, MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(iMaxMS * flScale));

                // Bitmaps wider than 16000 px are not attempted; the method falls back to fitting
                // the chart to the given width.
                if (iNewWidth > 16000)
                {
                    bFixedScale = false;
                }
                else
                {
                    iImageWidth = iNewWidth;
                }
            }

            if (!bFixedScale)
            {
                // For example, with 900 px left after the URI column and margins and 3000 ms to
                // show, the scale is 0.3 px per ms. The cap of 200 px per ms stops very short
                // sessions from stretching across the chart.
                flScale = (float)(iImageWidth - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth) / (float)iMaxMS;
                if (flScale > 200) flScale = 200;
            }


            // Create the image
            Bitmap bmpSingleSession = new Bitmap(iImageWidth, iImageHeight);

            // The Graphics object is disposed in the finally block even if drawing throws. The
            // bitmap itself goes to the caller.
            Graphics g = Graphics.FromImage(bmpSingleSession);
            try
            {
                // Create empty image
                g.FillRectangle(Brushes.White, -1, -1, iImageWidth + 1, iImageHeight + 1);

                // Draw Title
                g.DrawString("Single Session Timeline", this.fontTitle, Brushes.Blue, iImageWidth / 2 - 80, 2.0f);

                // TimerRow lines 
                g.DrawLine(MAGICS.PenGrid, 10, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iImageWidth, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight);
                g.DrawLine(MAGICS.PenGrid, 10, iImageHeight - MAGICS.FooterRowHeight, iImageWidth, iImageHeight - MAGICS.FooterRowHeight);
                g.DrawLine(MAGICS.PenGrid, 10, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, 10, iImageHeight - MAGICS.FooterRowHeight);

                Pen penLine = new Pen(Color.PowderBlue, 2.0f);
                penLine.DashStyle = DashStyle.Dash;
                Rectangle rectEntryRow = new Rectangle(2, 100 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iImageWidth - 20, 200);
                // This chart makes only this rectangle available for hover and clicks, so hovering
                // anywhere in it selects this entry.
                oEntry.oDisplayRect = rectEntryRow;

                // Prepare milestones
                long iTTFBx = (oEntry.iTTFBMS > 0) ? (long) (oEntry.iTTFBMS * flScale) + 10 + MAGICS.LeftMarginWidth : 0;
                // Measured from FiddlerBeginRequest to FiddlerGotResponseHeaders of this session.
                // The Aquamarine band runs from the time-to-first-byte position to this point.
                int iReceivedMS = (int) ((oEntry.Timers.FiddlerGotResponseHeaders.Ticks - oEntry.Timers.FiddlerBeginRequest.Ticks) / TimeSpan.TicksPerMillisecond);
                long iReceivedx = (long) (iReceivedMS * flScale) + 10 + MAGICS.LeftMarginWidth;
                long iFinish = (long) (oEntry.iFinishMS * flScale) + 10 + MAGICS.LeftMarginWidth;

                // Fill background of overall transfer area
                g.FillRectangle(Brushes.AliceBlue,
                                new Rectangle(11 + MAGICS.LeftMarginWidth,
                                    /* y */ 80, 
                                    /* width */ (int) (iFinish - 10 - MAGICS.LeftMarginWidth),
                                    /* height */ 99));

                // Fill background of server processing
                g.FillRectangle(Brushes.Aquamarine,
                                new Rectangle((int) iTTFBx,
                                   /* y */ 80,
                                   /* width */ (int) (iReceivedx - iTTFBx),
                                   /* height */ 99));

                // Draw scale every Nth second (1000 milliseconds)
                long iXWhereToPutLabel = 0;

                // Use this to center our milliseconds markers 
                using(StringFormat oMidLabelFormat = new StringFormat( 
                        StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap))
                {
                    oMidLabelFormat.Alignment = StringAlignment.Center;
                    oMidLabelFormat.LineAlignment = StringAlignment.Far;

                    // One gridline per 1000 ms until the image width in milliseconds is reached.
                    // Labels appear every second when less than 30000 ms fits across, and
                    // otherwise only every fifth second. For example, 1000 px at 0.1 px per ms
                    // gives 10000 ms, so labels run from "1s" to "10s".
                    for (int i = 1000; i <= (int) (iImageWidth / flScale); i += 1000)
                    {
                        iXWhereToPutLabel = (long) (i * flScale) + 10 + MAGICS.LeftMarginWidth;

                        // Only draw the numbers if the scale is reasonable, otherwise just hashmarks
                        if (((int) (iImageWidth / flScale) < 30000) || (i%5000 == 0))
                        {
                            Rectangle rectTimeLabel = new Rectangle((int)iXWhereToPutLabel - 20, MAGICS.TitleRowHeight, 40, MAGICS.TimerRowHeight);
                            // i is in milliseconds, so 2000 becomes "2s". The label is centred in
                            // a 40 px box at the bottom of the timer row.
                            g.DrawString((((double)i) * 0.001).ToString() + "s", fontURI, Brushes.Gray, rectTimeLabel, oMidLabelFormat);
                        }
                        g.DrawLine(Pens.LightGray, (int)iXWhereToPutLabel, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, (int)iXWhereToPutLabel, iImageHeight - MAGICS.FooterRowHeight);
                    }
                } 

                // Baseline of the read plot. The dashed line, the milestone marks and the
                // zero-byte level of the dots all sit on y 180.
                int iPixelYPos = 180;
                g.DrawLine(penLine, new Point(10 + MAGICS.LeftMarginWidth, iPixelYPos), new Point((int) iTTFBx, iPixelYPos));

                Pen penTTFBMark = new Pen(Color.Green);
                penTTFBMark.DashStyle = DashStyle.Dot;

                Pen penDoneMark = new Pen(Color.Blue);
                penDoneMark.DashStyle = DashStyle.Dot;

                // Draw milestones
                if (iTTFBx > 0) g.DrawLine(penTTFBMark, (int) iTTFBx, iPixelYPos+20, (int) iTTFBx, iPixelYPos);
                g.DrawLine(penDoneMark, (int) iFinish, iPixelYPos+20, (int)iFinish, iPixelYPos);

                // Plot the cumulative bytes read from the server
                SessionTimers.NetTimestamps.NetTimestamp[] arrReads = oEntry.oSession.Timers.ServerReads.ToFoldedArray(5);
                int iTotalBytes = 0;
                foreach (SessionTimers.NetTimestamps.NetTimestamp oRead in arrReads)
                {
                    iTotalBytes += oRead.cbRead;
                }
                // The total is kept at 1 or more, so the division by iTotalBytes below never
                // divides by zero.
                if (iTotalBytes < 1) iTotalBytes = 1;

                // Shifts every read so that the first read lands on the time-to-first-byte mark.
                // Each dot's x is then tsRead plus this offset, times the scale.
                long iReadOffsetMS = oEntry.iTTFBMS - arrReads[0].tsRead;
                int iBytesSoFar = 0;
                foreach (SessionTimers.NetTimestamps.NetTimestamp oRead in arrReads)
                {
                    iBytesSoFar += oRead.cbRead;
                    int iReadX = 10 + MAGICS.LeftMarginWidth + (int)((oRead.tsRead + iReadOffsetMS) * flScale) - 1;
                    // Rises up to 100 px above the baseline. For example, once half the bytes have
                    // been read the dot's y is 180 - 50 - 1 = 129.
                    int iReadY = iPixelYPos - (int)(100f * ((float)iBytesSoFar / (float)iTotalBytes)) - 1;
                    Rectangle rectRead = new Rectangle(iReadX, iReadY, 2, 2);
                    g.DrawEllipse(Pens.Red, rectRead);
                }

                // With a fitted scale under one second no gridlines fall inside the chart, so the
                // total duration is printed at the top right instead.
                if (!bFixedScale && (iMaxMS < 1000))
                {
                    string sMiddleMS = iMaxMS.ToString() + " ms";
                    g.DrawString(sMiddleMS, fontURI, Brushes.Gray, iImageWidth - MAGICS.RightMarginWidth - g.MeasureString(sMiddleMS, this.fontURI).Width, MAGICS.TitleRowHeight);
                }
            }
            finally
            {
                g.Dispose();
            }

            return bmpSingleSession;
        }


        /// <summary>
        /// Puts the chart, or null for none, in the view. Every draw makes a new bitmap, so the
        /// one it replaces is disposed.
        /// </summary>
        private void ShowChart(Bitmap bmpChart)
        {
            Image oOldChart = oView.pbChart.Image;
            oView.pbChart.Image = bmpChart;
            // The old image is disposed only after the picture box holds the new one (or null), so
            // the box never paints a disposed image.
            if (null != oOldChart) oOldChart.Dispose();
        }

        /// <summary>
        /// Resets the tab to an empty state: drops the entries and the hover, removes the chart
        /// image and blanks the status panes. oView must already exist.
        /// </summary>
        void ClearReport()
        {
            // With listEntries null, MouseMove returns at once, so no stale rectangles can be hit.
            listEntries = null;
            oHoverEntry = null;
            ShowChart(null);
            oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
        }

        /// <summary>
        /// Draws one row per entry in list order: the URI in the left column, a bar from start to
        /// finish, socket-reuse circles, a time-to-first-byte tick, a close mark and a status icon.
        /// The fixed scale is 0.06 px per ms, which is 60 px per second. The fitted scale is capped
        /// at 100 px per ms.
        /// </summary>
        Bitmap DrawWaterfall(bool bFixedScale, long iMaxMS, ref int iImageWidth, out int iImageHeight)
        {
            if ((null == listEntries) || (listEntries.Count < 1))
            {
                iImageWidth = iImageHeight = 1;
                return null;
            }
            
            // For example, 10 entries give 10 rows plus the title, timer and footer rows.
            iImageHeight = listEntries.Count * MAGICS.RowHeight 
                + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight + MAGICS.FooterRowHeight;
            float flScale = 0.06f;

            // How wide?
            if (bFixedScale)
            {
                // For example, a 20000 ms span needs 1200 px plus the URI column and both margins,
                // and is never narrower than the width passed in.
                int iNewWidth = Math.Max(iImageWidth, MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(iMaxMS * flScale));

                if (iNewWidth > 16000){
                    bFixedScale = false;
                }
                else{
                    iImageWidth = iNewWidth;
                }
            }

            if (!bFixedScale)
            {
                flScale = (float)(iImageWidth - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth)/(float) iMaxMS;
                if (flScale > 100) flScale = 100;
            }

            Bitmap b;
            Graphics g;
            try
            {
                // The bitmap size comes from the data and may be too large to create. On failure
                // the user is shown a message, the size is set to 1x1 and null is returned, and
                // each caller deals with that null.
                b = new Bitmap(iImageWidth, iImageHeight);
                g = Graphics.FromImage(b);
            }
            catch (Exception e)
            {
                MessageBox.Show(String.Format("Failed to create {0}x{1} chart.\n{2}", iImageWidth, iImageHeight, e.ToString()), "Failed to create chart");
                iImageWidth = iImageHeight = 1;
                return null;
            }
            try
            {
                g.FillRectangle(Brushes.White, -1, -1, iImageWidth+1, iImageHeight+1);

                // Headings row lines 
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iImageWidth, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight);
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight, iImageWidth, iImageHeight - MAGICS.FooterRowHeight);
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight );


                // Draw scale every Nth second (1000 milliseconds)
                long iXWhereToPutLabel = 0;

                using(StringFormat sfBotCenter = new StringFormat( 
                              StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap ))
                {
             
                    sfBotCenter.Alignment = StringAlignment.Center;
                    sfBotCenter.LineAlignment = StringAlignment.Far;
		
                    // Same tick rule as in the single-session chart, but x is measured from the
                    // right edge of the URI column plus the left margin.
                    for (int i = 1000; i <= (int) (iImageWidth/flScale); i += 1000)
                    {
                        iXWhereToPutLabel = (long) (i*flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;

                        // Only draw the numbers if the scale is reasonable, otherwise just hashmarks
                        if (((int) (iImageWidth/flScale) < 30000) || (i%5000 == 0))
                        {
                            Rectangle rectTimeLabel = new Rectangle((int)iXWhereToPutLabel - 20, MAGICS.TitleRowHeight, 40, MAGICS.TimerRowHeight);
                            g.DrawString((((double)i) * 0.001 ).ToString() + "s", fontURI, Brushes.Gray, rectTimeLabel, sfBotCenter);
                        }
                        g.DrawLine(Pens.LightGray, (int) iXWhereToPutLabel, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, (int) iXWhereToPutLabel, iImageHeight - MAGICS.FooterRowHeight);
                    }
                }

                // Right-aligned and vertically centred, so each URI ends at the column's right
                // edge, next to the bars.
                StringFormat sfMidRight = new StringFormat(
                              StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
                sfMidRight.Alignment = StringAlignment.Far;
                sfMidRight.LineAlignment = StringAlignment.Center;

                Rectangle drawRectURI = new Rectangle(2, 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth, MAGICS.RowHeight);

                int iPixelYPos = 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight;

                Pen penLine = new Pen(Color.PowderBlue);
                penLine.DashStyle = DashStyle.Dash;

                Pen penTTFBMark = new Pen(Color.DarkKhaki);
                penTTFBMark.DashStyle = DashStyle.Dot;

                bool bIsAltRow = false;
                foreach(ChartEntry oEntry in listEntries)
                {
                    // The hover rectangle is as wide as the whole image, so pointing anywhere on a
                    // row selects that row's entry.
                    oEntry.oDisplayRect = drawRectURI;
                    oEntry.oDisplayRect.Width = iImageWidth;

                    string sDisplayURI = GetDisplayURI(oEntry.sURI);
                    // Green text marks a conditional request; all other URIs are black.
                    g.DrawString(sDisplayURI, fontURI, oEntry.bWasConditional ? Brushes.Green : Brushes.Black, drawRectURI, sfMidRight );

                    // For example, iStartMS 1000 at 0.06 px per ms starts the bar 60 px right of
                    // the URI column plus margin.
                    long iStartX = (long) (oEntry.iStartMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                    long iTTFBx = (oEntry.iTTFBMS > 0) ? (long) (oEntry.iTTFBMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth : 0;
                    long iFinishX = (long) (oEntry.iFinishMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
            
                    // If the finish is missing or earlier than the start, the bar shrinks to a 1
                    // px sliver at the start instead of a negative width.
                    if (iFinishX < iStartX) iFinishX = iStartX;

                    Brush brushCurrent = ChooseTransferBrush(oEntry);

                    // The upper circle shows the client socket and the lower one the server
                    // socket: green when reused, red when new. A circle is left out when Fiddler
                    // generated that side of the exchange.
                    if ((oEntry.oSession.BitFlags & SessionFlags.RequestGeneratedByFiddler) != SessionFlags.RequestGeneratedByFiddler)
                    {
                        Rectangle rectX = new Rectangle((int) iStartX - 6, iPixelYPos+3, 3, 3);
                        g.DrawEllipse(oEntry.bWasClientSocketReused ? Pens.LightGreen : Pens.Red, rectX);
                   }
 
                    if ((oEntry.oSession.BitFlags & SessionFlags.ResponseGeneratedByFiddler) != SessionFlags.ResponseGeneratedByFiddler)
                    {
                        Rectangle rectX = new Rectangle((int) iStartX - 6, iPixelYPos+10, 3, 3);
                        g.DrawEllipse(oEntry.bWasServerSocketReused ? Pens.LightGreen : Pens.Red, rectX);
                    }

                    // Dashed leader line from the axis to the bar start. The pen alternates
                    // between rows to help the eye follow each row.
                    g.DrawLine(bIsAltRow ? penTTFBMark : penLine, new Point(MAGICS.URIWidth + MAGICS.LeftMarginWidth, iPixelYPos+8), new Point((int) iStartX, iPixelYPos+8));

                    g.FillRectangle(brushCurrent,
                                    /* x */ iStartX,
                                    /* y */ iPixelYPos + 4,
                                    /* width */ 1 + (iFinishX - iStartX),
                                    /* height */ 9);
                    // A hatch brush is made for each buffered entry, while the solid ones are
                    // shared stock brushes that are never disposed.
                    if (brushCurrent is HatchBrush) brushCurrent.Dispose();

                    // Black tick at time to first byte; it is skipped when that timer was never
                    // set.
                    if (iTTFBx > 0) g.DrawLine(Pens.Black, (int) iTTFBx, iPixelYPos+1, (int) iTTFBx, iPixelYPos+15);

                    if (oEntry.bWasClosed)
                    {
                        // The two crossing strokes form a small red X just past the bar end,
                        // marking a connection that was closed.
                        g.DrawLine(Pens.Red, new Point((int) iFinishX + 3, iPixelYPos + 6), new Point((int) iFinishX + 7, iPixelYPos + 10));
                        g.DrawLine(Pens.Red, new Point((int) iFinishX + 3, iPixelYPos + 10), new Point((int) iFinishX + 7, iPixelYPos + 6));
                    }

                    // The icon box sits 9 px past the bar end. The tests run in order: a response
                    // generated by Fiddler first, then redirects (301, 302, 303, 307), 304, 401 or
                    // 403, then any other code of 400 or above. Other codes get no icon.
                    Rectangle dRect = new Rectangle((Int32)(iFinishX + 9), iPixelYPos, 16, 16);
                    if (oEntry.oSession.isFlagSet(SessionFlags.ResponseGeneratedByFiddler))
                    {
                        g.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglToolbar.Images[20], dRect);
                    }
                    else if (oEntry.iResponseCode == 301 || oEntry.iResponseCode == 302 || oEntry.iResponseCode == 303 || oEntry.iResponseCode == 307)
                    {
                        g.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglSessionIcons.Images[(int)SessionIcons.Redirect], dRect);
                    }
                    else if (oEntry.iResponseCode == 304)
                    {
                        g.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglSessionIcons.Images[(int)SessionIcons.Cached], dRect);
                    }
                    else if (oEntry.iResponseCode == 401 || oEntry.iResponseCode == 403)
                    {
                        g.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglSessionIcons.Images[(int)SessionIcons.Authorization], dRect);
                    }
                    else if (oEntry.iResponseCode > 399)
                    {
                        g.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglSessionIcons.Images[(int)SessionIcons.Error], dRect);
                    }

                    iPixelYPos += MAGICS.RowHeight;
                    drawRectURI.Y += MAGICS.RowHeight;
                    bIsAltRow = !bIsAltRow;
                } // foreach listEntries

                // The title is drawn after the rows, so nothing drawn for a row can cover it.
                g.DrawString("TRANSFER TIMELINE", fontTitle, Brushes.Blue, iImageWidth / 2 - 80, 2.0f);

                // Same duration label as in the single-session chart, for fitted charts shorter
                // than one second.
                if (!bFixedScale && iMaxMS < 1000)
                {
                    string sMiddleMS = iMaxMS.ToString() + " ms";
                    g.DrawString(sMiddleMS, fontURI, Brushes.Gray, iImageWidth - MAGICS.RightMarginWidth - g.MeasureString(sMiddleMS, this.fontURI).Width, MAGICS.TitleRowHeight);
                }
            }
            finally
            {
                g.Dispose();
            }

            return b;
        }

        /// <summary>
        /// Puts entries that share a client pipe key on one row, so requests that took turns on one
        /// client connection line up side by side. Scaling, the axis and the bars work as in the
        /// waterfall. Socket circles and status icons are not drawn here.
        /// </summary>
        Bitmap DrawClientPipeMap(bool bFixedScale, long iMaxMS, ref int iImageWidth, out int iImageHeight)
        {
            if ((null == listEntries) || (listEntries.Count < 1))
            {
                iImageWidth = iImageHeight = 1;
                return null;
            }

            // Row order is the order in which Dictionary enumerates its keys, which that type does
            // not promise to be insertion order. Within a row, entries keep their sorted list
            // order.
            Dictionary<string, List<ChartEntry>> dictPipes = new Dictionary<string, List<ChartEntry>>();

            foreach (ChartEntry oEntry in listEntries)
            {
                if (dictPipes.ContainsKey(oEntry.sClientPipeKey))
                {
                    dictPipes[oEntry.sClientPipeKey].Add(oEntry);
                }
                else
                {
                    dictPipes[oEntry.sClientPipeKey] = new List<ChartEntry>();
                    dictPipes[oEntry.sClientPipeKey].Add(oEntry);
                }
            }

            // One row per distinct pipe key, not per entry, so many requests on few connections
            // make a short chart.
            iImageHeight = dictPipes.Keys.Count * MAGICS.RowHeight + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight + MAGICS.FooterRowHeight;
            float flScale = 0.06f;

            // How wide?
            if (bFixedScale)
            {
                int iNewWidth = Math.Max(iImageWidth, MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(iMaxMS * flScale));

                if (iNewWidth > 16000)
                {
                    bFixedScale = false;
                }
                else
                {
                    iImageWidth = iNewWidth;
                }
            }

            if (!bFixedScale)
            {
                flScale = (float)(iImageWidth - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth) / (float)iMaxMS;
                if (flScale > 100) flScale = 100;
            }

            Bitmap b;
            Graphics g;
            try
            {
                b = new Bitmap(iImageWidth, iImageHeight);
                g = Graphics.FromImage(b);
            }
            catch (Exception e)
            {
                MessageBox.Show(String.Format("Failed to create {0}x{1} chart.\n{2}", iImageWidth, iImageHeight, e.ToString()), "Failed to create chart");
                iImageWidth = iImageHeight = 1;
                return null;
            }
            try
            {
                g.FillRectangle(Brushes.White, -1, -1, iImageWidth + 1, iImageHeight + 1);

                // Headings row lines 
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iImageWidth, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight);
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight, iImageWidth, iImageHeight - MAGICS.FooterRowHeight);
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight);


                // Draw scale every Nth second (1000 milliseconds)
                long iXWhereToPutLabel = 0;

                StringFormat sfBotCenter = new StringFormat(
                              StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
                sfBotCenter.Alignment = StringAlignment.Center;
                sfBotCenter.LineAlignment = StringAlignment.Far;

                for (int i = 1000; i <= (int)(iImageWidth / flScale); i += 1000)
                {
                    iXWhereToPutLabel = (long)(i * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;

                    // Only draw the numbers if the scale is reasonable, otherwise just hashmarks
                    if (((int)(iImageWidth / flScale) < 30000) || (i % 5000 == 0))
                    {
                        Rectangle rectTimeLabel = new Rectangle((int)iXWhereToPutLabel - 20, MAGICS.TitleRowHeight, 40, MAGICS.TimerRowHeight);
                        g.DrawString((((double)i) * 0.001).ToString() + "s", fontURI, Brushes.Gray, rectTimeLabel, sfBotCenter);
                    }
                    g.DrawLine(Pens.LightGray, (int)iXWhereToPutLabel, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, (int)iXWhereToPutLabel, iImageHeight - MAGICS.FooterRowHeight);
                }
                sfBotCenter.Dispose();

                StringFormat sfMidRight = new StringFormat(
                              StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
                sfMidRight.Alignment = StringAlignment.Far;
                sfMidRight.LineAlignment = StringAlignment.Center;

                Rectangle drawRectURI = new Rectangle(2, 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth, MAGICS.RowHeight);

                int iPixelYPos = 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight;

                Pen penLine = new Pen(Color.PowderBlue);
                penLine.DashStyle = DashStyle.Dash;

                Pen penTTFBMark = new Pen(Color.DarkKhaki);
                penTTFBMark.DashStyle = DashStyle.Dot;

                bool bIsAltRow = false;



                foreach (string sKey in dictPipes.Keys)
                {
                    // The pipe key is drawn in the left column, right-aligned, like the URIs in
                    // the waterfall.
                    g.DrawString(sKey, fontURI, Brushes.Black, drawRectURI, sfMidRight);
                    foreach (ChartEntry oEntry in dictPipes[sKey])
                    {

                        long iStartX = (long)(oEntry.iStartMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                        long iTTFBx = (oEntry.iTTFBMS > 0) ? (long)(oEntry.iTTFBMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth : 0;
                        long iFinishX = (long)(oEntry.iFinishMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;

                        if (iFinishX < iStartX) iFinishX = iStartX;

                        Brush brushCurrent = ChooseTransferBrush(oEntry);

                        g.DrawLine(bIsAltRow ? penTTFBMark : penLine, new Point(MAGICS.URIWidth + MAGICS.LeftMarginWidth, iPixelYPos + 8), new Point((int)iStartX, iPixelYPos + 8));


                        // Here the hover rectangle covers only the bar's span on its row. When
                        // bars on a row overlap, MouseMove picks the one that comes first in
                        // listEntries.
                        oEntry.oDisplayRect = new Rectangle((int)iStartX, drawRectURI.Top, (int)(1 + (iFinishX - iStartX)), drawRectURI.Height);

                        g.FillRectangle(brushCurrent,
                            /* x */ iStartX,
                            /* y */ iPixelYPos + 4,
                            /* width */ 1 + (iFinishX - iStartX),
                            /* height */ 9);
                        if (brushCurrent is HatchBrush) brushCurrent.Dispose();

                        if (iTTFBx > 0) g.DrawLine(Pens.Black, (int)iTTFBx, iPixelYPos + 1, (int)iTTFBx, iPixelYPos + 15);

                        if (oEntry.bWasClosed)
                        {
                            g.DrawLine(Pens.Red, new Point((int)iFinishX + 3, iPixelYPos + 6), new Point((int)iFinishX + 7, iPixelYPos + 10));
                            g.DrawLine(Pens.Red, new Point((int)iFinishX + 3, iPixelYPos + 10), new Point((int)iFinishX + 7, iPixelYPos + 6));
                        }

                    }
                    // The row advances once per key, after all of that pipe's bars, and the
                    // leader-line pen alternates per pipe.
                    iPixelYPos += MAGICS.RowHeight;
                    drawRectURI.Y += MAGICS.RowHeight;
                    bIsAltRow = !bIsAltRow;
                } // foreach dictPipes

                g.DrawString("Client PipeMap", fontTitle, Brushes.Blue, iImageWidth / 2 - 80, 2.0f);

                if (!bFixedScale && iMaxMS < 1000)
                {
                    string sMiddleMS = iMaxMS.ToString() + " ms";
                    g.DrawString(sMiddleMS, fontURI, Brushes.Gray, iImageWidth - MAGICS.RightMarginWidth - g.MeasureString(sMiddleMS, this.fontURI).Width, MAGICS.TitleRowHeight);
                }
            }
            finally
            {
                g.Dispose();
            }

            return b;
        }

        /// <summary>
        /// Same layout as the client pipe map, but grouped by egress port and host, so requests
        /// that reused one server connection share a row.
        /// </summary>
        Bitmap DrawServerPipeMap(bool bFixedScale, long iMaxMS, ref int iImageWidth, out int iImageHeight)
        {
            if ((null == listEntries) || (listEntries.Count < 1))
            {
                iImageWidth = iImageHeight = 1;
                return null;
            }

            Dictionary<string, List<ChartEntry>> dictPipes = new Dictionary<string, List<ChartEntry>>();

            foreach (ChartEntry oEntry in listEntries)
            {
                if (dictPipes.ContainsKey(oEntry.sServerPipeKey))
                {
                    dictPipes[oEntry.sServerPipeKey].Add(oEntry);
                }
                else
                {
                    dictPipes[oEntry.sServerPipeKey] = new List<ChartEntry>();
                    dictPipes[oEntry.sServerPipeKey].Add(oEntry);
                }
            }

            // The height counts distinct server pipes. As in the client map, rows follow
            // Dictionary key order.
            iImageHeight = dictPipes.Keys.Count * MAGICS.RowHeight + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight + MAGICS.FooterRowHeight;
            float flScale = 0.06f;

            // How wide?
            if (bFixedScale)
            {
                int iNewWidth = Math.Max(iImageWidth, MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(iMaxMS * flScale));

                if (iNewWidth > 16000)
                {
                    bFixedScale = false;
                }
                else
                {
                    iImageWidth = iNewWidth;
                }
            }

            if (!bFixedScale)
            {
                flScale = (float)(iImageWidth - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth) / (float)iMaxMS;
                if (flScale > 100) flScale = 100;
            }

            Bitmap b;
            Graphics g;
            try
            {
                b = new Bitmap(iImageWidth, iImageHeight);
                g = Graphics.FromImage(b);
            }
            catch (Exception e)
            {
                MessageBox.Show(String.Format("Failed to create {0}x{1} chart.\n{2}", iImageWidth, iImageHeight, e.ToString()), "Failed to create chart");
                iImageWidth = iImageHeight = 1;
                return null;
            }
            try
            {
                g.FillRectangle(Brushes.White, -1, -1, iImageWidth + 1, iImageHeight + 1);

                // Headings row lines 
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iImageWidth, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight);
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight, iImageWidth, iImageHeight - MAGICS.FooterRowHeight);
                g.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight);


                // Draw scale every Nth second (1000 milliseconds)
                long iXWhereToPutLabel = 0;
                StringFormat sfBotCenter = new StringFormat(
                    StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
                sfBotCenter.Alignment = StringAlignment.Center;
                sfBotCenter.LineAlignment = StringAlignment.Far;

                for (int i = 1000; i <= (int)(iImageWidth / flScale); i += 1000)
                {
                    iXWhereToPutLabel = (long)(i * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;

                    // Only draw the numbers if the scale is reasonable, otherwise just hashmarks
                    if (((int)(iImageWidth / flScale) < 30000) || (i % 5000 == 0))
                    {
                        Rectangle rectTimeLabel = new Rectangle((int)iXWhereToPutLabel - 20, MAGICS.TitleRowHeight, 40, MAGICS.TimerRowHeight);
                        g.DrawString((((double)i) * 0.001).ToString() + "s", fontURI, Brushes.Gray, rectTimeLabel, sfBotCenter);
                    }
                    g.DrawLine(Pens.LightGray, (int)iXWhereToPutLabel, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, (int)iXWhereToPutLabel, iImageHeight - MAGICS.FooterRowHeight);
                }
                sfBotCenter.Dispose();

                StringFormat sfMidRight = new StringFormat(
                              StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
                sfMidRight.Alignment = StringAlignment.Far;
                sfMidRight.LineAlignment = StringAlignment.Center;

                Rectangle drawRectURI = new Rectangle(2, 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth, MAGICS.RowHeight);

                int iPixelYPos = 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight;

                Pen penLine = new Pen(Color.PowderBlue);
                penLine.DashStyle = DashStyle.Dash;

                Pen penTTFBMark = new Pen(Color.DarkKhaki);
                penTTFBMark.DashStyle = DashStyle.Dot;

                bool bIsAltRow = false;



                foreach (string sKey in dictPipes.Keys)
                {
                    g.DrawString(sKey, fontURI, Brushes.Black, drawRectURI, sfMidRight);
                    foreach (ChartEntry oEntry in dictPipes[sKey])
                    {

                        long iStartX = (long)(oEntry.iStartMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                        long iTTFBx = (oEntry.iTTFBMS > 0) ? (long)(oEntry.iTTFBMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth : 0;
                        long iFinishX = (long)(oEntry.iFinishMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;

                        if (iFinishX < iStartX) iFinishX = iStartX;

                        Brush brushCurrent = ChooseTransferBrush(oEntry);

                        g.DrawLine(bIsAltRow ? penTTFBMark : penLine, new Point(MAGICS.URIWidth + MAGICS.LeftMarginWidth, iPixelYPos + 8), new Point((int)iStartX, iPixelYPos + 8));

                        // Each bar's span becomes its hover rectangle, as in the client pipe map.
                        oEntry.oDisplayRect = new Rectangle((int)iStartX, drawRectURI.Top, (int)(1 + (iFinishX - iStartX)), drawRectURI.Height);

                        g.FillRectangle(brushCurrent,
                            /* x */ iStartX,
                            /* y */ iPixelYPos + 4,
                            /* width */ 1 + (iFinishX - iStartX),
                            /* height */ 9);
                        if (brushCurrent is HatchBrush) brushCurrent.Dispose();

                        if (iTTFBx > 0) g.DrawLine(Pens.Black, (int)iTTFBx, iPixelYPos + 1, (int)iTTFBx, iPixelYPos + 15);

                        if (oEntry.bWasClosed)
                        {
                            g.DrawLine(Pens.Red, new Point((int)iFinishX + 3, iPixelYPos + 6), new Point((int)iFinishX + 7, iPixelYPos + 10));
                            g.DrawLine(Pens.Red, new Point((int)iFinishX + 3, iPixelYPos + 10), new Point((int)iFinishX + 7, iPixelYPos + 6));
                        }

                    }
                    iPixelYPos += MAGICS.RowHeight;
                    drawRectURI.Y += MAGICS.RowHeight;
                    bIsAltRow = !bIsAltRow;
                } // foreach dictPipes

                g.DrawString("Server PipeMap", fontTitle, Brushes.Blue, iImageWidth / 2 - 80, 2.0f);

                if (!bFixedScale && iMaxMS < 1000)
                {
                    string sMiddleMS = iMaxMS.ToString() + " ms";
                    g.DrawString(sMiddleMS, fontURI, Brushes.Gray, iImageWidth - MAGICS.RightMarginWidth - g.MeasureString(sMiddleMS, this.fontURI).Width, MAGICS.TitleRowHeight);
                }
            }
            finally
            {
                g.Dispose();
            }

            return b;
        }

        /// <summary>
        /// Chooses the bar fill from the entry's MIME type and buffering. Each buffered entry gets
        /// a newly made HatchBrush, which the caller owns and disposes after filling. Streamed
        /// entries get a shared stock brush.
        /// </summary>
        private static Brush ChooseTransferBrush(ChartEntry oEntry)
        {
            Brush brush;
            bool bBuffered = oEntry.bWasBuffered;
            // A response without a Content-Type has no MIME type and gets the default hue. The
            // brush's hue follows the content type, and a hatch marks buffered responses while
            // solid marks streamed ones.
            string sMIMEType = oEntry.sMIMEType ?? String.Empty;
            // The MIME-type checks are case-insensitive prefix tests, so "image/png" and
            // "image/svg+xml" both give light green.
            if (sMIMEType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                brush = bBuffered ? new HatchBrush(HatchStyle.NarrowHorizontal, Color.LightGreen, Color.White) : Brushes.LightGreen;
            }
            else if (sMIMEType.StartsWith("application/x-javascript", StringComparison.OrdinalIgnoreCase)
                || sMIMEType.StartsWith("application/javascript", StringComparison.OrdinalIgnoreCase)
                || sMIMEType.StartsWith("text/javascript", StringComparison.OrdinalIgnoreCase))
            {
                brush = bBuffered ? new HatchBrush(HatchStyle.NarrowHorizontal, Color.DarkGreen, Color.White) : Brushes.DarkGreen;
            }
            else if (sMIMEType.StartsWith("text/css", StringComparison.OrdinalIgnoreCase))
            {
                brush = bBuffered ? new HatchBrush(HatchStyle.NarrowHorizontal, Color.Purple, Color.White) : Brushes.Purple;
            }
            else
            {
                // Everything else, such as HTML, JSON or an entry with no type, uses blue.
                brush = bBuffered ? new HatchBrush(HatchStyle.NarrowHorizontal, Color.Blue, Color.White) : Brushes.Blue;
            }
            return brush;
        }

        private static string GetDisplayURI(string sResult)
        {
            sResult = Utilities.TrimAfter(sResult, '?');
            string sRet = Utilities.TrimBeforeLast(sResult, '/');
            // The length check skips URLs of two characters or fewer, whose label then stays
            // empty.
            if (sRet.Length < 1 && sResult.Length > 2)
            {
                sRet = Utilities.TrimBeforeLast(Utilities.TrimTo(sResult, sResult.Length - 1), '/') + "/";
            }
            return sRet;
        }

        #region IHandleExecAction

        /// <summary>
        /// Handles the exec commands CHARTALL and CHARTSELECTED, each followed by a width in pixels
        /// and a PNG file name. Each one charts all sessions or the selected sessions as a
        /// waterfall and saves it, reporting the outcome in Fiddler's status bar. It returns true
        /// when the command was one of these, even if nothing was saved.
        /// </summary>
        bool IHandleExecAction.OnExecAction(string sCommand)
        {
            string[] sParams = Utilities.Parameterize(sCommand);

            // Parameterize splits the command into tokens; the first is the command name, matched
            // without regard to case.
            if (String.Compare(sParams[0], "CHARTALL", StringComparison.OrdinalIgnoreCase) == 0)
            {

                // Exactly three tokens are required: the name, the width and the file name.
                // Anything else shows the syntax and counts as handled.
                if (sParams.Length != 3)
                {
                    MessageBox.Show("Proper syntax:\n\n\tCHARTALL <width in PX> <filename.png>", "Incorrect Syntax");
                    return true;
                }

                // Needed even if the tab was never opened, because ClearReport and the status-pane
                // updates below use oView.
                this.EnsureView();
                // Make up the list of requests to chart
                this.InternalCalcTimeline(FiddlerApplication.UI.GetAllSessions());

                // Same limits as DrawReportFromData: nothing to draw, or a span over ten days,
                // saves no file.
                if ((null == listEntries) || (listEntries.Count < 1) || ((latestResponse.Ticks - earliestRequest.Ticks) > (TimeSpan.TicksPerHour * 24 * 10)))
                {
                    ClearReport();
                    FiddlerApplication.UI.sbpInfo.Text = "No chart to save.";
                    return true;
                }
                // The waterfall below rebuilds the entries' rectangles, so the old hover and the
                // status text are cleared, as in DrawReportFromData.
                oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
                oHoverEntry = null;

                // The width token is read with int.Parse.
                int w = int.Parse(sParams[1]);
                int h;
                // A width below 1 asks for the fixed scale, which then sets the width. For
                // example, 0 with a 20000 ms span gives 1200 px plus the URI column and margins. A
                // positive width fits the chart to that width, with the scale capped at 100 px per
                // ms. The height comes from the number of entries.
                Bitmap b = this.DrawWaterfall(w < 1, (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, ref w, out h);
                // DrawWaterfall returns null, after telling the user, when the bitmap cannot be
                // created; then nothing is saved.
                if (null == b)
                {
                    FiddlerApplication.UI.sbpInfo.Text = "Chart was not saved.";
                    return true;
                }
                // Written as PNG to the path given. The bitmap belongs only to this command, so it
                // is disposed at once instead of being shown.
                b.Save(sParams[2], ImageFormat.Png);
                b.Dispose();
                FiddlerApplication.UI.sbpInfo.Text = "Saved chart to " + sParams[2];
                return true;
            }

            // Same steps as CHARTALL, but only the sessions selected in the session list are
            // charted.
            if (String.Compare(sParams[0], "CHARTSELECTED", StringComparison.OrdinalIgnoreCase) == 0)
            {

                if (sParams.Length != 3)
                {
                    MessageBox.Show("Proper syntax:\n\n\tCHARTSELECTED <width in PX> <filename.png>", "Incorrect Syntax");
                    return true;
                }

                this.EnsureView();
                // Make up the list of requests to chart
                this.InternalCalcTimeline(FiddlerApplication.UI.GetSelectedSessions());

                if ((null == listEntries) || (listEntries.Count < 1) || ((latestResponse.Ticks - earliestRequest.Ticks) > (TimeSpan.TicksPerHour * 24 * 10)))
                {
                    ClearReport();
                    FiddlerApplication.UI.sbpInfo.Text = "No chart to save.";
                    return true;
                }
                oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
                oHoverEntry = null;

                int w = int.Parse(sParams[1]);
                int h;
                // The same width rule applies as in CHARTALL: below 1 uses the fixed scale,
                // otherwise the chart is fitted to the given width.
                Bitmap b = this.DrawWaterfall(w < 1, (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, ref w, out h);
                if (null == b)
                {
                    FiddlerApplication.UI.sbpInfo.Text = "Chart was not saved.";
                    return true;
                }
                b.Save(sParams[2], ImageFormat.Png);
                b.Dispose();
                FiddlerApplication.UI.sbpInfo.Text = "Saved chart to " + sParams[2];
                return true;
            }
            // False lets other exec-action handlers try a command that is not one of these two.
            return false;
        }

        #endregion IHandleExecAction


    }
}
