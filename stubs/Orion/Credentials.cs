// Stand-in for the platform's shared credential store: keeps credentials in the Credential and
// CredentialProperty tables of the database through the SQL Server stand-in.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using ValteMex.Orion.Common;

namespace ValteMex.Orion.Core.SharedCredentials
{
    /// <summary>
    /// A stored credential: its id, name and the string properties of the concrete type.
    /// </summary>
    public abstract class Credential
    {
        public int? ID { get; set; }
        public string Name { get; set; }

        public void SetIdToNull()
        {
            ID = null;
        }

        internal PropertyInfo[] SecretProperties()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.PropertyType == typeof(string) && p.CanWrite).ToArray();
        }
    }

    /// <summary>
    /// Gets, adds, updates and deletes the credentials of an owner.
    /// </summary>
    public class CredentialManager
    {
        public TCredential GetCredential<TCredential>(string owner, int id) where TCredential : Credential, new()
        {
            var credential = new TCredential();
            using (SqlCommand cmd = SqlHelper.GetTextCommand("SELECT Name FROM Credential WHERE ID=@ID AND CredentialOwner=@Owner"))
            {
                cmd.Parameters.AddWithValue("@ID", id);
                cmd.Parameters.AddWithValue("@Owner", owner);
                object name = SqlHelper.ExecuteScalar(cmd);
                if (name == null)
                    throw new ArgumentOutOfRangeException("id", "Credential " + id + " does not exist");
                credential.ID = id;
                credential.Name = Convert.ToString(name);
            }
            using (SqlCommand cmd = SqlHelper.GetTextCommand("SELECT Name, Value FROM CredentialProperty WHERE CredentialID=@ID"))
            {
                cmd.Parameters.AddWithValue("@ID", id);
                using (IDataReader reader = SqlHelper.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        var property = credential.SecretProperties().FirstOrDefault(p => p.Name == reader.GetString(0));
                        if (property != null)
                            property.SetValue(credential, reader.IsDBNull(1) ? null : reader.GetString(1));
                    }
                }
            }
            return credential;
        }

        /// <summary>
        /// Stores a new credential and sets its new id on it.
        /// </summary>
        public void AddCredential<TCredential>(string owner, TCredential credential) where TCredential : Credential, new()
        {
            using (SqlCommand cmd = SqlHelper.GetTextCommand(
                "INSERT INTO Credential (Name, CredentialType, CredentialOwner) VALUES (@Name, @Type, @Owner) SELECT SCOPE_IDENTITY()"))
            {
                cmd.Parameters.AddWithValue("@Name", (object)credential.Name ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Type", typeof(TCredential).FullName);
                cmd.Parameters.AddWithValue("@Owner", owner);
                credential.ID = Convert.ToInt32(SqlHelper.ExecuteScalar(cmd));
            }
            WriteProperties(credential);
        }

        public void UpdateCredential<TCredential>(string owner, TCredential credential) where TCredential : Credential, new()
        {
            using (SqlCommand cmd = SqlHelper.GetTextCommand("UPDATE Credential SET Name=@Name WHERE ID=@ID AND CredentialOwner=@Owner"))
            {
                cmd.Parameters.AddWithValue("@Name", (object)credential.Name ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ID", credential.ID);
                cmd.Parameters.AddWithValue("@Owner", owner);
                if (SqlHelper.ExecuteNonQuery(cmd) == 0)
                    throw new ArgumentOutOfRangeException("credential", "Credential " + credential.ID + " does not exist");
            }
            WriteProperties(credential);
        }

        public void DeleteCredential(string owner, int id)
        {
            using (SqlCommand cmd = SqlHelper.GetTextCommand(
                "DELETE FROM CredentialProperty WHERE CredentialID IN (SELECT ID FROM Credential WHERE ID=@ID AND CredentialOwner=@Owner) " +
                "DELETE FROM Credential WHERE ID=@ID AND CredentialOwner=@Owner"))
            {
                cmd.Parameters.AddWithValue("@ID", id);
                cmd.Parameters.AddWithValue("@Owner", owner);
                SqlHelper.ExecuteNonQuery(cmd);
            }
        }

        private static void WriteProperties(Credential credential)
        {
            foreach (var property in credential.SecretProperties())
            {
                using (SqlCommand cmd = SqlHelper.GetTextCommand(
                    "DELETE FROM CredentialProperty WHERE CredentialID=@ID AND Name=@Name " +
                    "INSERT INTO CredentialProperty (CredentialID, Name, Value) VALUES (@ID, @Name, @Value)"))
                {
                    cmd.Parameters.AddWithValue("@ID", credential.ID);
                    cmd.Parameters.AddWithValue("@Name", property.Name);
                    cmd.Parameters.AddWithValue("@Value", (object)property.GetValue(credential) ?? DBNull.Value);
                    SqlHelper.ExecuteNonQuery(cmd);
                }
            }
        }
    }
}

namespace ValteMex.Orion.Core.SharedCredentials.Credentials
{
    /// <summary>
    /// A user name and password.
    /// </summary>
    public class UsernamePasswordCredential : Credential
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
