/*
 * Wraps two Windows Installer functions to find the version of a product installed under a given
 * upgrade code, returning null when none is found.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ObsaVio.BackupBA
{
    public static class Msi
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint MsiEnumRelatedProducts(string strUpgradeCode, int reserved, int iIndex, [Out] StringBuilder sbProductCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern Int32 MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref Int32 len);

        public static System.Version GetInstalledVersion(string upgradeCode)
        {
            System.Version result = null;

            StringBuilder productCode = new StringBuilder(255);

            StringBuilder installedVersion = new StringBuilder(255);
            Int32 len = 255;
            // Only the first related product (index 0) is read, and len gives the value buffer
            // size in characters; if either call fails the result stays null.
            if ((MsiEnumRelatedProducts(upgradeCode, 0, 0, productCode) == ERROR_SUCCESS) && (MsiGetProductInfo(productCode.ToString(), "VersionString", installedVersion, ref len) == ERROR_SUCCESS))
            {
                // VersionString is parsed as System.Version, which throws for text it cannot
                // parse.
                result = new System.Version(installedVersion.ToString());
            }

            return result;
        }
    }
}
