/*
 * Reads settings from the program's profile: an INI-style file named after the application and
 * kept beside the running program, with [section] headers and key=value lines. A missing file,
 * section or key gives the caller's default.
 */
using System;
using System.IO;
using System.Reflection;

namespace MELDARIA.WPFHelper
{
    /// <summary>
    /// プロファイル(INIファイル)参照のヘルパー
    /// </summary>
    public static class ProfileHelper
    {
        /// <summary>
        /// 実行中のプログラムのファイルパスを取得する。
        /// </summary>
        public static string GetAppPath()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null)
            {
                return entry.Location;
            }
            return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        }

        /// <summary>
        /// プロファイルから整数値を取得する。
        /// </summary>
        public static int GetProfileInt(string sAppName, string sSection, string sKey, int nDefault)
        {
            int nValue;
            string sValue = GetProfileString(sAppName, sSection, sKey, null);
            if (sValue != null && int.TryParse(sValue, out nValue))
            {
                return nValue;
            }
            return nDefault;
        }

        /// <summary>
        /// プロファイルから文字列を取得する。
        /// </summary>
        public static string GetProfileString(string sAppName, string sSection, string sKey, string sDefault)
        {
            string sPath = Path.Combine(Path.GetDirectoryName(GetAppPath()), sAppName + ".ini");
            if (!File.Exists(sPath))
            {
                return sDefault;
            }
            bool bInSection = false;
            foreach (string sLine in File.ReadAllLines(sPath))
            {
                string s = sLine.Trim();
                if (s.StartsWith("[") && s.EndsWith("]"))
                {
                    bInSection = string.Equals(s.Substring(1, s.Length - 2).Trim(), sSection, StringComparison.OrdinalIgnoreCase);
                }
                else if (bInSection && s.Contains("="))
                {
                    int nPos = s.IndexOf('=');
                    if (string.Equals(s.Substring(0, nPos).Trim(), sKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return s.Substring(nPos + 1).Trim();
                    }
                }
            }
            return sDefault;
        }
    }
}
