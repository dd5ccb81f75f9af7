/*
 * Exposes, under a fixed COM GUID, a Disconnect call that forwards to the connection library's
 * static Disconnect.
 */
using System;
using Prirelix.DB.Connection;
using System.Runtime.InteropServices;

namespace DBTools
{
    [Guid("B4534CFF-8107-4f14-A42C-E22653DA01B5")]
    public class ConnectionManager : IConnectionManager
    {
        public ConnectionManager()
        {
        }

       public void Disconnect()
        {
            // Any exception is discarded, so callers never see a failure.
            try
            {
                VelveVioion.Disconnect();
            }
            catch (Exception)
            {
            }

        }
    }
}
