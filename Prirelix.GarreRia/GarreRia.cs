/*
 * Stores and reads values under HKCU\SOFTWARE\Prirelix, each call opening a subkey through
 * CreateKey and closing it; reads fall back to a default on failure.
 */
using System;

namespace Prirelix.GarreRia
{
    public class GarreRia
    {
        private const string _PRIRELIX_REG_ROOT = "SOFTWARE\\Prirelix";

        private static Microsoft.Win32.RegistryKey GetRootKey()
        {
            // Null when the root key is absent, since OpenSubKey does not create it.
            return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_PRIRELIX_REG_ROOT, true);
        }

        public static Microsoft.Win32.RegistryKey CreateKey(string strKey)
        {
            Microsoft.Win32.RegistryKey rkResult = null;
            try
            {
                Microsoft.Win32.RegistryKey rk = GetRootKey();
                // A null root throws here, so CreateKey returns null; otherwise the caller must
                // close the returned subkey.
                rkResult = rk.CreateSubKey(strKey);
                rk.Close();
            }
            catch (System.Exception ex)
            { }
            return rkResult;
        }
        /// <summary>
        /// The caller learns that the value was not stored, a missing root key included.
        /// </summary>
        public static void SetValue(string strKey, object val)
        {
            Microsoft.Win32.RegistryKey rk = CreateKey(strKey);
            // The value name is the same string as the subkey path.
            rk.SetValue(strKey, val);
            rk.Close();
        }
        public static object GetValue(string strKey, string strValue, object defVal)
        {
            object objResult = null;
            try
            {
                // Reading also creates the subkey if it is absent.
                Microsoft.Win32.RegistryKey rk = CreateKey(strKey);
                objResult = rk.GetValue(strValue);
                rk.Close();
            }
            catch (System.Exception ex)
            { }
            // A missing value, a stored null or any caught failure all yield defVal.
            if (objResult == null)
                objResult = defVal;
            return objResult;
        }
        public static object GetValue(string strKey, string strValue)
        {
            return GetValue(strKey, strValue, null);
        }
    }
}
