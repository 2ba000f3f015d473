/*
 * Names seventeen session states and content kinds as plain enum values, numbered from zero in
 * declaration order.
 */
namespace Timeline
{
    using System.Windows.Forms;
    using System.Drawing;

    internal enum SessionIcons
    {
        /// <summary>
        /// Uploading is 0 and Information is 16, so inserting or reordering members renumbers every
        /// later value.
        /// </summary>
        Uploading,
        UploadPaused,
        Downloading,
        DownloadPaused,
        Document,
        Image,
        Script,
        XML,
        HTML,
        CSS,
        Redirect,
        Cached,
        Error,
        Secure,
        Aborted,
        Authorization,
        Information
    }
}
