// Stand-in for Windows.Security.Credentials.PasswordVault: credentials kept in a file under LocalApplicationData.
using System.Collections.Generic;

namespace Windows.Security.Credentials
{
    public sealed class PasswordCredential
    {
        public PasswordCredential()
        {
        }

        public PasswordCredential(string resource, string userName, string password)
        {
            Resource = resource;
            UserName = userName;
            Password = password;
        }

        public string Resource { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// The stand-in keeps each password with its credential, so there is nothing to fetch.
        /// </summary>
        public void RetrievePassword()
        {
        }
    }

    public sealed class PasswordVault
    {
        internal const string FileName = "PasswordVault.json";

        /// <summary>
        /// Replaces a credential with the same resource and user name.
        /// </summary>
        public void Add(PasswordCredential credential)
        {
            var all = LocalFiles.Load<List<PasswordCredential>>(FileName);
            all.RemoveAll(c => c.Resource == credential.Resource && c.UserName == credential.UserName);
            all.Add(credential);
            LocalFiles.Save(FileName, all);
        }

        public PasswordCredential Retrieve(string resource, string userName)
        {
            // Windows also throws here for a missing credential, though not as
            // KeyNotFoundException.
            return LocalFiles.Load<List<PasswordCredential>>(FileName).Find(c => c.Resource == resource && c.UserName == userName)
                ?? throw new KeyNotFoundException("Element not found.");
        }

        public IReadOnlyList<PasswordCredential> RetrieveAll()
        {
            // Passwords come back filled in; Windows leaves them out until RetrievePassword is
            // called.
            return LocalFiles.Load<List<PasswordCredential>>(FileName);
        }

        public void Remove(PasswordCredential credential)
        {
            var all = LocalFiles.Load<List<PasswordCredential>>(FileName);
            all.RemoveAll(c => c.Resource == credential.Resource && c.UserName == credential.UserName);
            LocalFiles.Save(FileName, all);
        }
    }
}
