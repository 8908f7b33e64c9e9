using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace DuelDesChateaux
{
    /// <summary>
    /// The admin folder: status.json (DuelAdminSnapshot, rewritten every second and at once after
    /// a sign-in or a maintenance change) for the operator to read, and maintenance-request.json
    /// ({"token":"…","maintenance":true}) for the operator to drop; a request is consumed, and
    /// applied only when it carries the token of the running server.
    /// </summary>
    public sealed class DuelServerAdmin
    {
        public const string StatusFile = "status.json", RequestFile = "maintenance-request.json";
        public const double StatusSeconds = 1;

        [Serializable]
        sealed class MaintenanceRequest
        {
            public string token;
            public bool maintenance;
        }

        readonly string directory, version, token;
        double nextStatus;
        bool warned;

        public DuelServerAdmin(string directory, string version, string maintenanceToken)
        {
            this.directory = Path.GetFullPath(directory);
            Directory.CreateDirectory(this.directory);
            this.version = version;
            byte[] bytes = new byte[16];
            RandomNumberGenerator.Fill(bytes);
            token = maintenanceToken ?? BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The new player shows in the status file on the next Poll.</summary>
        public void Login(string accountId)
        {
            nextStatus = 0;
        }

        public void Poll(DuelMatchServer server, double now)
        {
            if (now < nextStatus) return;
            nextStatus = now + StatusSeconds;
            try
            {
                string request = Path.Combine(directory, RequestFile);
                if (File.Exists(request))
                {
                    string json = File.ReadAllText(request);
                    File.Delete(request);
                    MaintenanceRequest m = null;
                    try { m = JsonUtility.FromJson<MaintenanceRequest>(json); }
                    catch (ArgumentException) { }
                    if (m == null || m.token != token)
                        Debug.LogWarning("DUEL ADMIN | demande de maintenance refusée : jeton invalide ou fichier illisible.");
                    else
                    {
                        server.Maintenance = m.maintenance;
                        Debug.Log("DUEL ADMIN | maintenance " + (m.maintenance ? "activée" : "désactivée"));
                    }
                }
                string status = Path.Combine(directory, StatusFile);
                File.WriteAllText(status + ".tmp", JsonUtility.ToJson(server.AdminSnapshot(now, version, token), true));
                if (File.Exists(status)) File.Replace(status + ".tmp", status, null);
                else File.Move(status + ".tmp", status);
            }
            catch (Exception e)
            {
                // A folder that can no longer be written must not stop the frame; said once.
                if (!warned) Debug.LogWarning("DUEL ADMIN | dossier admin inaccessible : " + e.GetType().Name + " : " + e.Message);
                warned = true;
            }
        }
    }
}
