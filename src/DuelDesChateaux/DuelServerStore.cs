using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DuelDesChateaux
{
    /// <summary>
    /// The server's guest accounts, kept in a DuelServerDatabase and saved through
    /// IDuelAccountPersistence (JSON files in the data folder when none is given).
    /// </summary>
    public sealed class DuelServerStore : IDisposable
    {
        const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        readonly IDuelAccountPersistence persistence;
        readonly DuelServerDatabase database;

        public DuelServerStore(string dataDirectory, IDuelAccountPersistence persistence)
        {
            this.persistence = persistence ?? new DuelJsonAccountPersistence(dataDirectory);
            database = this.persistence.Load();
        }

        public IEnumerable<DuelServerAccount> Accounts { get { return database.accounts; } }

        /// <summary>
        /// A fresh guest gets a new account named after name and a new token; otherwise the token
        /// finds its account (null when unknown). newToken is the token the client keeps; only its
        /// SHA-256 hash is stored.
        /// </summary>
        public DuelServerAccount Authenticate(string token, string name, bool fresh, out string newToken)
        {
            newToken = token;
            if (!fresh) return string.IsNullOrEmpty(token) ? null : database.accounts.FirstOrDefault(a => a.tokenHash == Hash(token));
            byte[] bytes = new byte[24];
            RandomNumberGenerator.Fill(bytes);
            newToken = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');
            string publicId;
            do publicId = "CF-" + new string(Enumerable.Range(0, 8).Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)]).ToArray());
            while (FindPublic(publicId) != null);
            var account = new DuelServerAccount { id = Guid.NewGuid().ToString("N"), publicId = publicId, tokenHash = Hash(newToken), profile = new DuelProfile() };
            string clean = DuelProfile.CleanName(name);
            if (clean.Length > 0) account.profile.playerName = clean;
            database.accounts.Add(account);
            try { Save(); }
            catch { database.accounts.Remove(account); throw; }
            return account;
        }

        static string Hash(string token)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-", "");
        }

        public DuelServerAccount Find(string id)
        {
            return database.accounts.FirstOrDefault(a => a.id == id);
        }

        public DuelServerAccount FindPublic(string publicId)
        {
            return database.accounts.FirstOrDefault(a => string.Equals(a.publicId, publicId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Throws when saving fails; callers roll back and rethrow.</summary>
        public void Save()
        {
            persistence.Save(database);
        }

        /// <summary>Applies change and saves; when saving fails, both accounts' lists are put back.</summary>
        public void ChangeSocial(DuelServerAccount a, DuelServerAccount b, Action change)
        {
            List<string>[] before = { a.friends.ToList(), a.requests.ToList(), b.friends.ToList(), b.requests.ToList() };
            change();
            try { Save(); }
            catch { a.friends = before[0]; a.requests = before[1]; b.friends = before[2]; b.requests = before[3]; throw; }
        }

        public void Dispose()
        {
            persistence.Dispose();
        }
    }
}
