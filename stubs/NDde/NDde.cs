// Replacement for NDde (DDE is a Windows facility, not served here): a DDE server and client that
// talk within one process, since the Excel stand-in runs in its caller's process.
using System;
using System.Collections.Generic;
using NDde.Server;

namespace NDde
{
    public class DdeException : Exception
    {
        public DdeException(string message) : base(message) { }
    }
}

namespace NDde.Server
{
    public enum ExecuteResult { Processed, NotProcessed, TooBusy }

    public class DdeConversation
    {
        internal DdeConversation(string service, string topic) { Service = service; Topic = topic; }
        public string Service { get; }
        public string Topic { get; }
    }

    public abstract class DdeServer : IDisposable
    {
        internal static readonly Dictionary<string, DdeServer> Registered = new Dictionary<string, DdeServer>(StringComparer.OrdinalIgnoreCase);

        protected DdeServer(string service) { Service = service; }

        public string Service { get; }

        public bool IsRegistered { get { lock (Registered) return Registered.TryGetValue(Service, out var s) && s == this; } }

        public void Register()
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(Service)) throw new DdeException("The service is already registered: " + Service);
                Registered[Service] = this;
            }
        }

        public void Unregister()
        {
            lock (Registered) if (IsRegistered) Registered.Remove(Service);
        }

        protected virtual bool OnBeforeConnect(string topic) => true;

        protected virtual ExecuteResult OnExecute(DdeConversation conversation, string command) => ExecuteResult.NotProcessed;

        internal bool Connect(string topic) => OnBeforeConnect(topic);

        internal ExecuteResult Execute(DdeConversation conversation, string command) => OnExecute(conversation, command);

        public void Dispose() => Unregister();
    }
}

namespace NDde.Client
{
    public class DdeClient : IDisposable
    {
        DdeServer _server;

        public DdeClient(string service, string topic) { Service = service; Topic = topic; }

        public string Service { get; }
        public string Topic { get; }
        public bool IsConnected => _server != null && _server.IsRegistered;

        public void Connect()
        {
            DdeServer server;
            lock (DdeServer.Registered) DdeServer.Registered.TryGetValue(Service, out server);
            if (server == null || !server.Connect(Topic)) throw new DdeException("The client failed to connect to " + Service + "|" + Topic);
            _server = server;
        }

        public void Disconnect() => _server = null;

        /// <summary>The timeout is accepted for the caller's form; the call runs at once in this process.</summary>
        public void Execute(string command, int timeout)
        {
            // A null command or a timeout of zero or less goes through unchecked here, where
            // NDde's client throws ArgumentNullException or ArgumentException.
            if (!IsConnected) throw new DdeException("The client is not connected");
            var result = _server.Execute(new DdeConversation(Service, Topic), command);
            if (result != ExecuteResult.Processed) throw new DdeException("The server did not process the command: " + result);
        }

        public void Dispose() => Disconnect();
    }
}
