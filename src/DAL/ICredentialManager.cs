/*
 * Declares the contract for getting, adding, updating and deleting shared credentials, each call
 * scoped by an owner string and, for get and delete, an integer id.
 */
using ValteMex.Orion.Core.SharedCredentials;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public interface ICredentialManager
    {
        /// <summary>
        /// Credential types need a public parameterless constructor.
        /// </summary>
        TCredential GetCredential<TCredential>(string owner, int id)
            where TCredential : Orion.Core.SharedCredentials.Credential, new();
        void UpdateCredential<TCredential>(string owner, TCredential credential)
            where TCredential : Orion.Core.SharedCredentials.Credential, new();
        void AddCredential<TCredential>(string owner, TCredential credential)
            where TCredential : Orion.Core.SharedCredentials.Credential, new();
        void DeleteCredential(string owner, int id);
    }

}
