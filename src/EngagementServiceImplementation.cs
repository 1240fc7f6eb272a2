/*
 * Implements the RPC surface the product calls, translating each request into one call on the
 * server's application context. Most handlers catch any exception and return Success false with
 * the exception message, so context or provider errors reach the client as data rather than as RPC
 * faults; Initialize, the two query handlers, GetFailureEvents and Shutdown have no such guard.
 * Every handler finishes synchronously and returns an already completed task. Initialize supplies
 * the client process the context watches for shutdown, and CreateSession provides the metadata
 * that showing the window needs.
 */
using System.Threading.Tasks;
using Grpc.Core;
using System;

namespace NationalInstruments.UDC.Engagement
{
    internal class EngagementServiceImplementation : EngagementService.EngagementServiceBase
    {
        public EngagementServiceImplementation(EngagementServer server)
        {
            EngagementServer = server;
        }

        public EngagementServer EngagementServer { get; private set; }

        public override Task<ServiceResponse> Initialize(InitializeRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();

            int clientProcessId = request.ProcessId;
            // A missing protobuf integer field reads as 0, so an unset process id is rejected here
            // before any watcher is created.
            if (clientProcessId <= 0)
            {
                response.Success = false;
                response.Message = "Client process ID is not specified.";
                return Task.FromResult(response);
            }

            // Hands the context a watcher for the client process; the context then starts its
            // periodic shutdown check against it.
            EngagementServer.ApplicationContext.Initialize(new ProcessWatcher(clientProcessId));
            response.Success = true;
            return Task.FromResult(response);
        }

        public override Task<ServiceResponse> CreateSession(CreateSessionRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();
            try
            {
                // Copies the request's metadata fields into the context's own metadata type; the
                // provider session and the later window title use it.
                var metadata = new EngagementMetadata(request.Metadata.UdcVersion, request.Metadata.UdcBuild,
                    request.Metadata.CeipSessionId,
                    request.Metadata.ProcessBitness, request.Metadata.ProductName, request.Metadata.ProductVersion,
                    request.Metadata.ProductLocale);
                EngagementServer.ApplicationContext.CreateSession(request.ProductKey, request.UserId, request.InternalStatus, metadata);
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Hides the window, stops heartbeats and closes the provider session.
        /// </summary>
        public override Task<ServiceResponse> CloseSession(ServiceRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();
            try
            {
                EngagementServer.ApplicationContext.CloseSession();
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Each logged value also restarts the heartbeat countdown in the context.
        /// </summary>
        public override Task<ServiceResponse> LogUsageData(LogUsageDataRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();
            try
            {
                EngagementServer.ApplicationContext.LogUsageData(request.Name, request.Value);
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
            }
            return Task.FromResult(response);
        }

        public override Task<HasActiveEngagementResponse> HasActiveEngagement(ServiceRequest request, ServerCallContext context)
        {
            var engagementForm = EngagementServer.ApplicationContext.EngagementForm;
            // Active only when the window is visible and its control reports an engagement; a
            // loaded but hidden engagement answers false.
            var hasActiveEngagement = engagementForm.Visible && engagementForm.EngagementControl.HasActiveEngagement();
            var response = new HasActiveEngagementResponse() { HasActiveEngagement = hasActiveEngagement};
            return Task.FromResult(response);
        }

        public override Task<ServiceResponse> ShowEngagement(ServiceRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();
            try
            {
                // The context throws when an engagement was suppressed, none is loaded, or no UI
                // action exists yet; each case surfaces here as the response message.
                EngagementServer.ApplicationContext.ShowEngagementForm();
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
            }
            return Task.FromResult(response);
        }

        public override Task<ServiceResponse> HideEngagement(ServiceRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();
            try
            {
                EngagementServer.ApplicationContext.HideEngagementForm();
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
            }
            return Task.FromResult(response);
        }

        public override Task<ServiceResponse> SuppressEngagement(ServiceRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();
            try
            {
                // Only sets a flag: an engagement arriving later is held instead of shown, and one
                // already on screen is left as it is.
                EngagementServer.ApplicationContext.SuppressEngagement();
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
            }
            return Task.FromResult(response);
        }


        public override Task<ServiceResponse> UnsuppressEngagement(ServiceRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();
            try
            {
                // Also dismisses, with the provider, any engagement that arrived while suppression
                // was on.
                EngagementServer.ApplicationContext.UnsuppressEngagement();
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
            }
            return Task.FromResult(response);
        }

        public override Task<IsSuppressingEngagementResponse> IsSuppressingEngagement(ServiceRequest request, ServerCallContext context)
        {
            var response = new IsSuppressingEngagementResponse()
            {
                IsSuppressingEngagement = EngagementServer.ApplicationContext.SuppressIncomingEngagement
            };

            return Task.FromResult(response);
        }

        /// <summary>
        /// Hides the window with its size reset before the provider is told to dismiss.
        /// </summary>
        public override Task<ServiceResponse> DismissEngagement(ServiceRequest request, ServerCallContext context)
        {
            ServiceResponse response = new ServiceResponse();
            try
            {
                EngagementServer.ApplicationContext.DismissEngagement();
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Message = e.Message;
            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Name of the marker event appended when the stored failure list has reached its cap.
        /// </summary>
        public const string MaxGainsightFailureMessage = "Gainsight failure event buffer exceeded.";
        public override Task<GetFailureEventsResponse> GetFailureEvents(ServiceRequest request, ServerCallContext context)
        {
            GetFailureEventsResponse response = new GetFailureEventsResponse();

            // Reading the list does not clear it; it is cleared when the next session is created.
            var failureEvents = EngagementServer.ApplicationContext.GainsightFailureEvents;
            foreach(var failure in failureEvents)
            {
                // Protobuf string fields do not accept null, so missing values become empty
                // strings and the exception is sent as its ToString text.
                response.FailureEvents.Add(new FailureEvent{
                    Timestamp = failure.Timestamp,
                    Name = failure.Name ?? String.Empty,
                    Type = failure.Type ?? string.Empty,
                    Exception = failure.Exception?.ToString() ?? string.Empty,
                });
            }

            // The context stops recording at the cap, so reaching it means later failures were
            // dropped; with 100 stored events the client receives 101, the last being this marker.
            if(failureEvents.Count >= ServerApplicationContext.MaxGainsightFailureEvents) {
                response.FailureEvents.Add( new FailureEvent{
                    Timestamp = DateTime.UtcNow.ToLongTimeString(),
                    Name = MaxGainsightFailureMessage,
                    Type = string.Empty,
                    Exception = string.Empty,
                });
            }

            return Task.FromResult(response);
        }

        public override Task<ServiceResponse> Shutdown(ServiceRequest request, ServerCallContext context)
        {
            // Closes the session first; the process exits only when the context's shutdown poll
            // next sees the request, and the response is always success.
            EngagementServer.ApplicationContext.CloseSession();
            EngagementServer.SetShutdownRequested();
            return Task.FromResult(new ServiceResponse { Success = true });
        }
    }
}
