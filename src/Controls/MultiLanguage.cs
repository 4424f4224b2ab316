/*
 * Picks a translation INI file from the current UI culture's LCID and answers string lookups from
 * that file's Translations section through the Win32 profile API. IniInitial must run before
 * Translate, because it sets the shared static file path and country name that Translate and
 * GetCountryName read. The two-argument Translate briefly points those statics at another folder,
 * then restores the first folder ever passed to IniInitial.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Text;


namespace Setup.Controls
{
    class MultiLanguage
    {
        private const string _MainSection_ = "Languages";
        private const string _Translations_ = "Translations";
        private const string _DefaultLanguage_ = "English";

        static string m_LanguageFile;
        static string m_DefaultlanguageFile;
        /// <summary>
        /// Keeps only the first folder passed to IniInitial, since later calls never overwrite it,
        /// so that it can serve as the folder to restore.
        /// </summary>
        static string m_InitialFolder = null;

        public static int g_iLCID;
        public static string g_szLCID;
        public static string g_szCountryName;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        public static extern Int32 GetSystemDefaultLCID();

        public static void IniInitial(string szGadgetFolder)
        {
            if (m_InitialFolder == null)
                m_InitialFolder = szGadgetFolder;

            string szInstallerFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Built from the executable's directory, e.g. a folder named Gadget gives <exe
            // dir>\Gadget\LangFiles.
            string szAppFolderGadget = szInstallerFolder + "\\" + szGadgetFolder + "\\LangFiles";
            string localINIPath = szAppFolderGadget + "\\" + "AsMultiLang.ini";

            m_DefaultlanguageFile = szAppFolderGadget + "\\English\\English.ini";

            try
            {
                g_iLCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
                g_szLCID = Convert.ToString(g_iLCID);

                StringBuilder szResult = new StringBuilder(255);

                // Keys in the Languages section are decimal LCID strings, e.g. "1033". A nonzero
                // return means a name X was found, which maps to LangFiles\X\X.ini.
                if (GetPrivateProfileString(_MainSection_, g_szLCID, "", szResult, 255, localINIPath) != 0)
                {
                    m_LanguageFile = szAppFolderGadget + "\\" + szResult + "\\" + szResult + ".ini";
                    g_szCountryName = szResult.ToString();
                }
                else
                {
                    m_LanguageFile = m_DefaultlanguageFile;
                    g_szCountryName = _DefaultLanguage_;
                }

                // On a missing file it logs and returns with m_LanguageFile still set, so
                // Translate then falls back to its input.
                if ( !File.Exists(m_LanguageFile))
                {
                    Logger.log_error("!System.IO.File.Exists(m_LanguageFile): " + m_LanguageFile, -1, "MultiLanguage", "IniInitial");
                    return;
                }

                Logger.log_info("g_szLCID: " + g_szLCID + ", g_szCountryName: " + g_szCountryName + ", m_LanguageFile: " + m_LanguageFile, "MultiLanguage", "IniInitial");
            }
            catch (Exception ex)
            {
            }

        } // end: IniInitial(szGadgetFolder):



        public static string Translate(string szString)
        {
            StringBuilder szResult = new StringBuilder(255);
            // The key itself is the default, so an unknown key or a missing file returns the input
            // unchanged. Results are capped by the 255-character buffer.
            GetPrivateProfileString(_Translations_, szString, szString, szResult, 255, m_LanguageFile);

            return szResult.ToString();

        } // end: Translate(szString)


        public static string Translate(string szString, string szGadgetFolder)
        {
            string szResult = szString;

            try
            {
                IniInitial(szGadgetFolder);
                szResult = Translate(szString);
            }
            catch (Exception ex)
            {
                szResult = szString;
            }
            finally
            {
                // Runs even when the lookup throws, re-resolving the first folder's language so
                // later one-argument calls use it again.
                IniInitial(m_InitialFolder);
            }

            return szResult;

        } // end: Translate(szString, szGadgetFolder)



        public static string GetCountryName()
        {
            // Stays null until IniInitial reaches the language lookup.
            return g_szCountryName;

        } // end: GetCountryName()


    } // end: class MultiLanguage

} // end: namespace Setup.Controls
