using System.Drawing;

namespace Timeline
{
    /// <summary>
    /// Layout of the charts in pixels, and their shared pens. The title and timer rows together
    /// stay under the 80 px where the single-session chart starts drawing.
    /// </summary>
    internal static class MAGICS
    {
        internal const int TitleRowHeight = 24;
        internal const int TimerRowHeight = 16;
        internal const int FooterRowHeight = 16;
        internal const int RowHeight = 20;
        internal const int URIWidth = 200;
        internal const int LeftMarginWidth = 10;
        internal const int RightMarginWidth = 30;
        internal const int ChartMinWidth = 500;
        internal static readonly Pen PenGrid = new Pen(Color.Gray);
    }
}
