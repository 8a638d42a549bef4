/*
 * Lets the shared CredentialManager be used through the ICredentialManager interface: every
 * interface member is implemented explicitly and passes its arguments unchanged to the matching
 * inherited method.
 */
using ValteMex.Logging;

using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.Orion.Core.SharedCredentials;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public class CredentialManagerStub : CredentialManager, ICredentialManager
    {
        /// <summary>
        /// Explicit implementation means these members are reached only through an
        /// ICredentialManager reference; calls on the class type go to the base methods directly.
        /// </summary>
        TCredential ICredentialManager.GetCredential<TCredential>(string owner, int id)
        {
            return base.GetCredential<TCredential>(owner, id);
        }

        void ICredentialManager.UpdateCredential<TCredential>(string owner, TCredential credential)
        {
            base.UpdateCredential<TCredential>(owner, credential);
        }

        void ICredentialManager.AddCredential<TCredential>(string owner, TCredential credential)
        {
            base.AddCredential<TCredential>(owner, credential);
        }

        void ICredentialManager.DeleteCredential(string owner, int id)
        {
            base.DeleteCredential(owner, id);
        }
    }
}
