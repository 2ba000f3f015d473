// A plain stand-in for the web-debugging proxy host: the extension interfaces, the application
// object, its preferences and the exec-action hook, with only what the Timeline plug-in calls.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Fiddler
{
    public interface IFiddlerExtension
    {
        void OnLoad();
        void OnBeforeUnload();
    }

    public interface IHandleExecAction
    {
        bool OnExecAction(string sCommand);
    }

    public delegate void CalculateReportHandler(Session[] arrSessions);

    public class Preferences
    {
        private readonly Dictionary<string, string> dictPrefs = new Dictionary<string, string>();

        public int GetInt32Pref(string sName, int iDefault)
        {
            string sValue;
            int iValue;
            return (dictPrefs.TryGetValue(sName, out sValue) && int.TryParse(sValue, out iValue)) ? iValue : iDefault;
        }

        public void SetStringPref(string sName, string sValue)
        {
            dictPrefs[sName] = sValue;
        }
    }

    public static class FiddlerApplication
    {
        public static HostWindow UI;
        public static Preferences Prefs = new Preferences();
        public static bool isClosing;
        public static event CalculateReportHandler CalculateReport;

        public static void ReportException(Exception eX, string sTitle)
        {
            MessageBox.Show(eX.Message, sTitle);
        }

        public static void RaiseCalculateReport(Session[] arrSessions)
        {
            CalculateReportHandler oHandler = CalculateReport;
            if (oHandler != null) oHandler(arrSessions);
        }
    }

    public static class Utilities
    {
        public static string TrimAfter(string sString, char chDelim)
        {
            int iAt = sString.IndexOf(chDelim);
            return (iAt < 0) ? sString : sString.Substring(0, iAt);
        }

        public static string TrimBeforeLast(string sString, char chDelim)
        {
            int iAt = sString.LastIndexOf(chDelim);
            return (iAt < 0) ? sString : sString.Substring(iAt + 1);
        }

        public static string TrimTo(string sString, int iMaxLength)
        {
            return (sString.Length <= iMaxLength) ? sString : sString.Substring(0, iMaxLength);
        }

        /// <summary>
        /// Splits a command line on spaces; text between double quotes stays one parameter.
        /// </summary>
        public static string[] Parameterize(string sInput)
        {
            List<string> listParams = new List<string>();
            System.Text.StringBuilder sbParam = new System.Text.StringBuilder();
            bool bInQuotes = false, bHasParam = false;
            foreach (char c in sInput)
            {
                if (c == '"')
                {
                    bInQuotes = !bInQuotes;
                    bHasParam = true;
                }
                else if (c == ' ' && !bInQuotes)
                {
                    if (bHasParam) listParams.Add(sbParam.ToString());
                    sbParam.Length = 0;
                    bHasParam = false;
                }
                else
                {
                    sbParam.Append(c);
                    bHasParam = true;
                }
            }
            if (bHasParam) listParams.Add(sbParam.ToString());
            return listParams.ToArray();
        }
    }
}
