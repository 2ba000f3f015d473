using System;
using System.Drawing;
using Fiddler;

namespace Timeline
{
    /// <summary>
    /// One charted session: what the chart draws of it, and where it was drawn for hit-testing.
    /// </summary>
    internal class ChartEntry : IComparable<ChartEntry>
    {
        internal int iSessionID;
        internal Session oSession;
        internal string sClientPipeKey;
        internal string sServerPipeKey;
        internal bool bWasClientSocketReused;
        internal bool bWasServerSocketReused;
        internal long iRequestByteCount;
        internal long iResponseByteCount;
        internal bool bWasConditional;
        internal bool bWasBuffered;
        internal bool bWasClosed;
        internal int iResponseCode;
        internal string sMIMEType;
        internal string sURI;
        internal SessionTimers Timers;
        internal long iStartMS;
        internal long iTTFBMS;
        internal long iFinishMS;
        internal Rectangle oDisplayRect;

        /// <summary>
        /// Orders by client begin time, so the waterfall's rows follow the order of the requests.
        /// </summary>
        public int CompareTo(ChartEntry oOther)
        {
            return Timers.ClientBeginRequest.CompareTo(oOther.Timers.ClientBeginRequest);
        }
    }
}
