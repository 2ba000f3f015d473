// A plain stand-in for the web-debugging proxy host: a captured session with its heads, flags,
// timers and server reads, read from the host's XML sessions file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Fiddler
{
    /// <summary>
    /// Only three flags are defined in this stub, while the host's SessionFlags enum has many more
    /// members.
    /// </summary>
    [Flags]
    public enum SessionFlags
    {
        None = 0,
        ResponseStreamed = 1,
        RequestGeneratedByFiddler = 2,
        ResponseGeneratedByFiddler = 4
    }

    /// <summary>
    /// A request or response head: the start line, then one "Name: Value" line a header.
    /// </summary>
    public class HeaderBlock
    {
        private readonly string[] arrLines;

        public HeaderBlock(string sHead)
        {
            arrLines = sHead.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(sLine => sLine.Trim()).Where(sLine => sLine.Length > 0).ToArray();
        }

        internal string[] StartLine
        {
            get { return arrLines[0].Split(' '); }
        }

        public string HTTPVersion
        {
            get { return arrLines[0].StartsWith("HTTP/") ? StartLine[0] : StartLine[StartLine.Length - 1]; }
        }

        public int HTTPResponseCode
        {
            get { int iCode; return (arrLines[0].StartsWith("HTTP/") && int.TryParse(StartLine[1], out iCode)) ? iCode : 0; }
        }

        /// <summary>
        /// The bytes of the head on the wire: each line with its CRLF, and the CRLF that ends it.
        /// </summary>
        public long ByteCount()
        {
            return arrLines.Sum(sLine => (long)Encoding.ASCII.GetByteCount(sLine) + 2) + 2;
        }

        private IEnumerable<string> Values(string sName)
        {
            foreach (string sLine in arrLines.Skip(1))
            {
                int iColon = sLine.IndexOf(':');
                if (iColon > 0 && String.Equals(sLine.Substring(0, iColon).Trim(), sName, StringComparison.OrdinalIgnoreCase))
                    yield return sLine.Substring(iColon + 1).Trim();
            }
        }

        public string this[string sName]
        {
            get { return Values(sName).FirstOrDefault(); }
        }

        public bool Exists(string sName)
        {
            return Values(sName).Any();
        }

        public bool ExistsAndContains(string sName, string sText)
        {
            return Values(sName).Any(sValue => sValue.IndexOf(sText, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public override string ToString()
        {
            return String.Join("\r\n", arrLines);
        }
    }

    public class ClientRequest
    {
        public bool bClientSocketReused;
        public HeaderBlock headers;
    }

    public class ServerResponse
    {
        public bool bServerSocketReused;
        public HeaderBlock headers;
    }

    public class SessionTimers
    {
        public DateTime ClientBeginRequest, FiddlerBeginRequest, ServerBeginResponse,
            FiddlerGotResponseHeaders, ServerDoneResponse, ClientDoneResponse;
        public NetTimestamps ServerReads = new NetTimestamps();

        public class NetTimestamps
        {
            private readonly List<NetTimestamp> listReads = new List<NetTimestamp>();

            public int Count
            {
                get { return listReads.Count; }
            }

            public void Add(long tsRead, int cbRead)
            {
                listReads.Add(new NetTimestamp(tsRead, cbRead));
            }

            /// <summary>
            /// The reads in order, where a read less than iMS after the one it follows is folded
            /// into it: its bytes are added there and it has no entry of its own.
            /// </summary>
            public NetTimestamp[] ToFoldedArray(int iMS)
            {
                List<NetTimestamp> listFolded = new List<NetTimestamp>();
                foreach (NetTimestamp oRead in listReads)
                {
                    NetTimestamp oLast = (listFolded.Count > 0) ? listFolded[listFolded.Count - 1] : null;
                    if (oLast != null && oRead.tsRead - oLast.tsRead < iMS) oLast.cbRead += oRead.cbRead;
                    else listFolded.Add(new NetTimestamp(oRead.tsRead, oRead.cbRead));
                }
                return listFolded.ToArray();
            }

            public class NetTimestamp
            {
                public long tsRead;
                public int cbRead;

                public NetTimestamp(long tsRead, int cbRead)
                {
                    this.tsRead = tsRead;
                    this.cbRead = cbRead;
                }
            }
        }
    }

    public class Session
    {
        public int id;
        public int clientPort;
        public string host;
        public string fullUrl;
        public ClientRequest oRequest = new ClientRequest();
        public ServerResponse oResponse = new ServerResponse();
        public byte[] requestBodyBytes;
        public byte[] responseBodyBytes;
        public SessionFlags BitFlags;
        public SessionTimers Timers = new SessionTimers();
        public ListViewItem ViewItem;
        private readonly Dictionary<string, string> dictFlags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool bHasResponse
        {
            get { return oResponse.headers != null; }
        }

        public bool HTTPMethodIs(string sMethod)
        {
            return String.Equals(oRequest.headers.StartLine[0], sMethod, StringComparison.OrdinalIgnoreCase);
        }

        public bool isFlagSet(SessionFlags oFlag)
        {
            return (BitFlags & oFlag) == oFlag;
        }

        /// <summary>
        /// A session flag by name, or null when it is not set.
        /// </summary>
        public string this[string sFlag]
        {
            get { string sValue; return dictFlags.TryGetValue(sFlag, out sValue) ? sValue : null; }
        }

        /// <summary>
        /// A header of the "REQUEST" or "RESPONSE" head, or null when it is missing.
        /// </summary>
        public string this[string sPart, string sHeader]
        {
            get
            {
                HeaderBlock oHead = String.Equals(sPart, "REQUEST", StringComparison.OrdinalIgnoreCase) ? oRequest.headers : oResponse.headers;
                return (oHead == null) ? null : oHead[sHeader];
            }
        }

        internal string HeadsText()
        {
            return oRequest.headers + "\r\n\r\n" + oResponse.headers;
        }

        /// <summary>
        /// This stub shows only the request and response heads as plain text in a bare window,
        /// where the host opens the session in its full inspector window.
        /// </summary>
        public void actInspectInNewWindow()
        {
            Form oWindow = new Form();
            oWindow.Text = "Session #" + id;
            TextBox txtHeads = HostWindow.NewInspectorBox();
            txtHeads.Text = HeadsText();
            oWindow.Controls.Add(txtHeads);
            oWindow.Show();
        }

        /// <summary>
        /// Reads a sessions file: a &lt;Session&gt; element a session, its attributes id,
        /// clientPort, clientReused, serverReused, requestBodyBytes, responseBodyBytes and flags
        /// (SessionFlags names), the heads in &lt;Request&gt; and &lt;Response&gt;, the timers as
        /// milliseconds from one common start on &lt;Timers&gt; (absent means unset), and
        /// &lt;Flag N= V=/&gt; and &lt;Read ms= bytes=/&gt; elements.
        /// </summary>
        public static Session[] FromXml(XDocument oDoc)
        {
            DateTime dtStart = DateTime.Now;
            List<Session> listSessions = new List<Session>();
            foreach (XElement xSession in oDoc.Root.Elements("Session"))
            {
                Session oSession = new Session();
                oSession.id = (int)xSession.Attribute("id");
                oSession.clientPort = (int?)xSession.Attribute("clientPort") ?? 0;
                oSession.oRequest.bClientSocketReused = (bool?)xSession.Attribute("clientReused") ?? false;
                oSession.oResponse.bServerSocketReused = (bool?)xSession.Attribute("serverReused") ?? false;
                oSession.requestBodyBytes = new byte[(int?)xSession.Attribute("requestBodyBytes") ?? 0];
                oSession.responseBodyBytes = new byte[(int?)xSession.Attribute("responseBodyBytes") ?? 0];
                if (xSession.Attribute("flags") != null)
                    oSession.BitFlags = (SessionFlags)Enum.Parse(typeof(SessionFlags), (string)xSession.Attribute("flags"));
                oSession.oRequest.headers = new HeaderBlock((string)xSession.Element("Request"));
                if (xSession.Element("Response") != null)
                    oSession.oResponse.headers = new HeaderBlock((string)xSession.Element("Response"));
                oSession.fullUrl = oSession.oRequest.headers.StartLine[1];
                oSession.host = oSession["REQUEST", "Host"];
                foreach (XElement xFlag in xSession.Elements("Flag"))
                    oSession.dictFlags[(string)xFlag.Attribute("N")] = (string)xFlag.Attribute("V");
                foreach (XElement xRead in xSession.Elements("Read"))
                    oSession.Timers.ServerReads.Add((long)xRead.Attribute("ms"), (int)xRead.Attribute("bytes"));
                XElement xTimers = xSession.Element("Timers") ?? new XElement("Timers");
                Func<string, DateTime> fnTimer = sName => (xTimers.Attribute(sName) == null) ? default(DateTime) : dtStart.AddMilliseconds((double)xTimers.Attribute(sName));
                oSession.Timers.ClientBeginRequest = fnTimer("ClientBeginRequest");
                oSession.Timers.FiddlerBeginRequest = fnTimer("FiddlerBeginRequest");
                oSession.Timers.ServerBeginResponse = fnTimer("ServerBeginResponse");
                oSession.Timers.FiddlerGotResponseHeaders = fnTimer("FiddlerGotResponseHeaders");
                oSession.Timers.ServerDoneResponse = fnTimer("ServerDoneResponse");
                oSession.Timers.ClientDoneResponse = fnTimer("ClientDoneResponse");
                listSessions.Add(oSession);
            }
            return listSessions.ToArray();
        }
    }
}
