using System;

namespace DuelDesChateaux
{
    public sealed class DuelServerAdmin
    {
        public DuelServerAdmin(string directory, string version, string maintenanceToken)
        {
            throw new NotImplementedException();
        }

        public void Login(string accountId)
        {
            throw new NotImplementedException();
        }

        public void Poll(DuelMatchServer server, double now)
        {
            throw new NotImplementedException();
        }
    }
}
