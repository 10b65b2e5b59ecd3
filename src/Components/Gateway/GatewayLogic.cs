/*
 * Keeps one site gateway signed in over a control channel, driven by repeated Process calls. Each
 * call that gets past the reconnect timeout creates or recreates the control channel client. It
 * then runs a small state machine in _tokenAction: Login first, then Update whenever token events
 * mark newer tokens to send, then Nothing. Request handlers persist across calls until their reply
 * is collected. Channel exceptions become token validity changes, retry delays or a forced login,
 * and Dispose must be called to detach the event handlers and close the channel.
 */
using System;
using System.IO;
using Shared.Base.Api.Helpers;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
	public class GatewayLogic : IGatewayLogic
	{
		private readonly ClientAppSource _clientAppSource;
		/// <summary>
		/// This buffer is added to the reconnect timeout when the gateway reports an incompatible
		/// API version, which lengthens the wait before the next attempt.
		/// </summary>
		private const int TimeoutOnApiIncompatible = 30;

		private IControlChannelClient _controlChannelClient;
		private IControlChannelRequestHandler _loginRequestHandler;
		private IControlChannelRequestHandler _updateTokensRequestHandler;

		private enum TokenActions
		{
			Nothing,
			Login,
			Update
		}

		/// <summary>
		/// Set when the claims token was rejected or needs a refresh, and it blocks new login
		/// attempts until HandleClaimsTokenUpdated delivers a replacement.
		/// </summary>
		private bool _waitingClaimsTokenUpdate;
		/// <summary>
		/// Every token event sets this, and beginning a login or update request clears it. A true
		/// value after a request completes therefore means newer tokens exist than the ones that
		/// were sent.
		/// </summary>
		private bool _hasIncomingTokenDuringRequest;
		/// <summary>
		/// Starts at Login so that the first connected pass signs in before anything else.
		/// </summary>
		private TokenActions _tokenAction = TokenActions.Login;

		private readonly ITokenProvider _tokenProvider;
		private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;

		private readonly IControlChannelFactory _controlChannelFactory;
		private readonly Timeout _controlChannelReconnectTimeout;
		private readonly string _siteId;

		private readonly string _debugName;

		public bool IsConnected { get; private set; }
		public string GatewayName { get; }


		/// <summary>
		/// The token events are subscribed to here and only Dispose removes these subscriptions, so
		/// the providers keep a reference to this instance until it is disposed.
		/// </summary>
		public GatewayLogic(string siteId, string gatewayName, string debugName,
			IControlChannelFactory controlChannelFactory,
			ITokenProvider tokenProvider, IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
			ClientAppSource clientAppSource, Timeout increasingTimeout)
		{
			_siteId = siteId;
			GatewayName = gatewayName;
			_debugName = debugName;
			_clientAppSource = clientAppSource;
			_tokenProvider = tokenProvider;
			_controlChannelFactory = controlChannelFactory;
			_controlChannelReconnectTimeout = increasingTimeout;
			_tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
			_tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
			_untrustedTokenConsumer = untrustedTokenConsumer;
			_untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated += HandleUntrustedClaimsTokenUpdated;
		}

		public void AddTimeoutBuffer(int timeout)
		{
			_controlChannelReconnectTimeout.AddTimeoutBuffer((TimePassed) timeout);
		}

		public void ChangeTimeoutBehavior(Timeout.Behavior behavior)
		{
			_controlChannelReconnectTimeout.TimeoutBehavior = behavior;
		}

		/// <summary>
		/// The gateway holds no session of this client any more: not signed in until the next
		/// login succeeds.
		/// </summary>
		public void ForceReconnect()
		{
			IsConnected = false;
			_tokenAction = TokenActions.Login;
		}

		/// <summary>
		/// All three token events call this. It drops any pending update request so the next update
		/// pass sends the latest tokens, and it turns Nothing or Update into Update. A pending
		/// Login stays Login because the login reads the newest tokens when it is begun.
		/// </summary>
		private void NewTokenArrived()
		{
			_hasIncomingTokenDuringRequest = true;
			_updateTokensRequestHandler = null;

			if (_tokenAction != TokenActions.Login)
			{
				_tokenAction = TokenActions.Update;
			}
		}

		private void HandleClaimsTokenUpdated(ClaimsToken claimsToken)
		{
			if (claimsToken == null)
				return;

			Log.Debug(_debugName.CreateCallerLog(
				$"New claims token [{claimsToken.Info.TokenId}] supplied. Will send it."));
			NewTokenArrived();
			// Clearing this after NewTokenArrived lets a login that was blocked by a rejected
			// claims token go ahead on the next pass.
			_waitingClaimsTokenUpdate = false;
		}

		private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
		{
			// Entitlement updates are ignored while the entitlement tokens are marked expired,
			// because ProcessInternal runs no requests in that state.
			if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired || authorizationData == null)
				return;

			Log.Debug(_debugName.CreateCallerLog(
				$"New entitlement token supplied. Will send it."));
			NewTokenArrived();
		}

		private void HandleUntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken)
		{
			if (untrustedClaimsToken == null)
				return;

			Log.Debug(_debugName.CreateCallerLog(
				$"New device claims supplied. Will send it."));
			NewTokenArrived();
		}

		public void Dispose()
		{
			CleanUp();
		}

		private void CleanUp()
		{
			DisposeControlChannel();
			_tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
			_tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
			_untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated -= HandleUntrustedClaimsTokenUpdated;
			_waitingClaimsTokenUpdate = false;
			_tokenAction = TokenActions.Nothing;
		}

		private readonly object _controlChannelDisposeLock = new object();

		/// <summary>
		/// The lock stops concurrent disposals from both tearing down the same client. The request
		/// handlers are cleared even when there is no client, and OnAppUpdate is detached before
		/// the client is disposed and dropped.
		/// </summary>
		private void DisposeControlChannel()
		{
			lock (_controlChannelDisposeLock)
			{
				_loginRequestHandler = null;
				_updateTokensRequestHandler = null;

				if (_controlChannelClient == null)
					return;

				Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));

				_controlChannelClient.OnAppUpdate -= HandleAppUpdate;
				_controlChannelFactory.CleanUp();
				_controlChannelClient.Dispose();
				_controlChannelClient = null;
			}
		}

		/// <summary>
		/// Does nothing until the reconnect timeout expires, then re-arms it with Normal behavior
		/// before working, so a failing pass leaves that timeout in place for the next try. A
		/// non-Failed result resets the timeout instead. IsConnected becomes true only on Success
		/// with a connected client and is left unchanged on Continue. A Failed result or a caught
		/// exception clears IsConnected, and any other exception propagates to the caller.
		/// </summary>
		public void Process(Time currentTime)
		{
			if (!_controlChannelReconnectTimeout.HasTimedOut(currentTime))
				return;

			try
			{
				_controlChannelReconnectTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);

				var result = ProcessInternal();
				if (result != ProcessResult.Failed)
				{
					_controlChannelReconnectTimeout.Reset();
					if (result == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
					{
						IsConnected = true;
					}
					return;
				}
			}
			catch (ClaimsTokenNeedsRefreshException e)
			{
				Log.Warn(_debugName.CreateCallerLog(
					$"Could not process the claims token. Will refresh the token. Reason: {e.Message}."));
				// NeedsRefresh rather than Expired lets ProcessInternal keep running, while
				// _waitingClaimsTokenUpdate holds off the next login until a fresh claims token
				// arrives.
				_tokenProvider.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
				_tokenAction = TokenActions.Login;
				_waitingClaimsTokenUpdate = true;
			}
			catch (NewClaimsTokenRequiredException e)
			{
				Log.Warn(_debugName.CreateCallerLog(
					$"Rejected the claims token. Will get a new claims token from controller. Reason: {e.Message}."));
				// Marking both token sets expired makes ProcessInternal return Failed on every
				// pass until the token provider reports a different validity.
				_tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
				_tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
				_tokenAction = TokenActions.Login;
				_waitingClaimsTokenUpdate = true;
			}
			catch (NewEntitlementTokenRequiredException e)
			{
				Log.Warn(_debugName.CreateCallerLog(
					$"Rejected the entitlement token. Will get new entitlement tokens from controller. Reason: '{e.Message}."));
				_tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
			}
			catch (ApiVersionIncompatibleException e)
			{
				Log.Error(_debugName.CreateCallerLog(
					$"Incompatible API version '{e.Message}'."));
				// Example: this adds 30 to the wait on top of the timeout already activated for
				// this pass, so the next attempt is pushed further out.
				_controlChannelReconnectTimeout.AddTimeoutBuffer((TimePassed) TimeoutOnApiIncompatible);
			}
			catch (SessionNotFoundException)
			{
				Log.Warn(_debugName.CreateCallerLog("Session not found."));
				// Resetting lets the next Process call log in again without waiting. Because the
				// claims wait flag is cleared, that login does not need a new claims token.
				_controlChannelReconnectTimeout.Reset();
				_tokenAction = TokenActions.Login;
				_waitingClaimsTokenUpdate = false;
			}
			catch (IOException e)
			{
				Log.Warn(_debugName.CreateCallerLog(
					$"Connection/request failed. Reason: '{e.Message}'."));
			}
			catch (Exception e) when (e is UntrustedClaimsTokenInvalidException || e is OperationFailedException)
			{
				Log.Error(_debugName.CreateCallerLog(
					$"Connection to failed due to '{e.Message}'."));
			}

			IsConnected = false;
		}

		/// <summary>
		/// Returns Failed without touching the channel while either token set is expired. A client
		/// whose connection dropped is disposed and replaced in the same pass. A freshly created
		/// client restarts the state machine at Login with no pending requests.
		/// </summary>
		private ProcessResult ProcessInternal()
		{
			if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
			    _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
			{
				return ProcessResult.Failed;
			}

			if (_controlChannelClient != null && _controlChannelClient.Connection == Connection.Disconnected)
			{
				Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
				DisposeControlChannel();
			}

			if (_controlChannelClient == null)
			{
				Log.Info(_debugName.CreateCallerLog("Creating a new connection."));

				try
				{
					_controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
				}
				catch (IOException e)
				{
					Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
					return ProcessResult.Failed;
				}

				// Clearing the handlers here means no request begun on the previous client is
				// still waited on.
				_controlChannelClient.OnAppUpdate += HandleAppUpdate;
				_loginRequestHandler = null;
				_updateTokensRequestHandler = null;
				_tokenAction = TokenActions.Login;
			}

			return ProcessApis(_controlChannelClient);
		}

		/// <summary>
		/// Replaces the site's client app list with the apps the gateway pushes, tagged with the
		/// entitlement token's site name and short name. When this site has no entitlement token,
		/// the update is dropped.
		/// </summary>
		private void HandleAppUpdate(AppsContract apps)
		{
			var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
			if (entitlementToken == null)
			{
				Log.Warn(_debugName.CreateCallerLog($"Could not find entitlement for site with id '{_siteId}'"));
				return;
			}

			var siteInfo = entitlementToken.SiteInfo;
			
			_clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, siteInfo.ShortName, apps);
		}

		private bool ControlChannelConnected()
		{
			return _controlChannelClient != null && _controlChannelClient.Connection == Connection.Connected;
		}

		/// <summary>
		/// Login runs only on a connected client, when a login is pending and no replacement claims
		/// token is awaited. Any login result other than Success is returned as it is, so the
		/// update step waits. After a successful login, tokens that arrived during it switch the
		/// action to Update in the same pass, and otherwise the action becomes Nothing. Example:
		/// the login succeeds and no token arrived, so Success is returned and no update is sent.
		/// </summary>
		private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
		{
			//Handling login
			if (ControlChannelConnected() && _tokenAction == TokenActions.Login &&
			    !_waitingClaimsTokenUpdate)
			{
				var loginResult = HandleLoginRequest(controlChannelClient);
				// Aborted is never returned here; without a claims token HandleLoginRequest gives
				// Continue, so the Login action waits for one.
				if (loginResult != ProcessResult.Aborted)
				{
					if (loginResult == ProcessResult.Failed)
					{
						Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
					}

					if (loginResult != ProcessResult.Success)
					{
						return loginResult;
					}

					Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
				}

				if (!_hasIncomingTokenDuringRequest)
				{
					_tokenAction = TokenActions.Nothing;
					return loginResult;
				}

				_tokenAction = TokenActions.Update;
			}

			//Handling updates
			if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
			{
				var updateResult = HandleUpdateTokensRequest(controlChannelClient);
				// Aborted means there was no token at all to send, so the action drops to Nothing
				// without a request.
				if (updateResult != ProcessResult.Aborted)
				{
					if (updateResult == ProcessResult.Failed)
					{
						Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
					}

					if (updateResult != ProcessResult.Success)
					{
						return updateResult;
					}

					Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

					// Keeps the action at Update and returns Continue, so the next pass sends the
					// tokens that arrived while this request was in flight.
					if (_hasIncomingTokenDuringRequest)
					{
						return ProcessResult.Continue;
					}
				}

				_tokenAction = TokenActions.Nothing;
			}

			return ProcessResult.Success;
		}

		private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
		{
			// One request is kept across passes. Continue means it is still awaiting a reply, or a
			// claims token to send.
			if (_loginRequestHandler == null && !CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
				return ProcessResult.Continue;

			if (!_loginRequestHandler.ResultCollected())
				return ProcessResult.Continue;

			var result = _loginRequestHandler;
			_loginRequestHandler = null;
			return result.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
		}

		/// <summary>
		/// A claims token is required, but the untrusted claims and the site's entitlement token
		/// are passed on even when null. Clearing _hasIncomingTokenDuringRequest before the request
		/// starts means only tokens arriving after this point flag a follow-up update.
		/// </summary>
		private bool CreateLoginRequest(IControlChannelClient controlChannelClient,
			out IControlChannelRequestHandler requestHandler)
		{
			requestHandler = null;
			var claimsToken = _tokenProvider.ClaimsToken;
			var untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
			var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
			if (claimsToken == null)
			{
				_loginRequestHandler = null;
				return false;
			}

			Log.Info(_debugName.CreateCallerLog("Logging in."));
			_hasIncomingTokenDuringRequest = false;
			requestHandler = controlChannelClient.BeginLogin(claimsToken, untrustedClaimsToken, entitlementToken);
			return true;
		}

		/// <summary>
		/// Unlike login, failing to create a request returns Aborted here, which ProcessApis treats
		/// as nothing to update.
		/// </summary>
		private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
		{
			if (_updateTokensRequestHandler == null &&
			    !CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
				return ProcessResult.Aborted;

			if (!_updateTokensRequestHandler.ResultCollected())
				return ProcessResult.Continue;

			var result = _updateTokensRequestHandler;
			_updateTokensRequestHandler = null;
			return result.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
		}

		private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient,
			out IControlChannelRequestHandler requestHandler)
		{
			requestHandler = null;
			var claimsToken = _tokenProvider.ClaimsToken;
			var untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
			var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

			// A request is begun when at least one of the three tokens exists, and any missing
			// ones are passed as null.
			if (claimsToken == null && untrustedClaimsToken == null && entitlementToken == null)
			{
				_updateTokensRequestHandler = null;
				return false;
			}

			Log.Info(_debugName.CreateCallerLog("Updating tokens."));
			_hasIncomingTokenDuringRequest = false;

			requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, untrustedClaimsToken,
				entitlementToken);
			return true;
		}
	}
}
