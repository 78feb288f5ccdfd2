using Microsoft.Win32;

namespace Galvira.Utils
{
    public class RegistryUtil
    {
        // The value as a string, or sDefault when the key or the value is absent.
        public static string ReadFromRegistry(RegistryKey oRoot, string sSubKey, string sName, string sDefault)
        {
            RegistryKey oKey = oRoot.OpenSubKey(sSubKey);
            if (oKey == null) return sDefault;
            object oValue = oKey.GetValue(sName);
            oKey.Close();
            if (oValue == null) return sDefault;
            return oValue.ToString();
        }
    }
}
