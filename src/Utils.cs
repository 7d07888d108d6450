/*
 * Static helpers for the launcher. They build file paths, read and write JSON files, protect
 * stored passwords with Windows DPAPI, hash, build and parse queries, check input formats, read
 * the MAC address and screen size, and set the registry value that picks the WebBrowser control's
 * IE mode. Nearly every path starts from getRootPath, so launcher data sits beside the executable,
 * with game files under Game\<id>\ and images under Images\<id>\. SaveAccount is the exception: it
 * writes to the desktop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MuLauncher
{
    public class Utils
    {
        /// <summary>
        /// Under this per-user key, a DWORD named after the executable holds the IE major version
        /// times 1000.
        /// </summary>
        private static String browserEmulationKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        public static String getRootPath()
        {
            String root = AppDomain.CurrentDomain.BaseDirectory;
            // Appends a separator only when BaseDirectory lacks one, so the concatenations below
            // never double or drop it.
            return root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
        }

        public static String getUserDataPath()
        {
            return getRootPath() + "UserData.xml";
        }

        public static String getGamePath()
        {
            return getRootPath() + "Game" + Path.DirectorySeparatorChar;
        }

        public static String getGameFilePath(String gameId)
        {
            return getGamePath() + gameId + Path.DirectorySeparatorChar;
        }

        public static String getGameStartPath(String gameId, String gameName)
        {
            return getGameFilePath(gameId) + gameName + ".exe";
        }

        // 游戏启动时读取的启动参数
        public static String getGameConfigPath(String gameId)
        {
            return getGameFilePath(gameId) + "config.json";
        }

        public static String getImagePath(String gameId)
        {
            return getRootPath() + "Images" + Path.DirectorySeparatorChar + gameId + Path.DirectorySeparatorChar;
        }

        // 选游戏之前就要读取，所以与游戏无关
        public static String getPasswordPath(String gameId)
        {
            return getRootPath() + "password.json";
        }

        internal static String getLocalVersionPath(String gameId)
        {
            return getGameFilePath(gameId) + "version.json";
        }

        public static GameVersion getLocalGameVersion(String gameId)
        {
            try
            {
                // A missing file, unreadable JSON or a file containing null all give null, which
                // CheckDownload treats as not installed.
                return JsonConvert.DeserializeObject<GameVersion>(File.ReadAllText(getLocalVersionPath(gameId)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void saveGameConfig(JObject json)
        {
            // The target folder comes from the gameId field inside the JSON itself.
            SaveJson(getGameConfigPath((String)json["gameId"]), json);
        }

        public static void savePassword(JObject json)
        {
            // Overwrites the caller's JObject in place, so after the call json holds the protected
            // text, not the plain password.
            json["password"] = ProtectPassword((String)json["password"]);
            SaveJson(getPasswordPath((String)json["gameId"]), json);
        }

        private static void SaveJson(String path, JObject json)
        {
            DirectoryEx.CreateDirectoryForFile(path);
            File.WriteAllText(path, json.ToString());
        }

        // 密码只以当前用户的DPAPI加密形式写入文件
        public static String ProtectPassword(String password)
        {
            // Null becomes an empty string before protection; only the same Windows user can
            // unprotect the result.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        // 旧文件里的明文密码原样返回
        public static String UnprotectPassword(String text)
        {
            try
            {
                // Any failure returns the input unchanged: text that is not Base64, data protected
                // by another user or machine, and null, which comes back as null.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return text;
            }
        }

        public static void SaveAccount(String fileName, String account, String password)
        {
            // Writes two lines, the account and then the password as given, to the current user's
            // desktop, replacing any existing file.
            String path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fileName);
            File.WriteAllLines(path, new String[] { account, password });
        }

        public static String GetTimestamp()
        {
            // Seconds, not milliseconds, since the Unix epoch in UTC.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        }

        public static String Md5(String text, bool lower)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                // Two hex digits per byte of the 16-byte hash, so the result is always 32
                // characters.
                return String.Concat(hash.Select(b => b.ToString(lower ? "x2" : "X2")));
            }
        }

        // 值不编码：调用方用 Command.GetErrorStr 检查后按原文签名
        public static String BuildQuery(Dictionary<String, String> data)
        {
            // Pairs follow the dictionary's enumeration order and a null value becomes empty:
            // {a:1, b:null} gives "a=1&b=".
            return String.Join("&", data.Select(item => item.Key + "=" + (item.Value ?? "")));
        }

        public static JArray GetHttpJson(String text)
        {
            JToken json = JToken.Parse(text);
            // A single object or value is wrapped in a one-element array so callers can always
            // iterate; invalid JSON throws.
            return json as JArray ?? new JArray(json);
        }

        public static JObject ParseParam(String url)
        {
            JObject json = new JObject();
            // Without a '?', IndexOf gives -1 and the whole string is parsed as the query.
            String query = url.Substring(url.IndexOf('?') + 1);
            foreach (String pair in query.Split('&'))
            {
                int index = pair.IndexOf('=');
                // Pairs without '=' or with an empty name are skipped, '+' decodes to a space, and
                // a repeated name keeps its last value. For example, "x?a=1+2&b" gives {a:"1 2"}.
                if (index > 0) json[pair.Substring(0, index)] = Uri.UnescapeDataString(pair.Substring(index + 1).Replace('+', ' '));
            }
            return json;
        }

        // 游戏列表按协议以 Base64 传输
        public static String decodeServerInfo(String text)
        {
            // Surrounding whitespace is trimmed first; invalid Base64 throws FormatException to
            // the caller.
            return Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim()));
        }

        public static Boolean CheckPasswordFormat(String text)
        {
            // Needs at least one character, so an empty string fails, as does anything outside
            // ASCII letters and digits; null throws.
            return Regex.IsMatch(text, "^[0-9a-zA-Z]+$");
        }

        public static Boolean CheckRegistAccountFormat(String text)
        {
            // Same rule as the password check, but underscores are also allowed.
            return Regex.IsMatch(text, "^[0-9a-zA-Z_]+$");
        }

        public static String GetMacAddressByNetworkInformation(bool separated = true)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Takes the first adapter, in the order the system lists them, that is up, is not
                // loopback and reports an address; with several active adapters the result depends
                // on that order.
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                byte[] bytes = adapter.GetPhysicalAddress().GetAddressBytes();
                // Bytes 00 1A 2B give "00-1A-2B" with separators and "001A2B" without.
                if (bytes.Length > 0) return String.Join(separated ? "-" : "", bytes.Select(b => b.ToString("X2")));
            }
            return "";
        }

        public static String GetUUID()
        {
            String mac = GetMacAddressByNetworkInformation(false);
            // Lowercase MD5 of the unseparated MAC, or null when no adapter qualifies.
            return mac.Length > 0 ? Md5(mac, true) : null;
        }

        public static String[] getResolutionTable()
        {
            return new String[] { "800x600", "1024x768", "1280x720", "1366x768", "1600x900", "1920x1080" };
        }

        public static int GetDefaultResolutionIndex()
        {
            System.Drawing.Rectangle screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            String[] resolutionTable = getResolutionTable();
            for (int i = resolutionTable.Length - 1; i >= 0; i--)
            {
                String[] size = resolutionTable[i].Split('x');
                // Scans from the largest size down and returns a 1-based index. A 1600x900 screen
                // skips 1920x1080 and returns 5, which is index 4 plus one. When even 800x600 does
                // not fit, the loop ends and 1 is returned.
                if (int.Parse(size[0]) <= screen.Width && int.Parse(size[1]) <= screen.Height) return i + 1;
            }
            return 1;
        }

        public static String GetFileSize(long size)
        {
            if (size < 1024) return size + "B";
            // Thresholds are powers of 1024 with two decimals in the current culture: 1536 gives
            // "1.50KB", or "1,50KB" where a comma is the decimal separator.
            if (size < 1024 * 1024) return String.Format("{0:F2}KB", size / 1024.0);
            if (size < 1024 * 1024 * 1024) return String.Format("{0:F2}MB", size / 1024.0 / 1024);
            return String.Format("{0:F2}GB", size / 1024.0 / 1024 / 1024);
        }

        // 安装包名：游戏名_参数1_参数2.exe
        public static List<String> GetInstallParams(String name)
        {
            if (String.IsNullOrEmpty(name)) return new List<String>();
            // Drops any folder, the extension and the text before the first underscore:
            // "Game_a_b.exe" gives [a, b], and a name without underscores gives an empty list.
            return Path.GetFileNameWithoutExtension(name).Split('_').Skip(1).ToList();
        }

        public static void OpenUrl(String url)
        {
            // On .NET Framework, Process.Start with a URL opens it through the shell's default
            // handler.
            if (!String.IsNullOrEmpty(url)) Process.Start(url);
        }

        public static void reportData(String url, String content)
        {
            // Fire-and-forget: the POST runs on a pool thread and its result and error are
            // discarded.
            ThreadPool.QueueUserWorkItem(state =>
            {
                Boolean rst;
                String err;
                Command.HttpPost(url, Encoding.UTF8.GetBytes(content), out rst, out err);
            });
        }

        public static void SetWebBrowserFeatures(int version)
        {
            try
            {
                // CreateSubKey opens the key or creates it; any registry failure is ignored.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(browserEmulationKey))
                {
                    key.SetValue(AppDomain.CurrentDomain.FriendlyName, version * 1000, RegistryValueKind.DWord);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void BrowserEmulationSet()
        {
            try
            {
                int current;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(browserEmulationKey))
                {
                    // A missing value reads as 0, so the first run always writes one.
                    current = Convert.ToInt32(key.GetValue(AppDomain.CurrentDomain.FriendlyName, 0));
                }
                using (RegistryKey ie = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    // Takes the major part of svcVersion, e.g. 11 from "11.0.x". The stored value
                    // is only raised, never lowered, and a missing key or value throws into the
                    // empty catch.
                    int version = int.Parse(((String)ie.GetValue("svcVersion")).Split('.')[0]);
                    if (version * 1000 > current) SetWebBrowserFeatures(version);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
