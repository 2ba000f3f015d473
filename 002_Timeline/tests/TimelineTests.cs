using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Fiddler;
using Xunit;
using TimelinePlugin = Timeline.Timeline;

// The host's application object is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Timeline.Tests
{
    /// <summary>
    /// Starts the host stand-in as its Main does, with the Timeline plug-in and the given sessions,
    /// and shows the Timeline tab.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        internal readonly HostWindow oWindow;

        internal Host(XDocument oSessions, params string[] arrPrefs)
        {
            // Prefs and isClosing are static, so each test starts from fresh prefs and an open
            // state whatever an earlier test left behind.
            FiddlerApplication.Prefs = new Preferences();
            FiddlerApplication.isClosing = false;
            // arrPrefs holds name, value pairs, stored before the window and the plug-in exist; an
            // odd count throws on the missing value.
            for (int i = 0; i < arrPrefs.Length; i += 2) FiddlerApplication.Prefs.SetStringPref(arrPrefs[i], arrPrefs[i + 1]);
            oWindow = new HostWindow();
            // Sessions go in before the extensions load, as in the host's Main.
            oWindow.LoadSessions(Session.FromXml(oSessions));
            oWindow.LoadExtensions(typeof(TimelinePlugin).Assembly.Location);
            oWindow.Show();
            // Switching tab queues a report through BeginInvoke; DoEvents runs it, so the view is
            // current when the constructor returns.
            oWindow.tabsViews.SelectedTab = TimelinePage;
            Application.DoEvents();
        }

        internal static XDocument Sample
        {
            // Read from the test output folder on each call, so every Host parses its own copy.
            get { return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-sessions.xml")); }
        }

        /// <summary>
        /// Sessions of GET http://h.test/{id}; a null response leaves the session unanswered.
        /// </summary>
        internal static XDocument SessionsXml(params string[] arrSessions)
        {
            return XDocument.Parse("<Sessions>" + String.Concat(arrSessions) + "</Sessions>");
        }

        internal static string SessionXml(int iId, string sResponse, string sTimers, string sAttributes = "", string sMethod = "GET")
        {
            // The id fills both the id attribute and the URL path; sAttributes goes on the Session
            // element and sTimers on the Timers element. With sResponse null the Response element
            // is left out, as for session 4 in the entries test.
            return String.Format("<Session id='{0}' {1}><Request>{2} http://h.test/{0} HTTP/1.1\nHost: h.test</Request>{3}<Timers {4}/></Session>",
                iId, sAttributes, sMethod, (sResponse == null) ? "" : "<Response>" + sResponse + "</Response>", sTimers);
        }

        internal TabPage TimelinePage
        {
            // Single throws unless exactly one tab is titled Timeline, so every test also checks
            // that the plug-in added one.
            get { return oWindow.tabsViews.TabPages.Cast<TabPage>().Single(oPage => oPage.Text == "Timeline"); }
        }

        internal TimelineView View
        {
            // Expects the TimelineView to be the page's first control.
            get { return (TimelineView)TimelinePage.Controls[0]; }
        }

        internal Bitmap Chart
        {
            // Null while no chart is shown, as the session-limit test checks.
            get { return (Bitmap)View.pbChart.Image; }
        }

        internal List<ChartEntry> Entries
        {
            // Reads the plug-in's private listEntries from the one loaded extension; Single throws
            // if the assembly gave more than one.
            get { return (List<ChartEntry>)typeof(TimelinePlugin).GetField("listEntries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oWindow.listExtensions.Single()); }
        }

        internal void Select(params int[] arrIds)
        {
            // Sets Selected on every item, so ids left out are deselected and Select() with no ids
            // clears the selection. Each change queues a report, the host folds them into one, and
            // DoEvents delivers that report for the final selection.
            foreach (ListViewItem oItem in oWindow.lvSessions.Items) oItem.Selected = arrIds.Contains(((Session)oItem.Tag).id);
            Application.DoEvents();
        }

        internal static Point Row(int iRow)
        {
            // x 50 lies in the 200 px URI column; y lands 8 px into the row below the title and
            // timer rows, e.g. row 0 gives 2 + 24 + 16 + 0 + 8 = 50 and row 3 gives 110.
            return new Point(50, 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight + iRow * MAGICS.RowHeight + 8);
        }

        /// <summary>
        /// Raises a left-button mouse event on the chart, as WinForms does.
        /// </summary>
        internal void Mouse(string sEvent, Point oAt)
        {
            // The On<Event> methods are protected, so reflection calls them on the picture box to
            // run its handlers without a real pointer. sEvent must name one taking MouseEventArgs,
            // such as MouseMove, MouseClick or MouseDoubleClick; the click count is 1 even for a
            // double click.
            typeof(Control).GetMethod("On" + sEvent, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(View.pbChart, new object[] { new MouseEventArgs(MouseButtons.Left, 1, oAt.X, oAt.Y, 0) });
        }

        public void Dispose()
        {
            oWindow.Dispose();
        }
    }

    public class TimelineInTheHost
    {
        // The sample's sessions by begin time: 1 (0 ms), 2, 3, 4 (340 ms, image, closed, ends at
        // 765 ms), 5 (304), 6 (302).
        const int iSampleSpanMS = 765;
        /// <summary>
        /// Title, timer and footer rows: 24 + 16 + 16 = 56 px, so a six-row waterfall is 6 * 20 +
        /// 56 = 176 px high.
        /// </summary>
        static readonly int iHeaderHeights = MAGICS.TitleRowHeight + MAGICS.TimerRowHeight + MAGICS.FooterRowHeight;

        static int X(Bitmap bmpChart, long iMS)
        {
            // Maps a time to its x pixel when auto-scale fits the sample's span to the chart: the
            // width left after the URI column and both margins is spread over 765 ms. For a 1000
            // px chart, (1000 - 240) / 765 ≈ 0.993 px per ms, so 340 ms lands at 337 + 210 = 547.
            float flScale = (float)(bmpChart.Width - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth) / iSampleSpanMS;
            return (int)(iMS * flScale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
        }

        static bool AnyPixel(Bitmap bmpChart, Rectangle rectArea, Color oColor)
        {
            // Right and Bottom are exclusive; ARGB values are compared so a named color matches
            // the same drawn pixel. The area must lie inside the bitmap or GetPixel throws.
            for (int x = rectArea.Left; x < rectArea.Right; x++)
                for (int y = rectArea.Top; y < rectArea.Bottom; y++)
                    if (bmpChart.GetPixel(x, y).ToArgb() == oColor.ToArgb()) return true;
            return false;
        }

        [Fact]
        public void LoadingAddsTheTimelineTabThatChartsTheSelectedSessions()
        {
            using (Host oHost = new Host(Host.Sample))
            {
                // Before any selection only the help text shows.
                Assert.True(oHost.View.lblHelpText.Visible);
                oHost.Select(1, 2, 3, 4, 5, 6);
                Assert.False(oHost.View.lblHelpText.Visible);
                Assert.NotNull(oHost.Chart);
            }
        }

        [Fact]
        public void WaterfallDrawsABarPerSessionWithItsBrushCloseCrossAndReuseDots()
        {
            using (Host oHost = new Host(Host.Sample))
            {
                oHost.Select(1, 2, 3, 4, 5, 6);
                Bitmap bmpChart = oHost.Chart;
                // One row per sample session.
                Assert.Equal(6 * MAGICS.RowHeight + iHeaderHeights, bmpChart.Height);
                int yImageRow = Host.Row(3).Y;
                // 5 px into session 4's bar is the image transfer color; 5 px past its end at 765
                // ms is the red of its closed connection.
                Assert.Equal(Color.LightGreen.ToArgb(), bmpChart.GetPixel(X(bmpChart, 340) + 5, yImageRow).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), bmpChart.GetPixel(X(bmpChart, iSampleSpanMS) + 5, yImageRow).ToArgb());
                // Session 1 opened both sockets, session 2 reused both.
                Assert.True(AnyPixel(bmpChart, new Rectangle(X(bmpChart, 0) - 6, Host.Row(0).Y - 6, 4, 12), Color.Red));
                // Row 1's reuse dots sit in a 4 by 12 px box just left of the 330 ms mark: green
                // is there and red is not.
                Assert.True(AnyPixel(bmpChart, new Rectangle(X(bmpChart, 330) - 6, Host.Row(1).Y - 6, 4, 12), Color.LightGreen));
                Assert.False(AnyPixel(bmpChart, new Rectangle(X(bmpChart, 330) - 6, Host.Row(1).Y - 6, 4, 12), Color.Red));
            }
        }

        [Fact]
        public void PipeMapsDrawARowAClientOrServerConnection()
        {
            using (Host oHost = new Host(Host.Sample))
            {
                // The mode is set through the host's prefs command before selecting, so the report
                // raised by the selection draws with it.
                oHost.oWindow.ExecCommand("prefs set fiddler.timeline.mode 1");
                oHost.Select(1, 2, 3, 4, 5, 6);
                // Six sessions give four rows here, and five sessions give three in mode 2, so
                // these rows count connections, not sessions.
                Assert.Equal(4 * MAGICS.RowHeight + iHeaderHeights, oHost.Chart.Height);
                oHost.oWindow.ExecCommand("prefs set fiddler.timeline.mode 2");
                oHost.Select(1, 2, 3, 4, 5);
                Assert.Equal(3 * MAGICS.RowHeight + iHeaderHeights, oHost.Chart.Height);
            }
        }

        [Fact]
        public void OneSessionWithSeveralReadsGetsTheSingleSessionChart()
        {
            using (Host oHost = new Host(Host.Sample))
            {
                oHost.Select(1);
                // Session 1 alone gets the single-session chart, 250 px high; session 2 alone gets
                // an ordinary one-row waterfall.
                Assert.Equal(250, oHost.Chart.Height);
                oHost.Select(2);
                Assert.Equal(MAGICS.RowHeight + iHeaderHeights, oHost.Chart.Height);
            }
        }

        [Fact]
        public void HelpTextShowsForNoSelectionAndOverTheSessionLimit()
        {
            using (Host oHost = new Host(Host.Sample, "fiddler.timeline.SessionLimit", "2"))
            {
                oHost.Select(1, 2);
                Assert.False(oHost.View.lblHelpText.Visible);
                // Three selected sessions pass the limit of 2: the help text names the limit and
                // the chart image is removed.
                oHost.Select(1, 2, 3);
                Assert.True(oHost.View.lblHelpText.Visible);
                Assert.Equal("Please select fewer than 2 Sessions...", oHost.View.lblHelpText.Text);
                Assert.Null(oHost.Chart);
                oHost.Select();
                // An empty selection brings back the default help text.
                Assert.Equal("Select one or more sessions...", oHost.View.lblHelpText.Text);
            }
        }

        [Fact]
        public void HoverShowsTheSessionInTheStatusBar()
        {
            using (Host oHost = new Host(Host.Sample))
            {
                oHost.Select(1, 2, 3, 4, 5, 6);
                // Row 3 is the fourth session by begin time, session 4.
                oHost.Mouse("MouseMove", Host.Row(3));
                Assert.Equal("[4] http://img.example.test/logo.png", oHost.View.sbpURI.Text);
                Assert.Equal("image/png", oHost.View.sbpMIME.Text);
                // Expected sizes use N0 like the status bar, so the thousands separator follows
                // the current culture.
                Assert.Equal(90.ToString("N0") + " sent", oHost.View.sbpSentSize.Text);
                Assert.Equal(24086.ToString("N0") + " received (streamed)", oHost.View.sbpRecSize.Text);
                oHost.Mouse("MouseMove", Host.Row(4));
                // Session 5, on row 4, has no MIME type, was conditional and buffered.
                Assert.Equal("???", oHost.View.sbpMIME.Text);
                Assert.Equal(129.ToString("N0") + " sent (conditional)", oHost.View.sbpSentSize.Text);
                Assert.EndsWith(" received (buffered)", oHost.View.sbpRecSize.Text);
                // Row 7 is below the six rows, so the status bar clears.
                oHost.Mouse("MouseMove", Host.Row(7));
                Assert.Equal("", oHost.View.sbpURI.Text);
            }
        }

        [Fact]
        public void TitleClickOpensTheMenuAndFixedScaleWidensTheChartToScroll()
        {
            // Two sessions 60 s apart: auto-scale fits them to the view, a fixed scale does not.
            XDocument oSessions = Host.SessionsXml(
                Host.SessionXml(1, "HTTP/1.1 200 OK", "ClientBeginRequest='0' ClientDoneResponse='1000'"),
                Host.SessionXml(2, "HTTP/1.1 200 OK", "ClientBeginRequest='59000' ClientDoneResponse='60000'"));
            using (Host oHost = new Host(oSessions))
            {
                oHost.Select(1, 2);
                int iFitWidth = oHost.View.pbChart.Width;
                // y 5 lies in the 24 px title row.
                oHost.Mouse("MouseClick", new Point(iFitWidth / 2, 5));
                Assert.True(oHost.View.mnuContext.Visible);
                oHost.View.mnuContext.Close();
                // With the menu closed, clicking the item toggles it through CheckOnClick and
                // turns auto-scale off.
                oHost.View.miAutoScale.PerformClick();
                Assert.False(oHost.View.miAutoScale.Checked);
                // A fixed scale draws 0.06 px per ms: 60000 * 0.06 = 3600 px plus 240 for the URI
                // column and margins gives 3840 px, wider than the panel.
                int iFixedWidth = MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(60000L * 0.06f);
                Assert.Equal(iFixedWidth, oHost.View.pbChart.Width);
                Assert.True(iFixedWidth > oHost.View.pnlChart.ClientSize.Width);
            }
        }

        [Fact]
        public void DoubleClickSelectsOnlyThatSessionAndShowsTheInspectors()
        {
            using (Host oHost = new Host(Host.Sample))
            {
                oHost.Select(1, 2, 3, 4, 5, 6);
                oHost.Mouse("MouseMove", Host.Row(3));
                // The pointer moves over row 3 first, as a real one would, then double-clicks
                // session 4.
                oHost.Mouse("MouseDoubleClick", Host.Row(3));
                // Lets the report queued by the selection change run before checking.
                Application.DoEvents();
                Assert.Equal(new[] { 4 }, oHost.oWindow.GetSelectedSessions().Select(oSession => oSession.id));
                // The stub's actInspectSession switches to its Inspectors page.
                Assert.Equal("Inspectors", oHost.oWindow.tabsViews.SelectedTab.Text);
            }
        }

        [Fact]
        public void ChartCommandsSaveAPngOrSayThereIsNothingToSave()
        {
            // A unique folder with spaces in its name, so the quoted path must reach the command
            // as one parameter.
            string sFolder = Path.Combine(Path.GetTempPath(), "timeline tests " + Guid.NewGuid());
            Directory.CreateDirectory(sFolder);
            using (Host oHost = new Host(Host.Sample))
            {
                string sFile = Path.Combine(sFolder, "all sessions.png");
                // Nothing is selected, yet CHARTALL saves all six sessions at the given width.
                oHost.oWindow.ExecCommand("CHARTALL 900 \"" + sFile + "\"");
                using (Bitmap bmpSaved = new Bitmap(sFile))
                {
                    Assert.Equal(new Size(900, 6 * MAGICS.RowHeight + iHeaderHeights), bmpSaved.Size);
                }
                Assert.Equal("Saved chart to " + sFile, oHost.oWindow.sbpInfo.Text);

                // With no selection CHARTSELECTED writes no file and says so.
                oHost.oWindow.ExecCommand("CHARTSELECTED 900 \"" + Path.Combine(sFolder, "none.png") + "\"");
                Assert.Equal("No chart to save.", oHost.oWindow.sbpInfo.Text);
                Assert.False(File.Exists(Path.Combine(sFolder, "none.png")));
            }
            Directory.Delete(sFolder, true);
        }
    }

    public class TimelineRules
    {
        [Theory]
        [InlineData("image/png", false, "LightGreen")]
        [InlineData("application/x-javascript", true, "DarkGreen")]
        [InlineData("text/css", true, "Purple")]
        [InlineData("text/html", false, "Blue")]
        [InlineData(null, true, "Blue")]
        public void TransferBrushFollowsTheMimeTypeAndHatchesBufferedResponses(string sMIMEType, bool bBuffered, string sColor)
        {
            // Only the MIME type and the buffered flag are set; the other fields keep their
            // defaults.
            ChartEntry oEntry = new ChartEntry { sMIMEType = sMIMEType, bWasBuffered = bBuffered };
            // ChooseTransferBrush is private and static, so it is reached by reflection with a
            // null target.
            Brush oBrush = (Brush)typeof(TimelinePlugin).GetMethod("ChooseTransferBrush", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { oEntry });
            // A buffered response gets a HatchBrush, whose foreground carries the color, and any
            // other a SolidBrush; a null MIME type gets the same Blue as text/html.
            Color oColor = bBuffered ? ((HatchBrush)oBrush).ForegroundColor : ((SolidBrush)oBrush).Color;
            Assert.Equal(Color.FromName(sColor).ToArgb(), oColor.ToArgb());
        }

        [Fact]
        public void EntriesLeaveOutConnectAndUnansweredFollowRequestOrderAndCountBytes()
        {
            // Session 3 is a CONNECT and session 4 has no response; the other three begin at 300,
            // 100 and 200 ms.
            XDocument oSessions = Host.SessionsXml(
                Host.SessionXml(1, "HTTP/1.1 200 OK", "ClientBeginRequest='300' ClientDoneResponse='400'", "requestBodyBytes='100' responseBodyBytes='1000'"),
                Host.SessionXml(2, "HTTP/1.1 200 OK", "ClientBeginRequest='100' ClientDoneResponse='400'"),
                Host.SessionXml(3, "HTTP/1.1 200 Connection Established", "ClientBeginRequest='0' ClientDoneResponse='400'", "", "CONNECT"),
                Host.SessionXml(4, null, "ClientBeginRequest='0'"),
                Host.SessionXml(5, "HTTP/1.1 200 OK", "ClientBeginRequest='200' ClientDoneResponse='400'"));
            using (Host oHost = new Host(oSessions))
            {
                oHost.Select(1, 2, 3, 4, 5);
                // CONNECT and unanswered sessions are left out, and the rest sort by
                // ClientBeginRequest: 100, 200, 300 gives sessions 2, 5, 1.
                Assert.Equal(new[] { 2, 5, 1 }, oHost.Entries.Select(oEntry => oEntry.iSessionID));
                // "GET http://h.test/1 HTTP/1.1", "Host: h.test" and the ending CRLF; "HTTP/1.1 200 OK".
                Assert.Equal(28 + 2 + 12 + 2 + 2 + 100, oHost.Entries[2].iRequestByteCount);
                Assert.Equal(15 + 2 + 2 + 1000, oHost.Entries[2].iResponseByteCount);
            }
        }

        [Fact]
        public void ConnectionCountsAsClosedOnCloseHeadersOrHttp10WithoutKeepAlive()
        {
            string sTimers = "ClientBeginRequest='0' ClientDoneResponse='10'";
            XDocument oSessions = Host.SessionsXml(
                Host.SessionXml(1, "HTTP/1.1 200 OK\nConnection: close", sTimers),
                Host.SessionXml(2, "HTTP/1.1 200 OK\nProxy-Connection: close", sTimers),
                Host.SessionXml(3, "HTTP/1.0 200 OK", sTimers),
                Host.SessionXml(4, "HTTP/1.0 200 OK\nConnection: Keep-Alive", sTimers),
                Host.SessionXml(5, "HTTP/1.1 200 OK", sTimers));
            using (Host oHost = new Host(oSessions))
            {
                oHost.Select(1, 2, 3, 4, 5);
                Dictionary<int, bool> dictClosed = oHost.Entries.ToDictionary(oEntry => oEntry.iSessionID, oEntry => oEntry.bWasClosed);
                // Connection: close, Proxy-Connection: close and HTTP/1.0 without Keep-Alive count
                // as closed; HTTP/1.0 with Keep-Alive and plain HTTP/1.1 do not.
                Assert.Equal(new[] { true, true, true, false, false }, Enumerable.Range(1, 5).Select(iId => dictClosed[iId]));
            }
        }

        [Fact]
        public void OffsetsCountFromTheEarliestBeginOfEachSelectionAndSkipUnsetTimers()
        {
            // Session 3 has no ClientBeginRequest, so the earliest begin is session 1's 1000 ms.
            XDocument oSessions = Host.SessionsXml(
                Host.SessionXml(1, "HTTP/1.1 200 OK", "ClientBeginRequest='1000' ServerBeginResponse='1200' ClientDoneResponse='1500'"),
                Host.SessionXml(2, "HTTP/1.1 200 OK", "ClientBeginRequest='2500' ClientDoneResponse='4000'"),
                Host.SessionXml(3, "HTTP/1.1 200 OK", "ClientDoneResponse='3000'"));
            using (Host oHost = new Host(oSessions))
            {
                oHost.Select(1, 2, 3);
                Dictionary<int, ChartEntry> dictEntries = oHost.Entries.ToDictionary(oEntry => oEntry.iSessionID);
                // Session 1: 1000 - 1000 = 0, 1200 - 1000 = 200, 1500 - 1000 = 500.
                Assert.Equal(new long[] { 0, 200, 500 }, new[] { dictEntries[1].iStartMS, dictEntries[1].iTTFBMS, dictEntries[1].iFinishMS });
                // Session 2 has no ServerBeginResponse, so its TTFB stays 0; start 2500 - 1000 =
                // 1500, finish 4000 - 1000 = 3000.
                Assert.Equal(new long[] { 1500, 0, 3000 }, new[] { dictEntries[2].iStartMS, dictEntries[2].iTTFBMS, dictEntries[2].iFinishMS });
                // Session 3's unset begin gives start 0; its finish is 3000 - 1000 = 2000.
                Assert.Equal(new long[] { 0, 0, 2000 }, new[] { dictEntries[3].iStartMS, dictEntries[3].iTTFBMS, dictEntries[3].iFinishMS });
                oHost.Select(2);
                // Alone, session 2 is its own earliest begin: 2500 becomes 0 and 4000 becomes
                // 1500.
                Assert.Equal(new long[] { 0, 1500 }, new[] { oHost.Entries[0].iStartMS, oHost.Entries[0].iFinishMS });
            }
        }

        [Fact]
        public void ChartWidthFollowsTheViewNotBelowTheMinimumAndFitsPastSixteenThousandPixels()
        {
            // A 300 s span: at the fixed 0.06 px per ms it would need 18000 + 240 px, past sixteen
            // thousand.
            XDocument oSessions = Host.SessionsXml(
                Host.SessionXml(1, "HTTP/1.1 200 OK", "ClientBeginRequest='0' ClientDoneResponse='1000'"),
                Host.SessionXml(2, "HTTP/1.1 200 OK", "ClientBeginRequest='299000' ClientDoneResponse='300000'"));
            using (Host oHost = new Host(oSessions))
            {
                oHost.Select(1, 2);
                // The auto-scaled width is the view's width less 20 px, never below 500.
                Assert.Equal(Math.Max(oHost.View.Width - 20, MAGICS.ChartMinWidth), oHost.View.pbChart.Width);
                oHost.View.miAutoScale.Checked = false;
                // Turning auto-scale off still gives the fitting width, since the fixed-scale
                // width would pass sixteen thousand pixels.
                Assert.Equal(Math.Max(oHost.View.Width - 20, MAGICS.ChartMinWidth), oHost.View.pbChart.Width);
                oHost.oWindow.Width = 500;
                // A 500 px window leaves the view narrower than the minimum, so the chart is held
                // at ChartMinWidth.
                Assert.Equal(MAGICS.ChartMinWidth, oHost.View.pbChart.Width);
            }
        }
    }
}
