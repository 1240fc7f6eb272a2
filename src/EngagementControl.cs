/*
 * Shows the engagement that the provider hands it. While it holds one, HasActiveEngagement answers
 * true; an arriving engagement raises EngagementAvailable with its size, and the end of one raises
 * EngagementClosed. The provider calls in from other threads, so the text is set on the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// Control that shows an engagement delivered by the engagement provider.
    /// </summary>
    public class EngagementControl : UserControl
    {
        /// <summary>
        /// The largest engagement size.
        /// </summary>
        internal static readonly Size MaxEngagementSize = new Size(680, 350);

        private readonly Label engagementText = new Label { Dock = DockStyle.Fill };
        private string engagement;

        /// <summary>
        /// Initializes a new instance of the <see cref="EngagementControl"/> class.
        /// </summary>
        public EngagementControl()
        {
            Controls.Add(engagementText);
        }

        /// <summary>
        /// Raised with the engagement's size when an engagement arrives.
        /// </summary>
        public event EventHandler<EngagementEventArgs> EngagementAvailable;

        /// <summary>
        /// Raised when the held engagement ends.
        /// </summary>
        public event EventHandler EngagementClosed;

        /// <summary>
        /// Gets a value indicating whether the control holds an engagement.
        /// </summary>
        public bool HasActiveEngagement()
        {
            return engagement != null;
        }

        /// <summary>
        /// Gives the control the largest engagement size.
        /// </summary>
        public void SetMaxSize()
        {
            Size = MaxEngagementSize;
        }

        internal void ShowEngagement(string text, int width, int height)
        {
            engagement = text;
            RunOnUIThread(() => engagementText.Text = text);
            EngagementAvailable?.Invoke(this, new EngagementEventArgs(width, height));
        }

        internal void CloseEngagement()
        {
            if (engagement == null)
            {
                return;
            }

            engagement = null;
            RunOnUIThread(() => engagementText.Text = string.Empty);
            EngagementClosed?.Invoke(this, EventArgs.Empty);
        }

        private void RunOnUIThread(Action action)
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
