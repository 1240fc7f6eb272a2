using System;

namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// Carries the size of an engagement that became available.
    /// </summary>
    public class EngagementEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementEventArgs"/> class.
        /// </summary>
        public EngagementEventArgs(int engagementWidth, int engagementHeight)
        {
            EngagementWidth = engagementWidth;
            EngagementHeight = engagementHeight;
        }

        /// <summary>
        /// Gets the width of the engagement.
        /// </summary>
        public int EngagementWidth { get; }

        /// <summary>
        /// Gets the height of the engagement.
        /// </summary>
        public int EngagementHeight { get; }
    }
}
