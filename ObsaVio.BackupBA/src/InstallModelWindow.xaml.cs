/*
 * Sets the window's font from the locale manager, then loads an embedded TMX translation resource
 * into that manager under the name WDBackup before the XAML is built, so the strings are added
 * before any element of the window is created.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using WDLocale;

namespace ObsaVio.BackupBA
{
    /// <summary>
    /// Interaction logic for InstallModelWindow.xaml
    /// </summary>
    public partial class InstallModelWindow : Window
    {
        public InstallModelWindow()
        {
            FontFamily = WDLocale.LocaleMgr.Instance.Font;
            LoadLocale();
            InitializeComponent();
        }

        void LoadLocale()
        {
            // Any failure is swallowed and the window still opens without these strings; for
            // example, a missing resource gives a null stream, which the StreamReader constructor
            // rejects with an exception.
            try
            {
                Assembly asm = this.GetType().Assembly;
                using (System.IO.StreamReader tmxStreamReader = new StreamReader(asm.GetManifestResourceStream("ObsaVio.BackupBA.Locale.WDBackup.tmx")))
                {
                    LocaleMgr.AppName = "WDBackup";
                    LocaleMgr.AddLocaleFromXmlString(tmxStreamReader.ReadToEnd(), "WDBackup");
                }
            }
            catch { }
        }
    }
}
