/*
 * Sends login and token-update requests to the gateway over a JSON-RPC connection, and reports
 * connection state and events. BeginLogin and BeginUpdateTokens build an AuthTokenContract, send
 * it through RequestWithTaskAsync with a timeout token, and return a ControlChannelRequestHandler
 * at once. When the call finishes, ContinueTaskResult turns success, fault or cancellation into an
 * AsyncRequestResult and hands it to that handler. The two ConvertFromErrorCode overloads map
 * faults to typed exceptions by numeric error code. A disconnect from the rpc, or a call to
 * Dispose, marks the client Disconnected and raises OnControlChannelClosed, and app updates from
 * the injected source are re-raised as OnAppUpdate.
 */
using Newtonsoft.Json.Linq;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient, IControlChannelEvents, IControlChannelAppUpdate, IDisposable
    {
        private readonly JsonRpc _rpc;
        private readonly int _clientVersion;
        private readonly string _debugName;

        public ControlChannelClient(JsonRpc rpc, IControlChannelAppUpdate controlChannelAppUpdate, int clientVersion, string debugName)
        {
            // The state begins as Connected and is changed only by HandleDisconnect, and nothing
            // in this class sets it back to Connected.
            Connection = Connection.Connected;
            _clientVersion = clientVersion;
            _debugName = debugName;
            _rpc = rpc;
            _rpc.Disconnected += HandleDisconnect;
            // Routes every app update raised by the injected source to this client's OnAppUpdate
            // event.
            controlChannelAppUpdate.OnAppUpdate += NotifyOnAppUpdate;
        }

        public Connection Connection { get; private set; }

        public event DisplayMessageDelegate OnDisplayMessage;
        public event OtpAuthenticationDelegate OnOtpAuth;
        public event RenewPasswordDelegate OnEnterPassword;
        public event ReasonDelegate OnReason;
        public event TokenRenewalDelegate OnTokenRenewal;
        public event TokenRevocationDelegate OnTokenRevocation;
        public event SessionRemovedDelegate OnSessionRemoved;
        public event AppUpdateDelegate OnAppUpdate;

        public event ControlChannelClosedDelegate OnControlChannelClosed;

        public void Dispose()
        {
            // Unsubscribing first keeps the rpc's own Disconnected event from running
            // HandleDisconnect during disposal, so the explicit call below is what raises
            // OnControlChannelClosed with DisconnectReason.General.
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();
            HandleDisconnect(null, null);
        }

        /// <summary>
        /// Every token here is dereferenced, so none may be null, unlike in BeginUpdateTokens. The
        /// method returns before the gateway answers, and the handler receives true, false or an
        /// exception once the rpc task completes. An exception thrown while starting the call comes
        /// out of this method and does not reach the handler.
        /// </summary>
        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Begin login request with '{claimsToken.Info.TokenId}'."));

            var requestHandler = new ControlChannelRequestHandler(_debugName);

            var request = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };

            var requestTask = RequestWithTaskAsync<bool>("login", request);

            // TaskContinuationOptions.None runs the continuation for success, fault and
            // cancellation alike, so the handler gets a result in each case; resultTask and
            // requestTask are the same task.
            requestTask.ContinueWith((resultTask) => ContinueTaskResult(requestTask, requestHandler.CreateRequest(), "Login"), CancellationToken.None, TaskContinuationOptions.None,
                TaskScheduler.Default);

            return requestHandler;
        }

        /// <summary>
        /// Any of the three tokens may be null, and its field is then sent as null.
        /// </summary>
        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {

            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Begin update-tokens request."));

            var requestHandler = new ControlChannelRequestHandler(_debugName);

            var request = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken?.Raw,
            };

            var requestTask = RequestWithTaskAsync<bool>("update-tokens", request);

            requestTask.ContinueWith((resultTask) => ContinueTaskResult(requestTask, requestHandler.CreateRequest(), "UpdateTokens"), CancellationToken.None, TaskContinuationOptions.None,
                TaskScheduler.Default);

            return requestHandler;
        }

        /// <summary>
        /// Called only after the task has completed. For a fault, the AggregateException's first
        /// inner exception is converted; for example, a RemoteInvocationException with code 7
        /// becomes NewEntitlementTokenRequiredException. A fault of no known kind converts to null,
        /// so the callback gets false with no exception. Cancellation, including the rpc timeout,
        /// becomes an IOException, and Result is read only on success.
        /// </summary>
        private void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>, string> callback, string requesterName)
        {
            if (task.IsFaulted)
            {
                var exception = task.Exception.InnerException ?? task.Exception;
                callback.Invoke(new AsyncRequestResult<T>(default, ConvertFromErrorCode(exception)), requesterName);
            }
            else if (task.IsCanceled)
            {
                callback.Invoke(new AsyncRequestResult<T>(default, new IOException()), requesterName);
            }
            else
            {
                callback.Invoke(new AsyncRequestResult<T>(task.Result, null), requesterName);
            }
        }

        /// <summary>
        /// The client version is written onto the caller's contract, which is changed in place. The
        /// catch blocks only see exceptions thrown before the task is returned; failures after that
        /// travel inside the task and are converted by ContinueTaskResult.
        /// </summary>
        private Task<T> RequestWithTaskAsync<T>(string method, AuthTokenContract contract)
        {
            contract.Version = _clientVersion;

            try
            {
                var cts = CommunicationHelper.GetTimeoutTokenSource();
                var task = _rpc.InvokeWithParameterObjectAsync<T>(method, contract, cts.Token);
                // The source lives until the call ends, so its timer can cancel the call.
                task.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
                return task;
            }
            catch (RpcException exception)
            {
                throw ConvertFromErrorCode(exception);
            }
            catch (Exception exception) when (exception is IOException || exception is TaskCanceledException || exception is AggregateException)
            {
                throw new IOException(exception.Message);
            }
        }

        /// <summary>
        /// The values are implicit, 0 to 9 in declaration order, and gateway error codes are cast
        /// straight to them. Inserting or reordering members therefore changes which exception each
        /// code produces.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession,
            ServerError,
            InvalidMessage,
            ClaimsTokenInvalid,
            EntitlementTokenInvalid,
            ClaimsTokenExpired,
            EntitlementTokenExpired,
            EntitlementTokenRevoked,
            ClaimsTokenRevoked,
            UntrustedClaimsTokenInvalid,

        }

        /// <summary>
        /// Returns null for any exception that is not an RpcException, RemoteInvocationException or
        /// ConnectionLostException, and ContinueTaskResult stores that null in the result as it is.
        /// </summary>
        private Exception ConvertFromErrorCode(Exception e)
        {
            if (e is RpcException stackException)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes) (int) stackException.RpcError.Code, stackException);
            }

            if (e is RemoteInvocationException jsonException)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes) jsonException.ErrorCode, jsonException);
            }

            if (e is ConnectionLostException)
            {
                return new IOException();
            }

            return null;
        }

        /// <summary>
        /// Codes 5 (ClaimsTokenExpired) and 8 (ClaimsTokenRevoked) both give
        /// NewClaimsTokenRequiredException, while 3 gives ClaimsTokenNeedsRefreshException.
        /// InvalidMessage, and any undefined number such as 42, fall through to the default
        /// OperationFailedException.
        /// </summary>
        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenNeedsRefreshException(code.ToString(), e);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, "Gateway did not accept the device claims."));
                    return new UntrustedClaimsTokenInvalidException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Internal Server Error on gateway. {e.Message}."), e);
                default:
                    return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Something is not right. {e.Message}."), e);
            }
        }

        /// <summary>
        /// Dispose also calls this directly with null arguments, so the body must not rely on
        /// sender or args.
        /// </summary>
        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Control channel is disconnected."));
            Connection = Connection.Disconnected;
            NotifyOnControlChannelClosed(DisconnectReason.General);
        }

        private void NotifyOnDisplayMessage(RemedyDisplayMessage remedyDisplayMessage)
        {
            OnDisplayMessage?.Invoke(remedyDisplayMessage);
        }

        private void NotifyOnReason(RemedyReason remedyReason)
        {
            OnReason?.Invoke(remedyReason);
        }

        private void NotifyOnEnterPassword(RemedyEnterPassword enterPassword)
        {
            OnEnterPassword?.Invoke(enterPassword);
        }

        private void NotifyOnOtpAuth(RemedyOtp remedyOtp)
        {
            OnOtpAuth?.Invoke(remedyOtp);
        }

        private void NotifyOnTokenRenewal(TokenRenewal token)
        {
            OnTokenRenewal?.Invoke(token);
        }

        private void NotifyOnRevocation(TokenRevocation token)
        {
            OnTokenRevocation?.Invoke(token);
        }

        private void NotifyOnSessionRemoved(SessionRemoved session)
        {
            OnSessionRemoved?.Invoke(session);
        }

        private void NotifyOnControlChannelClosed(DisconnectReason reason)
        {
            OnControlChannelClosed?.Invoke(reason);
        }

        /// <summary>
        /// The null-conditional call skips raising when nothing has subscribed.
        /// </summary>
        private void NotifyOnAppUpdate(AppsContract apps)
        {
            OnAppUpdate?.Invoke(apps);
        }
    }
}
