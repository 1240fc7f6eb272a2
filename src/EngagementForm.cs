/*
 * Hosts the engagement control in a borderless, auto-sized window anchored to the bottom-right
 * corner of the screen's working area, shown without taking focus from the product. Whenever the
 * form becomes visible it is made topmost through its UI action, and a one-shot two-second timer
 * then reverts it to non-topmost, so the window surfaces briefly without staying above other
 * windows.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Timers;

namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// Form that contains the <see cref = "EngagementControl"/> control.
    /// </summary>
    public class EngagementForm : Form
    {
        internal const int RightPadding = 16;
        internal const int BottomPadding = 12;

        private System.ComponentModel.IContainer components;
        private EngagementControl engagementControl;

        /// <summary>
        /// One-shot timer, since AutoReset is set false in the constructor; its Elapsed handler
        /// runs on a thread-pool thread, which is why the revert goes through UIAction rather than
        /// touching the window directly.
        /// </summary>
        private readonly System.Timers.Timer undoBringToFrontTimer = new System.Timers.Timer(2000);
    
        /// <summary>
        /// Initializes a new instance of the <see cref = "EngagementForm" /> class.
        /// </summary>
        public EngagementForm() : this(new EngagementUIAction())
        { }

        internal EngagementForm(IEngagementUIAction uiAction)
        {
            InitializeComponent();
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FormBorderStyle = FormBorderStyle.None;
            ControlBox = false;
            // The control is sized before the location is computed, because SetStartupLocation
            // subtracts the form's current size from the working area.
            EngagementControl.SetMaxSize();
            SetStartupLocation();
            UIAction = uiAction;
            // Operations this action receives are queued to the form's own message loop with
            // BeginInvoke, which needs a window handle; they are first used from OnVisibleChanged,
            // when a handle exists.
            UIAction.SetUIAction(func => BeginInvoke(func));
            undoBringToFrontTimer.Elapsed += UndoBringToFront;
            undoBringToFrontTimer.AutoReset = false;
        }

        /// <summary>
        /// Gets the <see cref="EngagementControl"/> of this form.
        /// </summary>
        public EngagementControl EngagementControl => engagementControl;

        /// <summary>
        /// Gets or sets the <see cref="IEngagementUIAction"/> action for the engagement form.
        /// </summary>
        public IEngagementUIAction UIAction { get; private set; }

        /// <summary>
        /// Overridden to display the form without activation.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// Sets the startup location of the form to the bottom right corner of the working area.
        /// </summary>
        internal void SetStartupLocation()
        {
            try {
                var area = Screen.GetWorkingArea(this);
                if (area.Width > 0 && area.Height > 0) {
                    // Example: a working area from 0,0 to 1920x1040 and a 680x350 form give a
                    // location of (1920-680-16, 1040-350-12) = (1224, 678). An empty area leaves
                    // the location unchanged.
                    Location = new Point(area.Right - Size.Width - RightPadding, area.Bottom - Size.Height - BottomPadding);
                }
            } catch (System.Exception) {
                // In case any exception occurs while getting the screen work-area, don't assign a value to the Location
            }
        }

        /// <inheritdoc/>
        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                BringToFront(true);
            }
        }

        private void BringToFront(bool bringToFront)
        {
            UIAction.BringToFront(this, bringToFront);
            if (bringToFront)
            {
                undoBringToFrontTimer.Enabled = true;
            }
        }

        private void UndoBringToFront(object sender, ElapsedEventArgs e)
        {
            undoBringToFrontTimer.Enabled = false;
            BringToFront(false);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                undoBringToFrontTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(EngagementForm));
            engagementControl = new EngagementControl();
            SuspendLayout();
            // 
            // engagementControl
            // 
            engagementControl.BackColor = Color.Transparent;
            engagementControl.Location = new Point(0, 0);
            engagementControl.Margin = new Padding(0);
            engagementControl.Name = "engagementControl";
            engagementControl.Size = new Size(680, 350);
            engagementControl.TabIndex = 0;
            // 
            // EngagementForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;
            ClientSize = new Size(680, 350);
            ControlBox = false;
            Controls.Add(engagementControl);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "EngagementForm";
            Text = "Engagement";
            ResumeLayout(false);
        }
    }
}
