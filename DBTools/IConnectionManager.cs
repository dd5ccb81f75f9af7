/*
 * Declares the single Disconnect operation, tagged with a fixed GUID for COM interop.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DBTools
{
    [Guid("EA3BE65B-8857-4648-A81C-DAF8356E1EBA")]
    public interface IConnectionManager
    {
        void Disconnect();
    }
}
