/*
 * Handles incoming JSON-RPC calls and rejects some of them with StreamJsonRpc's
 * RemoteInvocationException. Most methods turn their arguments into a typed contract, wrap it in
 * the matching contract-logic object and pass that to
 * EmpowerIncomingContractLogic.ContractResponse; the result goes back to the caller as the return
 * value. ready goes straight to EmpowerActionCenter, while logout, disconnect and quit call their
 * own methods on the contract logic. Each instance knows whether it serves the main connection.
 * Methods that change settings, log in, cancel a login, end the session or answer a client update
 * first call OnlyAllowMainConnection, so another connection gets an error for those but can still
 * answer prompts, set the locale and trigger apps.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// Holds no state beyond the three constructor values, so each call is handled on its own with
    /// no required order between them.
    /// </summary>
    public class EmpowerRpcService
    {
        /// <summary>
        /// Used only by ready; every other request goes through the contract logic.
        /// </summary>
        private readonly EmpowerActionCenter _empowerActionCenter;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        /// <summary>
        /// Fixed at construction and read only by OnlyAllowMainConnection to decide whether the
        /// guarded methods may run.
        /// </summary>
        private readonly bool _isMainConnection;

        /// <summary>
        /// The same action center and contract logic may be shared by several instances; only the
        /// connection flag tells them apart here.
        /// </summary>
        public EmpowerRpcService(EmpowerActionCenter empowerActionCenter, EmpowerIncomingContractLogic incomingContractLogic, bool isMainConnection)
        {
            _empowerActionCenter = empowerActionCenter;
            _incomingContractLogic = incomingContractLogic;
            _isMainConnection = isMainConnection;
        }

        /// <summary>
        /// Builds no contract logic and runs no connection check, so any connection can signal
        /// readiness; autoLogin is true when the caller leaves it out.
        /// </summary>
        public void ready(bool autoLogin = true)
        {
            _empowerActionCenter.Ready(new ReadyParams
            {
                AutoLogin = autoLogin
            });
        }
        
        /// <summary>
        /// Pattern used by the methods below: log, run the guard, then build the contract and its
        /// logic. The guard comes before the contract is built, so a rejected call creates nothing
        /// and leaves only the debug line and the warning in the log.
        /// </summary>
        public object setDisplayName(string name)
        {
            Log.Debug("setDisplayName with '" + name + "'");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new SetDisplayNameContractLogic(new SetDisplayNameContract
            {
                Name = name
            }));
        }
        
        public object setProfile(string profile)
        {
            Log.Debug("setProfile to '" + profile + "'");
            OnlyAllowMainConnection();
            
            return _incomingContractLogic.ContractResponse(new SetProfileContractLogic(new SetProfileContract
            {
                Profile = profile
            }));
        }
        
        public object removeProfile(string profile)
        {
            Log.Debug("removeProfile '" + profile + "'");
            OnlyAllowMainConnection();

            // Reuses SetProfileContract, so a removal carries the same single Profile field as
            // setProfile and only the logic class differs.
            return _incomingContractLogic.ContractResponse(new RemoveProfileContractLogic(new SetProfileContract
            {
                Profile = profile
            }));
        }
        
        public object setAutoStart(bool autoStart)
        {
            Log.Debug($"SetAutoStart to '{autoStart}'");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new SetAutoStartContractLogic(new SetAutoStartContract
            {
                AutoStart = autoStart
            }));   
        }
        
        public object setAutoSaml(bool autoSaml)
        {
            Log.Debug($"SetAutoSaml to '{autoSaml}'");
            OnlyAllowMainConnection();
            return _incomingContractLogic.ContractResponse(new SetAutoSamlContractLogic(new SetAutoSamlContract
            {
                AutoSaml = autoSaml
            }));   
        }
        
        /// <summary>
        /// The contract is built with no fields set; the logic class alone selects the action.
        /// </summary>
        public object verifyUserApproval()
        {
            Log.Debug("VerifyUserApproval");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
        }
        
        /// <summary>
        /// Builds the same SetMimeUrlContractLogic as setMimeUrl, so both calls reach the same
        /// handling with the given URL.
        /// </summary>
        public object setProvidedUrl(string url)
        {
            Log.Debug("SetProvidedUrl with '" + url + "'");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract
            {
                Url = url
            }));
        }
        
        /// <summary>
        /// Uses the same UrlContract as setMimeUrl but wraps it in ValidateUrlContractLogic.
        /// </summary>
        public object validateUrl(string url)
        {
            Log.Debug("SetMimeUrl with '" + url + "'");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new ValidateUrlContractLogic(new UrlContract
            {
                Url = url
            }));
        }

        public object setMimeUrl(string url)
        {
            Log.Debug("SetMimeUrl with '" + url + "'");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract
            {
                Url = url
            }));
        }
        
        /// <summary>
        /// Has no guard, so any connection may change the locale.
        /// </summary>
        public object setLocale(string locale)
        {
            Log.Debug("setLocale to '" + locale + "'");

            return _incomingContractLogic.ContractResponse(new SetLocaleContractLogic(new SetLocaleContract
            {
                Locale = locale
            }));
        }

        /// <summary>
        /// Only the username goes into the log line; the password and both flags travel only inside
        /// the contract. rememberMe and useStoredCredentials are false when the caller leaves them
        /// out.
        /// </summary>
        public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
        {
            Log.Debug("LoginCredentials with username '" + username + "'");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract
            {
                Username = username, 
                Password = password,
                RememberMe = rememberMe,
                UseStoredCredentials = useStoredCredentials
            }));
        }
        
        public object loginSaml()
        {
            Log.Debug("LoginSaml");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract()));
        }

        /// <summary>
        /// The thumbprint is passed in the contract but not logged.
        /// </summary>
        public object loginCertificate(string thumbprint)
        {
            Log.Debug("LoginCertificate");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract
            {
                Thumbprint = thumbprint
            }));
        }
        
        /// <summary>
        /// The pin is kept out of the log line.
        /// </summary>
        public object loginMfaCode(string pin)
        {
            Log.Debug("LoginMfaCode");
            OnlyAllowMainConnection();
            
            return _incomingContractLogic.ContractResponse(new LoginMfaCodeContractLogic(
                new LoginMfaCodeContract
                {
                    Pin = pin 
                }));
        }

        /// <summary>
        /// Requests without arguments pass an EmptyContract, and the logic class alone tells them
        /// apart.
        /// </summary>
        public object loginMfaFido2()
        {
            Log.Debug("LoginMfaFido2");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new LoginMfaFido2ContractLogic(new EmptyContract()));
        }

        /// <summary>
        /// Reuses LoginMfaCodeContract to carry the FIDO2 pin.
        /// </summary>
        public object loginMfaFido2Pin(string pin)
        {
            Log.Debug("LoginMFaFido2Pin");
            OnlyAllowMainConnection();
            
            return _incomingContractLogic.ContractResponse(new LoginMfaFido2PinContractLogic(
                new LoginMfaCodeContract
                {
                    Pin = pin 
                }));
        }
        
        public object loginMfaPush()
        {
            Log.Debug("LoginMfaPush");
            OnlyAllowMainConnection();
            
            return _incomingContractLogic.ContractResponse(new LoginMfaPushContractLogic(new EmptyContract()));
        }
        
        public object cancelLogin()
        {
            Log.Debug("CancelLogin");
            OnlyAllowMainConnection();

            return _incomingContractLogic.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));
        }
        
        /// <summary>
        /// logout, disconnect and quit bypass ContractResponse and return nothing to the caller.
        /// logout passes false to Logout, and quit passes true to the same method.
        /// </summary>
        public void logout()
        {
            Log.Debug("Logout");
            OnlyAllowMainConnection();

            _incomingContractLogic.Logout(false);
        }
        
        /// <summary>
        /// Calls Disconnect on the contract logic instead of Logout.
        /// </summary>
        public void disconnect()
        {
            Log.Debug("Disconnect");
            OnlyAllowMainConnection();

            _incomingContractLogic.Disconnect();
        }

        /// <summary>
        /// Logged at Info rather than Debug; it is the same Logout call as logout but with true.
        /// </summary>
        public void quit()
        {
            Log.Info("Quit request received from UI.");
            OnlyAllowMainConnection();
            
            _incomingContractLogic.Logout(true);
        }

        /// <summary>
        /// From here on the respond, user-action and app methods skip the guard, so any connection
        /// can answer a prompt by its id. respondClientUpdate is the only respond method that needs
        /// the main connection.
        /// </summary>
        public object respondMotd(string id)
        {
            Log.Debug("respondMotd with id: " + id);
            
            return _incomingContractLogic.ContractResponse(new RespondMotdContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }
        
        public object respondUnsupportedShortcut(string id)
        {
            Log.Debug("respondUnsupportedShortcut with id: " + id);

            return _incomingContractLogic.ContractResponse(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }
        
        public object activateUserAction(string id)
        {
            Log.Debug("activateUserAction with id: " + id);
            
            return _incomingContractLogic.ContractResponse(new ActivateActionContractLogic(new UserActionContract
            {
                Id = id
            }));
        }
        
        public object deactivateUserAction(string id)
        {
            Log.Debug("deactivateUserAction with id: " + id);
            
            return _incomingContractLogic.ContractResponse(new DeactivateActionContractLogic(new UserActionContract
            {
                Id = id
            }));
        }

        public object respondMessage(string id)
        {
            Log.Debug("RespondMessage with id: " + id);

            return _incomingContractLogic.ContractResponse(new RespondMessageContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        /// <summary>
        /// Both id and reason are written to the debug log.
        /// </summary>
        public object respondReason(string id, string reason)
        {
            Log.Debug("RespondReason with id:" + id + " and reason: " + reason);

            return _incomingContractLogic.ContractResponse(new RespondReasonContractLogic(new RespondReasonContract
            {
                Id = id,
                Reason = reason
            }));
        }
        
        /// <summary>
        /// The password goes only into the contract; the log shows just the id.
        /// </summary>
        public object respondRenewCredentials(string id, string password)
        {
            Log.Debug("RespondRenewCredentials with id: " + id);

            return _incomingContractLogic.ContractResponse(new RespondRenewCredentialsContractLogic(
                new RespondCredentialsContract
                {
                    Id = id,
                    Password = password
                }    
            ));
        }
        
        public object respondRenewCertificate(string id)
        {
            Log.Debug("RespondRenewCertificate with id: " + id);
            
            return _incomingContractLogic.ContractResponse(new RespondRenewCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }
        
        public object respondRenewSaml(string id)
        {
            Log.Debug("RespondRenewCredentials with id: " + id);
            
            return _incomingContractLogic.ContractResponse(new RespondRenewSamlContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }
        
        /// <summary>
        /// RespondMfaContract carries the id with the pin; only the id is logged.
        /// </summary>
        public object respondMfaCode(string id, string pin)
        {
            Log.Debug("RespondMfaCode with id: " + id);

            return _incomingContractLogic.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract
            {
                Id = id,
                Pin = pin
            }));
        }
        
        public object respondMfaFido2(string id)
        {
            Log.Debug("RespondMfaFido2 with id: " + id);

            return _incomingContractLogic.ContractResponse(new RespondMfaFido2ContractLogic(new RespondGenericContract()
            {
                Id = id 
            }));
        }

        public object respondMfaFido2Pin(string id, string pin)
        {
            Log.Debug("RespondMfaFido2Pin with id: " + id);

            return _incomingContractLogic.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract
            {
                Id = id,
                Pin = pin
            }));
        }
        
        /// <summary>
        /// Uses UserActionContract rather than RespondGenericContract; here both carry only the id.
        /// </summary>
        public object respondMfaPush(string id)
        {
            Log.Debug("RespondMfaPush with id: " + id);
            
            return _incomingContractLogic.ContractResponse(new RespondMfaPushContractLogic(
                new UserActionContract
                {
                    Id = id 
                }));
        }

        /// <summary>
        /// Same contract shape as respondRenewCredentials, with the password kept out of the log.
        /// </summary>
        public object respondEnterPassword(string id, string password)
        {
            Log.Debug("respondEnterPassword with id: " + id);
            
            return _incomingContractLogic.ContractResponse(new RespondEnterPasswordContractLogic(
                new RespondCredentialsContract
                {
                    Id = id,
                    Password = password
                }));
        }
        
        public object respondEnterPasswordCertificate(string id)
        {
            Log.Debug("respondEnterPasswordCertificate with id: " + id);
            
            return _incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }
        
        public object respondEnterPasswordSaml(string id)
        {
            Log.Debug("respondEnterPassword with id:" + id);
            
            return _incomingContractLogic.ContractResponse(new RespondEnterPasswordSamlContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        /// <summary>
        /// Needs the main connection, unlike the other respond methods.
        /// </summary>
        public object respondClientUpdate(string id)
        {
            Log.Debug("respondClientUpdate with id: " + id);
            OnlyAllowMainConnection();
            
            return _incomingContractLogic.ContractResponse(new RespondClientUpdateContractLogic(new RespondGenericContract
            {
                Id = id
            }));
        }

        public object appTriggered(string id)
        {
            Log.Debug("appTriggered with id: " + id);

            return _incomingContractLogic.ContractResponse(new AppTriggeredContractLogic(new AppTriggeredContract
            {
                Id = id
            }));
        }
        
        /// <summary>
        /// id defaults to null, so callers may leave it out; the contract is created with no fields
        /// set.
        /// </summary>
        public object appCanceled(string id = null)
        {
            Log.Debug("respondAppCanceled with id: " + id);

            return _incomingContractLogic.ContractResponse(new AppCanceledContractLogic(new AppCanceledContract()));
        }
        
        /// <summary>
        /// Logs a warning and throws RemoteInvocationException with error code -10 and no error
        /// data when the instance is not the main connection. StreamJsonRpc returns such an
        /// exception to the remote caller as an error response with that code. Example:
        /// setProfile("x") on a secondary instance logs its debug line, then the warning, and the
        /// caller gets error -10 while the profile logic is never created.
        /// </summary>
        private void OnlyAllowMainConnection()
        {
            if (!_isMainConnection)
            {
                Log.Warn("API requires main connection");
                throw new RemoteInvocationException("API can only be called from main connection", -10, (object)null);
            }
        }
    }
}
