/*
 * Performs the window operations the context needs, each wrapped in a closure and passed to a
 * delegate installed through SetUIAction, which decides on which thread it runs. Until a delegate
 * is set, every operation is silently dropped. Topmost changes go through the Win32 SetWindowPos
 * call with SWP_NOACTIVATE instead of the TopMost property, so raising the window does not take
 * focus from the product.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// UI action specification for the engagement form.
    /// </summary>
    public class EngagementUIAction : IEngagementUIAction
    {
        /// <summary>
        /// Win32 insert-after values for placing a window in or out of the topmost band;
        /// SWP_NOACTIVATE keeps the window from being activated.
        /// </summary>
        private const int HWND_TOPMOST = -1;
        private const int HWND_NOTOPMOST = -2;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(int hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Gets a value indicating whether the UI action has been specified.
        /// </summary>
        public bool HasUIAction => uiAction != null;

        /// <inheritdoc/>
        public void SetUIAction(Action<Action> action)
        {
            uiAction = action;
        }

        /// <summary>
        /// Receives each operation and schedules it, for example through a form's BeginInvoke or as
        /// a task on the UI scheduler.
        /// </summary>
        private Action<Action> uiAction;

        /// <summary>
        /// Shows the engagement form with the specified size.
        /// </summary>
        /// <param name="form">Engagement form to show.</param>
        /// <param name="title">Title of engagement.</param>
        /// <param name="width">Width of engagement.</param>
        /// <param name="height">Height of engagement.</param>
        public void ShowEngagementForm(EngagementForm form, string title, int width, int height)
        {
            uiAction?.Invoke(() =>
            {
                // Size and title are applied before Show, so the window first appears at its final
                // size and corner position.
                if (!form.Visible)
                {
                    SetEngagementSize(form, width, height);
                    form.Text = title;
                    form.Show();
                }
                else if(EngagementSizeHasChanged(form, width, height))
                {
                    // An already visible window is only resized and repositioned when the
                    // requested size differs from the control's current one.
                    SetEngagementSize(form, width, height);
                }
            });
        }

        /// <summary>
        /// Hides the engagement form.
        /// </summary>
        /// <param name="form">Engagement form to hide.</param>
        /// <param name="resetSize">Indicates whether to reset the size of the engagement form to the maximum size of UDC engagements.</param>
        /// <remarks>If the engagement form is not visible, no action will be taken.</remarks>
        public void HideEngagementForm(EngagementForm form, bool resetSize)
        {
            uiAction?.Invoke(() =>
            {
                if (form.Visible)
                {
                    form.Hide();
                    // Resetting restores the control's maximum size for the next engagement; a
                    // window that is already hidden is not touched, even when a reset is asked
                    // for.
                    if(resetSize)
                        form.EngagementControl.SetMaxSize();
                }
            });
        }

        /// <summary>
        /// Brings the engagement form to top most or reverts it.
        /// </summary>
        /// <param name="form">Engagement form used for topmost.</param>
        /// <param name="bringToFront">Indicates whether to apply or dismiss topmost property of engagement form.</param>
        public void BringToFront(EngagementForm form, bool bringToFront)
        {
            // The form calls this from its timer's thread-pool thread, which is why the change is
            // routed through the delegate.
            uiAction?.Invoke(() =>
            {
                if (bringToFront)
                {
                    SetInactiveTopMost(form);
                }
                else
                {
                    SetInactiveNonTopMost(form);
                }
            });
        }
        
        private static bool EngagementSizeHasChanged(EngagementForm form, int width, int height)
        {
            var control = form.EngagementControl;
            return control.Width != width || control.Height != height;
        }
        
        private static void SetEngagementSize(EngagementForm form, int width, int height)
        {
            var control = form.EngagementControl;
            control.Width = width;
            control.Height = height;
            // Re-anchors the corner: a 400x300 control on a 1920x1040 working area places the form
            // at (1504, 728), assuming the auto-sized form matches the control.
            form.SetStartupLocation();
        }
        
        private static void SetInactiveTopMost(Form form)
        {
            // Substitutes the form.TopMost = true in order to avoid activation of engagement form
            SetWindowPos(form.Handle.ToInt32(), HWND_TOPMOST, form.Left, form.Top, form.Width, form.Height, SWP_NOACTIVATE);
        }

        private static void SetInactiveNonTopMost(Form form)
        {
            // Substitutes the form.TopMost = false in order to avoid activation of engagement form
            SetWindowPos(form.Handle.ToInt32(), HWND_NOTOPMOST, form.Left, form.Top, form.Width, form.Height, SWP_NOACTIVATE);
        }
    }
}
