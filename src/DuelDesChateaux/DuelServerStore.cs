using System;
using System.Collections.Generic;

namespace DuelDesChateaux
{
    /// <summary>
    /// The server's guest accounts, kept in a DuelServerDatabase and saved through
    /// IDuelAccountPersistence.
    /// </summary>
    public sealed class DuelServerStore : IDisposable
    {
        public DuelServerStore(string dataDirectory, IDuelAccountPersistence persistence)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<DuelServerAccount> Accounts { get; private set; }

        /// <summary>Null for an unknown guest; newToken is the token the client keeps.</summary>
        public DuelServerAccount Authenticate(string token, string name, bool fresh, out string newToken)
        {
            throw new NotImplementedException();
        }

        public DuelServerAccount Find(string id)
        {
            throw new NotImplementedException();
        }

        public DuelServerAccount FindPublic(string publicId)
        {
            throw new NotImplementedException();
        }

        /// <summary>Throws when saving fails; callers roll back and rethrow.</summary>
        public void Save()
        {
            throw new NotImplementedException();
        }

        public void ChangeSocial(DuelServerAccount a, DuelServerAccount b, Action change)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
