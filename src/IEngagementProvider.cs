using System;

namespace NationalInstruments.UDC.Engagement
{
    /// <summary>
    /// Client of the engagement and usage service.
    /// </summary>
    public interface IEngagementProvider
    {
        /// <summary>
        /// Raised instead of throwing when a call to the service fails, with the operation's name,
        /// the failure's type and the exception.
        /// </summary>
        event Action<string, string, Exception> FailureEvent;

        /// <summary>
        /// Opens a session for the product and user.
        /// </summary>
        void CreateSession(string productKey, string userId, string internalStatus, EngagementMetadata metadata);

        /// <summary>
        /// Closes the open session.
        /// </summary>
        void CloseSession();

        /// <summary>
        /// Logs a usage value to the open session.
        /// </summary>
        void LogUsageData(string name, string value);

        /// <summary>
        /// Logs a heartbeat to the open session.
        /// </summary>
        void LogHeartbeat();

        /// <summary>
        /// Dismisses the current engagement with the service and clears it from the control.
        /// </summary>
        void DismissEngagement();

        /// <summary>
        /// Attaches the control that receives engagements.
        /// </summary>
        void AttachControlForEngagements(EngagementControl control);

        /// <summary>
        /// Detaches the attached control.
        /// </summary>
        void DetachControlFromEngagements();
    }
}
