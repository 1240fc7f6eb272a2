/*
 * The program's own client of the outside engagement and usage service, over HTTP with JSON
 * bodies. The service's base address is the EngagementServiceAddress setting in App.config. A
 * session is opened with a POST to sessions, and usage values, heartbeats, dismissals and the
 * close go to that session's own paths. An answer that carries an engagement hands it to the
 * attached control. A failed call raises FailureEvent and is not thrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Web.Script.Serialization;

namespace NationalInstruments.UDC.Engagement
{
    internal class GainsightEngagementProvider : IEngagementProvider
    {
        private readonly string serviceAddress = ConfigurationManager.AppSettings["EngagementServiceAddress"];
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private EngagementControl control;
        private string sessionId;
        private object engagementId;

        public event Action<string, string, Exception> FailureEvent;

        public void CreateSession(string productKey, string userId, string internalStatus, EngagementMetadata metadata)
        {
            var answer = Send(nameof(CreateSession), "sessions", new { productKey, userId, internalStatus, metadata });
            sessionId = answer?["sessionId"] as string;
        }

        public void CloseSession()
        {
            Send(nameof(CloseSession), $"sessions/{sessionId}/close", new { });
            sessionId = null;
        }

        public void LogUsageData(string name, string value)
        {
            Deliver(Send(nameof(LogUsageData), $"sessions/{sessionId}/usage", new { name, value }));
        }

        public void LogHeartbeat()
        {
            Deliver(Send(nameof(LogHeartbeat), $"sessions/{sessionId}/heartbeat", new { }));
        }

        public void DismissEngagement()
        {
            if (engagementId == null)
            {
                return;
            }

            Send(nameof(DismissEngagement), $"sessions/{sessionId}/dismiss", new { engagementId });
            engagementId = null;
            control?.CloseEngagement();
        }

        public void AttachControlForEngagements(EngagementControl control)
        {
            this.control = control;
        }

        public void DetachControlFromEngagements()
        {
            control = null;
        }

        private void Deliver(Dictionary<string, object> answer)
        {
            if (answer != null && answer.TryGetValue("engagement", out var value) && value is Dictionary<string, object> engagement)
            {
                engagementId = engagement["id"];
                control?.ShowEngagement((string)engagement["text"], (int)engagement["width"], (int)engagement["height"]);
            }
        }

        private Dictionary<string, object> Send(string operation, string path, object body)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var answer = client.UploadString(serviceAddress + path, serializer.Serialize(body));
                    return serializer.Deserialize<Dictionary<string, object>>(answer);
                }
            }
            catch (Exception e)
            {
                FailureEvent?.Invoke(operation, e.GetType().Name, e);
                return null;
            }
        }
    }
}
