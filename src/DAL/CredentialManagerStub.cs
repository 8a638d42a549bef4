using ValteMex.Logging;

using ValteMex.NPM.BusinessLayer.DAL;
using ValteMex.Orion.Core.SharedCredentials;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    /// <summary>
    /// Exposes the inherited credential operations through ICredentialManager by explicit
    /// implementation, so callers holding the interface reach the base class methods unchanged.
    /// </summary>
    public class CredentialManagerStub : CredentialManager, ICredentialManager
    {
        TCredential ICredentialManager.GetCredential<TCredential>(string type, int id)
        {
            return base.GetCredential<TCredential>(type, id);
        }

        void ICredentialManager.UpdateCredential<TCredential>(string type, TCredential credential)
        {
            base.UpdateCredential<TCredential>(type, credential);
        }

        void ICredentialManager.AddCredential<TCredential>(string type, TCredential credential)
        {
            base.AddCredential<TCredential>(type, credential);
        }

        void ICredentialManager.DeleteCredential(string type, int id)
        {
            base.DeleteCredential(type, id);
        }
    }
}
