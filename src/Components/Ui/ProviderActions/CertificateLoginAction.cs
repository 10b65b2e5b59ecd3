/*
 * Certificate login action. The chosen certificate is looked up in Certificates, by thumbprint for
 * the UI path or by the configured preferred name in ServiceResponse.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    [DataContract(Name = "CertificateLoginAction", Namespace = "")]
    public class CertificateLoginAction : AuthenticationLoginAction
    {
        [DataMember] public List<SecureCertificate> Certificates { get; set; }
        [DataMember] public SecureCertificate SelectedCertificate { get; set; }

        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            // A null Certificates list or no match leaves SelectedCertificate null.
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            // Submit is called even when no certificate matched, in which case SelectedCertificate
            // is null.
            SelectedCertificate = Certificates?.Find(cert => cert.Name == configurationManager.PreferredAuthenticationCertificateName);
            Submit();
        }
    }
}
