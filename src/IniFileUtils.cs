/*
 * Reads one INI value by scanning the lines in order. A [section] header switches matching on or
 * off, and the first matching key under a matching section wins. Section and key compare ignoring
 * case; a missing file, section or key gives an empty string.
 */
using System;
using System.IO;

namespace MuLauncher
{
    public class IniFileUtils
    {
        public static String ReadContentValue(String section, String key, String path)
        {
            if (!File.Exists(path)) return "";
            bool inSection = false;
            foreach (String text in File.ReadAllLines(path))
            {
                String line = text.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                // Splits at the first '=', so "k=a=b" yields "a=b"; lines with nothing before the
                // '=' are skipped.
                int index = line.IndexOf('=');
                if (inSection && index > 0 && String.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(index + 1).Trim();
            }
            return "";
        }
    }
}
