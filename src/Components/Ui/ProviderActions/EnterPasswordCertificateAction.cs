/*
 * User action that asks for a certificate password. The remedy display name becomes the action's
 * source, and the supplied function is stored so that SignedData can be produced when it is
 * needed.
 */
using System;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    [DataContract(Name = "EnterPasswordCertificateAction", Namespace = "")]
    public class EnterPasswordCertificateAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public Func<SignedData> CreateSignedDataFunction { get; }

        /// <summary>
        /// remedyProperties must not be null, because its DisplayName is read while calling the
        /// base constructor.
        /// </summary>
        public EnterPasswordCertificateAction(
            string id,
            string message,
            RemedyProperties remedyProperties,
            Func<SignedData> createSignedDataFunction) : base(
            id,
            message,
            remedyProperties.DisplayName
        )
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public override string Type => "enterPasswordCertificate";
    }
}
