/*
 * Hosts the RPC service on a localhost port chosen by the operating system and publishes that port
 * in a text file in the temp folder named after the key id, so the launching product can find it.
 * The service's Shutdown call completes ShutdownRequested, which the application context polls.
 * Stopping or disposing deletes the file and zeroes BoundPort before the server itself is shut
 * down.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;

namespace NationalInstruments.UDC.Engagement
{
    internal sealed class EngagementServer : IDisposable
    {
        private readonly string keyFileName;
        private Server server;
        private readonly TaskCompletionSource<bool> shutdownRequested = new TaskCompletionSource<bool>();
        
        public EngagementServer(ServerApplicationContext applicationContext, string keyFileId)
        {
            ApplicationContext = applicationContext;
            if (!string.IsNullOrWhiteSpace(keyFileId))
            {
                keyFileName = keyFileId + ".txt";
            }
            else {
                throw new InvalidOperationException("keyFileId is not specified");
            }
        }
        
        public int BoundPort { get; private set; }

        public bool IsStarted => BoundPort != 0;

        public ServerApplicationContext ApplicationContext { get; private set; }

        public EngagementServiceImplementation Service { get; private set; }

        public Task ShutdownRequested => shutdownRequested.Task;

        public void StartServer()
        {
            Service = new EngagementServiceImplementation(this);
            var keyFilePathName = GetKeyFilePathName();
            try
            {
                // Port 0 asks the operating system for any free port, and the insecure credentials
                // mean the local traffic is unencrypted.
                server = new Server {
                    Services = { EngagementService.BindService(Service) },
                    Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
                };
                server.Start();
                BoundPort = server.Ports.First().BoundPort;
                File.WriteAllText(keyFilePathName, BoundPort.ToString(), Encoding.ASCII);
            }
            catch (Exception e)
            {
                // On failure the file holds the exception text instead of a port number, so a
                // reader tells the cases apart by whether the content parses as an integer;
                // BoundPort stays 0 when the start itself failed.
                File.WriteAllText(keyFilePathName, e.ToString(), Encoding.ASCII);
            }
        }

        public async Task StopServerAsync()
        {
            CleanupResources();

            if (server != null)
            {
                await server.ShutdownAsync();
            }
        }

        public void Dispose()
        {
            CleanupResources();
        }

        internal void SetShutdownRequested()
        {
            // TrySetResult makes repeated Shutdown calls harmless.
            shutdownRequested.TrySetResult(true);
        }

        private string GetKeyFilePathName()
        {
            return Path.Combine(Path.GetTempPath(), keyFileName);
        }

        private void CleanupResources()
        {
            // Zeroing the port makes IsStarted false.
            BoundPort = 0;

            var keyFilePathName = GetKeyFilePathName();
            if (File.Exists(keyFilePathName))
            {
                File.Delete(keyFilePathName);
            }
            Service = null;
        }
    }
}
