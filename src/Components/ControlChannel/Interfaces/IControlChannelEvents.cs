/*
 * Delegates and events through which the gateway's parsed prompts and notices reach the client
 * logic. Each event carries the parsed type rather than the raw contract, and
 * OnControlChannelClosed reports the close of the channel.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// The argument is a RemedyDisplayMessage, whose RemedyProperties is null.
    /// </summary>
    public delegate void DisplayMessageDelegate(RemedyDisplayMessage remedyDisplayMessage);

    public delegate void OtpAuthenticationDelegate(RemedyOtp remedyOtp);

    public delegate void RenewPasswordDelegate(RemedyEnterPassword remedyEnterPassword);

    public delegate void ReasonDelegate(RemedyReason remedyReason);

    public delegate void TokenRenewalDelegate(TokenRenewal tokenRenewal);

    public delegate void TokenRevocationDelegate(TokenRevocation tokenRevocation);

    public delegate void SessionRemovedDelegate(SessionRemoved sessionRemoved);

    /// <summary>
    /// DisconnectReason has only the value General, so this argument does not tell close causes
    /// apart.
    /// </summary>
    public delegate void ControlChannelClosedDelegate(DisconnectReason reason);

    /// <summary>
    /// The gateway's prompts and notices, and the channel closing.
    /// </summary>
    public interface IControlChannelEvents
    {
        event DisplayMessageDelegate OnDisplayMessage;
        event OtpAuthenticationDelegate OnOtpAuth;
        event RenewPasswordDelegate OnEnterPassword;
        event ReasonDelegate OnReason;
        event TokenRenewalDelegate OnTokenRenewal;
        event TokenRevocationDelegate OnTokenRevocation;
        event SessionRemovedDelegate OnSessionRemoved;
        event ControlChannelClosedDelegate OnControlChannelClosed;
    }
}
