/*
 * Runs a TCP accept loop on loopback and turns each accepted socket into a UiJsonRpc connection.
 * Start must be called after construction: it binds the listener and launches the loop without
 * awaiting it. Dispose stops the listener, and the loop ends quietly when the pending accept
 * throws ObjectDisposedException or SocketException. _mainConnection is shared by all connections
 * under _lock. It is claimed by an attach that finds it empty and released by that connection's
 * Disconnected handler, so the next connection to attach becomes main. Each connection subscribes
 * its own push to OnUiStateChanged and removes it on disconnect.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection
{
    /// <summary>
    /// Accepts the UI connections on the loopback UI port. Each gets a newline-delimited JSON-RPC connection
    /// served by its own EmpowerRpcService; the first one while no main connection is open is the main one.
    /// Every connection is sent the UI state, as the notification "updateState" with the view and its data,
    /// when it connects and whenever the ActionCenter raises a UI event.
    /// </summary>
    public class UiConnectionListener : IDisposable
    {
        private readonly EmpowerActionCenter _empowerActionCenter;
        private readonly ViewContractParser _viewContractParser;
        private readonly TcpListener _listener;
        private readonly object _lock = new object();
        private JsonRpc _mainConnection;

        /// <summary>
        /// After Start this is the port actually bound, which differs from the constructor argument
        /// when that was 0.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public UiConnectionListener(EmpowerActionCenter empowerActionCenter, int port)
        {
            _empowerActionCenter = empowerActionCenter;
            _viewContractParser = new ViewContractParser(empowerActionCenter);
            // Bound to IPAddress.Loopback, so only processes on this machine can connect.
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            Log.Info($"Listening for the UI on port {Port}");
            // The task is discarded, so Start returns as soon as the listener is bound while the
            // loop keeps running.
            _ = AcceptConnections();
        }

        private async Task AcceptConnections()
        {
            try
            {
                while (true)
                {
                    // Each client is fully attached before the next accept is awaited.
                    Attach(await _listener.AcceptTcpClientAsync());
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
            {
                Log.Debug("UI listener stopped");
            }
        }

        private void Attach(TcpClient client)
        {
            var stream = client.GetStream();
            var rpc = new UiJsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
            bool isMain;
            // The lock orders this check against the Disconnected handler, which clears
            // _mainConnection on another thread.
            lock (_lock)
            {
                isMain = _mainConnection == null;
                if (isMain)
                {
                    _mainConnection = rpc;
                }
            }

            // Each connection gets its own incoming logic, so its ViewAction and the view it is
            // sent are its own, and two UIs can show different views.
            var incoming = new EmpowerIncomingContractLogic(_empowerActionCenter);
            rpc.AddLocalRpcTarget(new EmpowerRpcService(_empowerActionCenter, incoming, isMain));
            void Push() => SendState(rpc, incoming);
            // Unsubscribing with the same local function later works because both delegates share
            // its method and captured closure.
            _empowerActionCenter.OnUiStateChanged += Push;
            rpc.Disconnected += (sender, args) =>
            {
                _empowerActionCenter.OnUiStateChanged -= Push;
                lock (_lock)
                {
                    // Only the main connection clears the slot; a secondary connection closing
                    // leaves the main one in place.
                    if (_mainConnection == rpc)
                    {
                        _mainConnection = null;
                    }
                }
                client.Dispose();
                Log.Debug($"UI connection closed (main: {isMain})");
            };
            rpc.StartListening();
            Log.Debug($"UI connection opened (main: {isMain})");
            // Sends the current state at once rather than waiting for the next state change.
            Push();
        }

        private void SendState(JsonRpc rpc, EmpowerIncomingContractLogic incoming)
        {
            var model = _empowerActionCenter.GetModel(incoming.ViewAction);
            var data = _viewContractParser.GetViewData(incoming.ViewAction, model);
            // A notification expects no response, and its task is not awaited.
            _ = rpc.NotifyWithParameterObjectAsync("updateState", new { view = model.View.ToString(), data });
        }

        public void Dispose()
        {
            // Only stops accepting; connections already attached stay open until they disconnect.
            _listener.Stop();
        }
    }
}
