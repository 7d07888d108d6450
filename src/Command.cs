/*
 * Wraps the launcher's network, file and process work in static helpers. The blocking calls
 * (HttpGet, HttpPost, RequestJson) return strings or parsed objects. The thread-pool variants
 * report back through callbacks; the download and unzip helpers run theirs on the given window's
 * dispatcher. DownloadHttpFile passes its completed delegate the same archive path, game path and
 * game id that UnzipFile takes first. RequestRoleInfo and checkMultiGameModData do not return
 * their results; they write them into the ServerController singleton.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MuLauncher
{
    public class Command
    {
        /// <summary>
        /// Signature that HttpAsyncRequest calls back with. The first argument is always null
        /// there. The status is 200 on success, or the HTTP status on failure, or 0 when no
        /// response arrived.
        /// </summary>
        public delegate void AsyRequetCallback(object asyObj, string respStr, int statusCode, WebException webEx);

        public static String GetSDKUrl()
        {
            return "http://www.launcher-host.example/sdk/";
        }

        public static String GetSDKSubject()
        {
            return "YOUR_SUBJECT";
        }

        /// <summary>
        /// Reports through out parameters instead of throwing. On success rst is true and err holds
        /// the response body; on any exception rst is false and err holds the exception message.
        /// </summary>
        public static void HttpPost(String url, byte[] data, out bool rst, out String err)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // A null data array throws here and lands in the catch as an ordinary failure.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                err = ReadResponse(request);
                rst = true;
            }
            catch (Exception e)
            {
                err = e.Message;
                rst = false;
            }
        }

        public static void HttpAsyncRequest(String url, String method, AsyRequetCallback callback)
        {
            // The request and the callback both run on a pool thread, not the UI thread, so a
            // callback that touches WPF controls must dispatch itself.
            ThreadPool.QueueUserWorkItem(state =>
            {
                String respStr;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = method;
                    respStr = ReadResponse(request);
                }
                catch (Exception e)
                {
                    // Other exceptions are wrapped so the callback always receives a WebException;
                    // the wrapper has no Response, which gives status 0.
                    WebException webEx = e as WebException ?? new WebException(e.Message, e);
                    HttpWebResponse response = webEx.Response as HttpWebResponse;
                    callback(null, "", response != null ? (int)response.StatusCode : 0, webEx);
                    return;
                }
                // Called outside the try, so an exception thrown by the callback itself is not
                // reported back as a failed request.
                callback(null, respStr, 200, null);
            });
        }

        /// <summary>
        /// Blocks until the whole body is read and always decodes it as UTF-8, whatever charset the
        /// response declares; error statuses surface as a WebException from GetResponse.
        /// </summary>
        private static String ReadResponse(WebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        internal static String HttpGet(String url)
        {
            return ReadResponse(WebRequest.Create(url));
        }

        // 返回文本中的特殊字符（每个只列一次）
        public static String GetErrorStr(String text)
        {
            // Letters and digits pass, and so do the characters &=_-.@:/; Unicode letters such as
            // CJK characters also count as letters. For example, "a b!c !" gives " !".
            StringBuilder err = new StringBuilder();
            foreach (char c in text)
            {
                if (!char.IsLetterOrDigit(c) && "&=_-.@:/".IndexOf(c) < 0 && err.ToString().IndexOf(c) < 0) err.Append(c);
            }
            return err.ToString();
        }

        // 服务器版本比本地新时返回 true，版本号按点分段逐段比较数字
        public static Boolean CheckUpdate(String local, String server)
        {
            // A missing version on either side never counts as an update.
            if (String.IsNullOrEmpty(local) || String.IsNullOrEmpty(server)) return false;
            String[] localParts = local.Split('.');
            String[] serverParts = server.Split('.');
            // The shorter version is padded with zeros, so "1.2" equals "1.2.0", and "1.10" is
            // newer than "1.9" because 10 > 9.
            for (int i = 0; i < Math.Max(localParts.Length, serverParts.Length); i++)
            {
                long localValue = VersionPart(localParts, i);
                long serverValue = VersionPart(serverParts, i);
                // The first differing segment decides: local 1.2.3 against server 1.3 stops at
                // index 1 with 3 > 2 and returns true.
                if (localValue != serverValue) return serverValue > localValue;
            }
            return false;
        }

        private static long VersionPart(String[] parts, int index)
        {
            long value;
            // Gives 0 past the end of the array and for segments that long.TryParse rejects, such
            // as "3a" or an empty one.
            return index < parts.Length && long.TryParse(parts[index], out value) ? value : 0;
        }

        public static Boolean CheckDownload(String gameId)
        {
            // True when version.json is missing, unreadable or holds null, because
            // getLocalGameVersion returns null in each case.
            return Utils.getLocalGameVersion(gameId) == null;
        }

        public static void WriteLocalVersion(String gameId)
        {
            String path = Utils.getLocalVersionPath(gameId);
            DirectoryEx.CreateDirectoryForFile(path);
            // Stores the server's current version as the local one. A null _gameVersion is written
            // as the JSON literal null, which later reads back as no version, so CheckDownload
            // stays true.
            File.WriteAllText(path, JsonConvert.SerializeObject(ServerController.Instance._gameVersion));
        }

        public static ImageList RequestImage(String url)
        {
            return RequestJson<ImageList>(url);
        }

        public static NoticeList RequestNotice(String url)
        {
            return RequestJson<NoticeList>(url);
        }

        private static T RequestJson<T>(String url) where T : class
        {
            // An empty URL and any network or JSON failure both give null, so callers must
            // null-check rather than catch.
            if (String.IsNullOrEmpty(url)) return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(HttpGet(url));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void DownloadImage(String url, String path, Image img, Window window)
        {
            // Any failure is swallowed and img keeps its old Source. Only the Source assignment is
            // dispatched, because the control belongs to the window's thread.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(url, path);
                    }
                    // The bitmap is loaded from the saved file; new Uri(path) needs an absolute
                    // path, and a relative one throws into the silent catch.
                    window.Dispatcher.Invoke(new Action(() => img.Source = new BitmapImage(new Uri(path))));
                }
                catch (Exception)
                {
                }
            });
        }

        public static void DownloadHttpFile(String url, bool firstInstall, String filePath, String gamePath, String gameId, Window window,
            Delegate begin, Delegate progress, Delegate completed)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // Streams into filePath in 64 KB chunks, replacing any existing file.
                    using (WebResponse response = WebRequest.Create(url).GetResponse())
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(filePath, FileMode.Create))
                    {
                        // begin receives the total length, which is -1 when the server sends no
                        // Content-Length.
                        window.Dispatcher.Invoke(begin, response.ContentLength);
                        byte[] buffer = new byte[64 * 1024];
                        long size = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            size += read;
                            // progress receives the running byte total, not the chunk size; Invoke
                            // is synchronous, so each chunk waits for the UI handler to finish.
                            window.Dispatcher.Invoke(progress, size);
                        }
                    }
                    // Runs only after the using blocks have closed the file, so completed can
                    // reopen it. On error only a message box appears and completed is not called.
                    window.Dispatcher.Invoke(completed, filePath, gamePath, gameId);
                }
                catch (Exception e)
                {
                    window.Dispatcher.Invoke(new Action(() => MessageBox.Show(e.Message, "下载失败")));
                }
            });
        }

        public static void UnzipFile(String filePath, String gamePath, String gameId, Window window, Delegate done)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // Entries with an empty Name are directory entries, whose FullName ends in a
                    // slash, so for them only the folder is created.
                    using (ZipArchive zip = ZipFile.OpenRead(filePath))
                    {
                        foreach (ZipArchiveEntry entry in zip.Entries)
                        {
                            String path = Path.Combine(gamePath, entry.FullName);
                            if (entry.Name.Length < 1)
                            {
                                DirectoryEx.CreateDirectory(path);
                                continue;
                            }
                            // Parent folders are created first because an archive need not list
                            // its directory entries; ExtractToFile overwrites existing files.
                            DirectoryEx.CreateDirectoryForFile(path);
                            entry.ExtractToFile(path, true);
                        }
                    }
                    // The archive is deleted only after every entry has extracted; on failure it
                    // stays and done is not invoked.
                    File.Delete(filePath);
                    window.Dispatcher.Invoke(done, gameId);
                }
                catch (Exception e)
                {
                    window.Dispatcher.Invoke(new Action(() => MessageBox.Show(e.Message, "解压失败")));
                }
            });
        }

        public static void StartProcess(String path, String[] args)
        {
            // Null arguments are dropped and the rest are joined with single spaces without
            // quoting, so an argument that contains a space reaches the process as several
            // arguments.
            ProcessStartInfo info = new ProcessStartInfo(path, String.Join(" ", args.Where(arg => arg != null)));
            // Runs the program from its own folder rather than from the launcher's.
            info.WorkingDirectory = Path.GetDirectoryName(path);
            Process.Start(info);
        }

        // 整包下载前先改名旧字体，系统占用着旧字体时新包也能写入
        public static void RenameFontFile(String gameId)
        {
            String path = Utils.getGameFilePath(gameId);
            if (!Directory.Exists(path)) return;
            foreach (String pattern in new String[] { "*.ttf", "*.ttc" })
            {
                // Searches all subfolders, so every .ttf and .ttc file under the game folder is
                // renamed.
                foreach (String file in Directory.GetFiles(path, pattern, SearchOption.AllDirectories))
                {
                    // An earlier backup is removed first because File.Move fails when the
                    // destination exists; File.Delete does nothing when there is no backup.
                    File.Delete(file + ".bak");
                    File.Move(file, file + ".bak");
                }
            }
        }

        public static void RequestRoleInfo(String url)
        {
            if (String.IsNullOrEmpty(url)) return;
            try
            {
                // The server's answer must have status "0" for data.srvid to become the selected
                // server. Any failure, including a missing field, leaves the selection unchanged.
                JObject json = JObject.Parse(HttpGet(url + "?uid=" + SDKController.Instance._uid + "&gid=" + SDKController.Instance.GetGid()));
                if (json["status"].ToString() == "0") ServerController.Instance._selectServerId = json["data"]["srvid"].ToString();
            }
            catch (Exception)
            {
            }
        }

        public static void checkMultiGameModData()
        {
            ServerController server = ServerController.Instance;
            try
            {
                // The response is Base64 text, decoded before JSON parsing. The cached list is
                // replaced only when resVer differs, so refetching the same version keeps the
                // existing objects.
                ModelList modelList = JsonConvert.DeserializeObject<ModelList>(Utils.decodeServerInfo(HttpGet(server.GetModelURL())));
                if (modelList != null && modelList.resVer != server._modResVer)
                {
                    server._modelList = modelList;
                    server._modResVer = modelList.resVer;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
