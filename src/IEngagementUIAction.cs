using System;

namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// Interface provides methods to for the engagement forms.
    /// </summary>
    public interface IEngagementUIAction
    {
        #region Public Properties
        /// <summary>
        /// This property gets a boolean to indicate the UI Action related to engagement form set or not.
        /// </summary>
        bool HasUIAction { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// This method sets the UIAction which Engagement forms uses for UI operations.
        /// </summary>
        /// <param name="action">UI action delegate method.</param>
        void SetUIAction(Action<Action> action);

        /// <summary>
        /// This method helps to show the engagement form user interface.
        /// </summary>
        /// <param name="form">Engagement form to show</param>
        /// <param name="title">Title for the engagement form.</param>
        /// <param name="width">Width of the form.</param>
        /// <param name="height">Height of the form.</param>
        void ShowEngagementForm(EngagementForm form, string title, int width, int height);

        /// <summary>
        /// This method hides the engagement form.
        /// </summary>
        /// <param name="form">Engagement form to hide.</param>
        /// <param name="resetSize">State to reset the form to original size in case it's minimized (set to true).</param>
        void HideEngagementForm(EngagementForm form, bool resetSize);

        /// <summary>
        /// This method used to bring (show) the engagement form to front if it contains multiple forms.
        /// </summary>
        /// <param name="form">Engagement form to bring to front.</param>
        /// <param name="bringToFront">State passed for the form to bring to front (will do activation).</param>
        void BringToFront(EngagementForm form, bool bringToFront);
        #endregion
    }
}
