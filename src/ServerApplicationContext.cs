/*
 * Drives the helper's whole lifetime as the message loop's application context, owning the
 * engagement window, the RPC server, the engagement provider and two timers. The constructor
 * starts the server, and the loop's first idle event installs the UI-thread dispatcher. Initialize
 * starts a three-second poll for a shutdown request or the client's exit, and CreateSession starts
 * the heartbeat and attaches the window's control to the provider. Shutdown stops the server once
 * and then exits the loop.
 */
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace NationalInstruments.UDC.Engagement
{
    internal class ServerApplicationContext : ApplicationContext
    {
        public const int CheckShutdownInterval = 3000; //ms
        /// <summary>
        /// 1,500,000 ms is 25 minutes between heartbeats, measured from the last logged usage
        /// value.
        /// </summary>
        public const int GainsightHeartbeatInterval = 1500000; //ms
        /// <summary>
        /// Once this many failures are stored, further ones are dropped and the RPC layer appends a
        /// marker event.
        /// </summary>
        public const int MaxGainsightFailureEvents = 100;

        public struct GainsightFailureEvent
        {
            public string Timestamp;
            public string Name;
            public string Type;
            public Exception Exception;
        }
        public List<GainsightFailureEvent> GainsightFailureEvents { get; } = new List<GainsightFailureEvent>();

        private readonly ITimer shutdownTimer;
        private ITimer gainsightHeartbeat;
        /// <summary>
        /// Cached so the server is stopped only once, whether Dispose or the shutdown poll gets
        /// there first.
        /// </summary>
        private Task stopServerTask;
        /// <summary>
        /// Non-null once a shutdown has begun; CheckShutdown then does nothing on later ticks.
        /// </summary>
        private Task shutdownTask;

        public ServerApplicationContext(string keyFileId, int checkShutdownInterval = CheckShutdownInterval, int gainsightHeartbeatInterval = GainsightHeartbeatInterval) 
            : this(keyFileId, new TimerAdaptor(checkShutdownInterval), new TimerAdaptor(gainsightHeartbeatInterval), new GainsightEngagementProvider(), new EngagementUIAction())
        { 
        }

        public ServerApplicationContext(string keyFileId, ITimer shutdownTimer, ITimer gainsightHeartbeat, IEngagementProvider provider, IEngagementUIAction uiAction)
        {
            this.shutdownTimer = shutdownTimer;
            this.gainsightHeartbeat = gainsightHeartbeat;
            EngagementProvider = provider;
            UIAction = uiAction;
            // Built with the parameterless form constructor, so the form's own topmost handling
            // uses a separate UI action, not the one injected here.
            EngagementForm = new EngagementForm();

            EngagementProvider.FailureEvent += OnFailureEvent;

            // Not having a synchronization context before Application.Run would cause threads spawned by the provider
            // to run without one when trying to forward any reported telemetry events backto the engagement logger.
            Application.Idle += OnApplicationIdle;

            EngagementServer = new EngagementServer(this, keyFileId);
            // The port file is written before Application.Run begins, but Show and Hide requests
            // are refused until the first idle event installs the dispatcher.
            EngagementServer.StartServer();
        }

        public EngagementServer EngagementServer { get; private set; }

        public IEngagementProvider EngagementProvider { get; private set; }

        public EngagementMetadata EngagementMetadata { get; private set; }

        public EngagementForm EngagementForm { get; private set; }

        public IEngagementUIAction UIAction { get; private set; }

        public IProcessWatcher ClientProcessWatcher { get; private set; }

        public int ClientProcessId => ClientProcessWatcher.ProcessId;

        public bool IsShutdownCompleted => shutdownTask?.Status == TaskStatus.RanToCompletion;

        public bool SuppressIncomingEngagement { get; private set; }

        /// <summary>
        /// Set when an engagement arrives while suppression is on; it blocks ShowEngagementForm
        /// until UnsuppressEngagement dismisses that engagement.
        /// </summary>
        public bool HasSuppressedIncomingEngagement { get; private set; }

        /// <summary>
        /// The shutdown timer is enabled only here, after the watcher exists, because CheckShutdown
        /// treats a missing watcher as a client that has exited.
        /// </summary>
        public void Initialize(IProcessWatcher clientProcessWatcher)
        {
            ClientProcessWatcher = clientProcessWatcher;
            shutdownTimer.Elapsed += CheckShutdown;
            shutdownTimer.Enable();
            
            gainsightHeartbeat.Elapsed += HeartbeatTimerCallback;
        }

        public void CreateSession(string productKey, string userId, string internalStatus, EngagementMetadata metadata)
        {
            EngagementMetadata = metadata;
            // The previous session's failure list is discarded.
            GainsightFailureEvents.Clear();
            EngagementProvider.CreateSession(productKey, userId, internalStatus, metadata);
            gainsightHeartbeat.Enable();
            // From here the provider can deliver engagements into the control, which raises
            // EngagementAvailable.
            AttachEngagementForm();
        }

        public void CloseSession()
        {
            // Heartbeats stop and the window is hidden with its size reset before the provider
            // session closes; Shutdown and StopServerAsync also come through here.
            gainsightHeartbeat.Disable();
            HideEngagementFormOnUIThread();
            EngagementProvider.CloseSession();
        }

        public void LogUsageData(string name, string value)
        {
            EngagementProvider.LogUsageData(name, value);

            // Reset the heartbeat whenever user initiates a gainsight event rather than
            // resetting in the OnHeartbeatTimerCallbackFunction. This is because the
            // user initiated events could overlap with the heartbeat event and cause
            // events to black out.
            gainsightHeartbeat.Reset();
        }

        /// <summary>
        /// Uses the control's current size; each failed check throws, which the RPC handler returns
        /// as a failure message.
        /// </summary>
        public void ShowEngagementForm()
        {
            if (HasSuppressedIncomingEngagement)
                throw new InvalidOperationException(ErrorStrings.CannotShowSuppressedEngagement);

            if (!EngagementForm.EngagementControl.HasActiveEngagement())
                throw new InvalidOperationException(ErrorStrings.NoEngagementToShow);

            if (!UIAction.HasUIAction)
                throw new InvalidOperationException(ErrorStrings.NoUIThread);

            ShowEngagementFormOnUIThread(EngagementForm.EngagementControl.Width, EngagementForm.EngagementControl.Height);
        }

        public void HideEngagementForm()
        {
            if (!UIAction.HasUIAction)
                throw new InvalidOperationException(ErrorStrings.NoUIThread);

            // Unlike the other hide paths, the control keeps its current size, so a later Show
            // restores the same window.
            HideEngagementFormOnUIThread(false);
        }

        public void SuppressEngagement()
        {
            SuppressIncomingEngagement = true;
        }

        public void UnsuppressEngagement()
        {
            // Lifting suppression does not show a held engagement; it is dismissed with the
            // provider and the held flag is cleared.
            if (HasSuppressedIncomingEngagement)
            {
                EngagementProvider.DismissEngagement();
                HasSuppressedIncomingEngagement = false;
            }

            SuppressIncomingEngagement = false;
        }

        public void DismissEngagement()
        {
            HideEngagementFormOnUIThread();
            EngagementProvider.DismissEngagement();
        }

        protected override void Dispose(bool disposing)
        {
            // Shutdown is started but not awaited; if ShutdownAsync already ran, the cached stop
            // task is returned instead of stopping again.
            _ = StopServerAsync();
            base.Dispose(disposing);
        }

        private void AttachEngagementForm()
        {
            // The form is null only after DetachEngagementForm, so a user-closed window is
            // replaced by a new one here.
            if (EngagementForm == null)
            {
                EngagementForm = new EngagementForm();
            }

            EngagementProvider.AttachControlForEngagements(EngagementForm.EngagementControl);
            // A later CreateSession on the same form subscribes again, so any earlier handlers are
            // removed first and each engagement is handled once.
            EngagementForm.EngagementControl.EngagementAvailable -= OnEngagementAvailable;
            EngagementForm.EngagementControl.EngagementClosed -= OnEngagementClosed;
            EngagementForm.FormClosing -= OnEngagementFormClosing;
            EngagementForm.EngagementControl.EngagementAvailable += OnEngagementAvailable;
            EngagementForm.EngagementControl.EngagementClosed += OnEngagementClosed;
            EngagementForm.FormClosing += OnEngagementFormClosing;
        }

        private void OnFailureEvent(string name, string type, Exception e)
        {
            // Example: with the cap of 100, the 101st and later failures are dropped until the
            // next CreateSession clears the list.
            if(GainsightFailureEvents.Count >= MaxGainsightFailureEvents) {
                return;
            }

            GainsightFailureEvents.Add(new GainsightFailureEvent{
                Timestamp = DateTime.UtcNow.ToLongTimeString(),
                Name = name,
                Type =  type,
                Exception = e,
            });
        }

        private void DetachEngagementForm()
        {
            EngagementProvider.DetachControlFromEngagements();
            if (EngagementForm != null)
            {
                EngagementForm.EngagementControl.EngagementAvailable -= OnEngagementAvailable;
                EngagementForm.EngagementControl.EngagementClosed -= OnEngagementClosed;
                EngagementForm.FormClosing -= OnEngagementFormClosing;
                EngagementForm = null;
            }
        }

        private void ShowEngagementFormOnUIThread(int width, int height)
        {
            // Example: product name Foo and version 2.1 give the window title Foo 2.1; the
            // metadata comes from CreateSession.
            var title = $"{EngagementMetadata.ProductName} {EngagementMetadata.ProductVersion}";
            UIAction.ShowEngagementForm(EngagementForm, title, width, height);
        }

        private void HideEngagementFormOnUIThread(bool resetSize = true)
        {
            UIAction.HideEngagementForm(EngagementForm, resetSize);
        }

        private void OnEngagementAvailable(object sender, EngagementEventArgs args)
        {
            if (!SuppressIncomingEngagement)
            {
                ShowEngagementFormOnUIThread(args.EngagementWidth, args.EngagementHeight);
            }
            else
            {
                // If the user tries to show the engagement form after an engagement was suppressed, the UDC network provider
                // API expects that the engagement is sent to the BadgeAndListControl, and gets dismissed. Since we are 
                // suppressing the engagement here, we'll dismiss the engagement at the last possible moment, when the 
                // user interacts with the UDC badge.
                HasSuppressedIncomingEngagement = true;
            }
        }

        private void OnEngagementClosed(object sender, EventArgs args)
        {
            HideEngagementFormOnUIThread();
        }

        /// <summary>
        /// This closing event only triggers when user manually closes engagement form
        /// Programmatical closing will not trigger this event
        /// Closed event will be triggered
        /// </summary>
        private void OnEngagementFormClosing(object sender, FormClosingEventArgs e)
        {
            // Comparing with the current form ignores closing events from a form that was already
            // swapped out.
            if(e.CloseReason == CloseReason.UserClosing && sender.Equals(EngagementForm)) {
                // Dismiss manually closed engagement and reset current engagement control
                EngagementProvider.DismissEngagement();
                DetachEngagementForm();
                // Detaching clears EngagementForm, so attaching builds a fresh form and hands its
                // control to the provider.
                AttachEngagementForm();
            }
        }

        private void HeartbeatTimerCallback(object sender, ElapsedEventArgs e)
        {
            EngagementProvider.LogHeartbeat();
        }
        
        private void OnApplicationIdle(object sender, EventArgs e)
        {
            // Setup UI action using the message queue loop of the application
            // that has a leading synchronization context. This ensures that all
            // (re)actions forwarded from the engagement provider have a synchronization 
            // context upon Gainsight calls.
            if (!UIAction.HasUIAction)
            {            
                // Idle fires on the UI thread inside Application.Run, where the Windows Forms
                // synchronization context is installed, so this scheduler runs tasks on that
                // thread.
                var context = TaskScheduler.FromCurrentSynchronizationContext();
                // Each later UI operation is queued as a task on the UI thread; the HasUIAction
                // check keeps later idle events from replacing it.
                UIAction.SetUIAction(func => Task.Factory.StartNew(func, CancellationToken.None, TaskCreationOptions.None, context));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every check interval once Initialize has enabled the timer.
        /// </summary>
        private void CheckShutdown(object sender, ElapsedEventArgs e)
        {
            if (shutdownTask != null)
            {
                return;
            }

            // Example: the product exits without calling Shutdown; within about three seconds the
            // watcher reports no process and shutdown starts.
            if (IsShutdownRequested() || !IsClientRunning())
            {
                shutdownTask = ShutdownAsync();
            }
        }

        private bool IsShutdownRequested()
        {
            return EngagementServer?.ShutdownRequested.Status == TaskStatus.RanToCompletion;
        }

        private bool IsClientRunning()
        {
            return ClientProcessWatcher?.IsProcessRunning ?? false;
        }

        private Task StopServerAsync()
        {
            if (stopServerTask != null)
            {
                return stopServerTask;
            }

            shutdownTimer.Disable();
            CloseSession();

            stopServerTask = EngagementServer?.StopServerAsync();
            return stopServerTask;
        }

        private async Task ShutdownAsync()
        {
            // Stop the server and close session. This helps when telemetry calls to gainsight
            // take long and also any async commands issues with gainsight.
            await StopServerAsync();

            // Clearing these makes IsShutdownRequested false and drops the provider before the
            // loop is asked to end, which returns Application.Run in Program.
            EngagementProvider = null;
            EngagementServer = null;
           
            Application.Exit();
        }
    }
}
