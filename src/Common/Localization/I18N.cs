/*
 * Keeps one process-wide UI culture in static fields and uses it to find localized files. m_ci is
 * the current culture. def_ci is the UI culture of the thread that first touched the class, and it
 * stays as the fallback. Init replaces m_ci and sets the calling thread's UI culture;
 * SetClientLocale and ReInit both go through Init. The two Find methods probe culture subfolders
 * under a base directory in a fixed order. The class also has encoding helpers, culture-based date
 * helpers, a registry time zone list and a check for plain ASCII-style text.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

namespace EvteTo.Vim.Client.Common.Localization
{
    public static class I18N
    {
        private static readonly Encoding m_utf8 = System.Text.Encoding.UTF8;
        private static readonly Encoding m_ucs2 = System.Text.Encoding.Unicode;
        /// <summary>
        /// The system ANSI code page; Init re-reads it after each culture change.
        /// </summary>
        private static Encoding m_defCode = System.Text.Encoding.Default;
        private static CultureInfo m_ci = Thread.CurrentThread.CurrentUICulture;
        /// <summary>
        /// Captured once, by the static initializer, and never reassigned, so it stays the startup
        /// culture whatever Init is later given.
        /// </summary>
        private static CultureInfo def_ci = Thread.CurrentThread.CurrentUICulture;

        public static CultureInfo GetLocale()
        {
            return m_ci;
        }

        /// <summary>
        /// Set Current Locale
        /// </summary>
        public static void Init(string lang)
        {
            // An empty lang rebuilds the current culture by its own name. A null lang fails at
            // lang.Length, and an unknown name throws from the CultureInfo constructor, leaving
            // m_ci unchanged.
            m_ci = new System.Globalization.CultureInfo(lang.Length > 0 ? lang : m_ci.Name, true);
            // Only the calling thread's UI culture changes; other threads keep theirs until they
            // call ReInit.
            Thread.CurrentThread.CurrentUICulture = m_ci;
            m_defCode = System.Text.Encoding.Default;
        }

        /// <summary>
        /// ReSet Current Locale
        /// </summary>
        public static void ReInit()
        {
            // Reapplies the stored culture to whichever thread calls it.
            Init(m_ci.Name);
        }

        public static string GetServerLocale()
        {
            // The server form uses an underscore, so "en-US" becomes "en_US"; SetClientLocale
            // reverses this.
            return m_ci.Name.Replace('-', '_');
        }

        public static void SetClientLocale(string svrLang)
        {
            // A null or empty value leaves the locale as it is. Otherwise "de_DE" becomes "de-DE",
            // and Init runs only if that differs from the current name, using a case-sensitive
            // ordinal comparison.
            if (!String.IsNullOrEmpty(svrLang))
            {
                string lang = svrLang.Replace('_', '-');
                if (!lang.Equals(m_ci.Name))
                {
                    Init(lang);
                }
            }
        }

        #region Code Convert Functions
        public static string ConvertANSIToUCS2(string utf8Str)
        {
            // Encodes the text with the ANSI code page, then decodes those bytes as UTF-8.
            return m_utf8.GetString(m_defCode.GetBytes(utf8Str));
        }

        public static string ConvertUTF8ToUCS2(string utf8Str)
        {
            // Encodes the string as UTF-8 and decodes it again with the same encoding.
            return m_utf8.GetString(m_utf8.GetBytes(utf8Str));
        }

        public static string ConvertUCS2ToUTF8(string ucs2Str)
        {
            // Converts the UTF-16 bytes to UTF-8 bytes, then decodes them back into a .NET string.
            byte[] utf8Bytes = System.Text.Encoding.Convert(m_ucs2, m_utf8, m_ucs2.GetBytes(ucs2Str));
            return new string(m_utf8.GetChars(utf8Bytes));
        }

        #endregion
        #region Others

        /// <summary>
        /// Get DateTime Format string
        /// </summary>
        public static DateTimeFormatInfo GetDTFormat()
        {
            // Reads CurrentCulture, not m_ci, so Init does not affect date formatting here.
            return Thread.CurrentThread.CurrentCulture.DateTimeFormat;
        }
        /// <summary>
        /// Get Day Name
        /// </summary>
        public static string GetDayName(DayOfWeek dayOfWeek)
        {
            return Thread.CurrentThread.CurrentCulture.DateTimeFormat.GetDayName(dayOfWeek);
        }

        /// <summary>
        /// Get Standard-TimeZones
        /// </summary>		
        /// <returns></returns>	
        public static SortedList GetTimeZones()
        {
            SortedList list = new SortedList();
            // An empty machine name opens the local machine's hive.
            RegistryKey keyMachine = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "");
            RegistryKey keyZone = keyMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Time Zones");

            // Each time zone is keyed by its Index value, and the value is its Std name. A
            // duplicate Index makes SortedList.Add throw, and a missing Index fails at the
            // unboxing cast.
            foreach (string strZone in keyZone.GetSubKeyNames())
            {
                RegistryKey keyTimeZone = keyZone.OpenSubKey(strZone);

                string strValue = (string)keyTimeZone.GetValue("Std");
                object indexObject = keyTimeZone.GetValue("Index");
                list.Add((int)indexObject, strValue);
                keyTimeZone.Close();
            }
            keyZone.Close();
            keyMachine.Close();

            return list;
        }

        /// <summary>
        /// Find Localized File
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="dllPath">current path</param>
        /// <returns>full file name</returns>
        public static string FindLocalizedFilePath(string fileName, string dllPath)
        {
            // Returns an empty string, not null, when either argument is missing.
            if (String.IsNullOrEmpty(fileName) || String.IsNullOrEmpty(dllPath))
                return String.Empty;

            // Adds a trailing separator so the probe paths below can be built by plain
            // concatenation.
            string fileLoc = dllPath;
            if (!fileLoc.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fileLoc += Path.DirectorySeparatorChar.ToString();

            string fName = Path.DirectorySeparatorChar + fileName;
            // Probes in this order: the current culture name, its language, the startup culture
            // name, its language, and then "en". For example, with m_ci "fr-CA", dllPath "C:\app"
            // and fileName "help.htm", it tries "C:\app\fr-CA\help.htm" first and then
            // "C:\app\fr\help.htm".
            if (File.Exists(fileLoc + m_ci.Name + fName))
            {
                return fileLoc + m_ci.Name + fName;
            }

            //culture names which differ only with region might be shared one resource
            if (File.Exists(fileLoc + m_ci.TwoLetterISOLanguageName + fName))
            {
                return fileLoc + m_ci.TwoLetterISOLanguageName + fName;
            }

            if (File.Exists(fileLoc + def_ci.Name + fName))
            {
                return fileLoc + def_ci.Name + fName;
            }

            if (File.Exists(fileLoc + def_ci.TwoLetterISOLanguageName + fName))
            {
                return fileLoc + def_ci.TwoLetterISOLanguageName + fName;
            }

            if (File.Exists(fileLoc + "en" + fName))
            {
                return fileLoc + "en" + fName;
            }

            // If no candidate exists, it returns the file directly under the base directory
            // without checking that it exists.
            return String.Concat(fileLoc, fileName);
        }

        /// <summary>
        /// Find Localized Directory
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="dllPath">current path</param>
        /// <returns>directory holding the file</returns>
        public static string FindLocalizedDir(string fileName, string dllPath)
        {
            if (String.IsNullOrEmpty(fileName) || String.IsNullOrEmpty(dllPath))
                return String.Empty;

            string fileLoc = dllPath;
            if (!fileLoc.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fileLoc += Path.DirectorySeparatorChar.ToString();

            string fName = Path.DirectorySeparatorChar + fileName;

            // When the culture has been changed from the startup one to any English culture, it
            // returns the base directory without probing. For example, a startup culture of
            // "ja-JP" with a current culture of "en-GB" returns "C:\app".
            if (m_ci.Name != def_ci.Name)
            {
                if (m_ci.Name.Equals("en-US", StringComparison.InvariantCultureIgnoreCase) ||
                    m_ci.TwoLetterISOLanguageName.Equals("en", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Removes the separator added above, so the directory results never end with
                    // one.
                    return fileLoc.Substring(0, fileLoc.Length - 1);
                }
            }

            // The same probe order as FindLocalizedFilePath, but it returns the folder that holds
            // the file.
            if (File.Exists(fileLoc + m_ci.Name + fName))
            {
                return fileLoc + m_ci.Name;
            }

            if (File.Exists(fileLoc + m_ci.TwoLetterISOLanguageName + fName))
            {
                return fileLoc + m_ci.TwoLetterISOLanguageName;
            }

            if (File.Exists(fileLoc + def_ci.Name + fName))
            {
                return fileLoc + def_ci.Name;
            }

            if (File.Exists(fileLoc + def_ci.TwoLetterISOLanguageName + fName))
            {
                return fileLoc + def_ci.TwoLetterISOLanguageName;
            }

            if (File.Exists(fileLoc + "en" + fName))
            {
                return fileLoc + "en";
            }
            // The fallback is the base directory itself, without a trailing separator.
            return fileLoc.Substring(0, fileLoc.Length - 1);
        }

        public static bool IsEnglishText(string strTxt)
        {
            // A null string is not caught here, and Regex.IsMatch throws on it.
            if (strTxt == "") return true;

            // The range from space to ';' in the class covers digits and most ASCII punctuation,
            // and the length is limited to 0–80 characters. So "Hello, world" matches, but text
            // with an accented letter, or 81 letters, does not.
            const string englishTextPattern = @"(^[0-9a-zA-Z_ -;:,~!@#%&=<>~\(\)\.\$\^\`\'\" + "\"" + @"\&\{\}\[\]\|\*\+\?]{0,80}$)";
            return Regex.IsMatch(strTxt, englishTextPattern);
        }

        #endregion
    }
}
