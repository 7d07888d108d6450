// Stand-in for the launcher's servers, which can't be reached from here: the launcher host (game list,
// images, notices, server list, role info, client and update packages), the SDK API, the NorveFen account
// site and the statistics service. It answers any host by path, so a proxy pointing at it takes the
// launcher's http calls; with an https port, a hosts file pointing the hosts at it takes the https ones too. Its data is in data/; accounts, SMS codes and reports are kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly String dataPath;
        private readonly JArray accounts;
        private readonly Dictionary<String, String> smsCodes = new Dictionary<String, String>();
        private readonly Random random = new Random();

        // what the statistics services received: the path and the posted fields
        public readonly List<KeyValuePair<String, NameValueCollection>> Reports = new List<KeyValuePair<String, NameValueCollection>>();

        public Server(String dataPath)
        {
            this.dataPath = dataPath;
            this.accounts = JArray.Parse(File.ReadAllText(Path.Combine(dataPath, "accounts.json")));
        }

        // httpsPort > 0 also serves https there, with the certificate bound to that port: on Windows by
        // netsh http add sslcert, under Mono ~/.config/.mono/httplistener/<httpsPort>.cer and .pvk
        public void Start(int port, int httpsPort = 0)
        {
            listener.Prefixes.Add("http://*:" + port + "/");
            if (httpsPort > 0) listener.Prefixes.Add("https://*:" + httpsPort + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.Abort();
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            NameValueCollection form = HttpUtility.ParseQueryString(request.Url.Query);
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                form.Add(HttpUtility.ParseQueryString(reader.ReadToEnd(), Encoding.UTF8));
            }
            String path = request.Url.AbsolutePath;
            String file = Path.Combine(dataPath, path.StartsWith("/game/") ? path.Substring("/game/".Length) : "");
            byte[] reply;
            switch (path)
            {
                case "/game/modlist.json":
                    reply = Encoding.UTF8.GetBytes(Convert.ToBase64String(File.ReadAllBytes(file)));
                    break;
                case "/game/client.zip":
                case "/game/update.zip":
                    reply = Zip(Path.Combine(dataPath, Path.GetFileNameWithoutExtension(path)));
                    break;
                case "/game/ip":
                    reply = Encoding.UTF8.GetBytes(request.RemoteEndPoint.Address.ToString());
                    break;
                case "/game/roleinfo":
                    reply = Json(RoleInfo(form["uid"]));
                    break;
                case "/sdk/login_verify":
                    reply = Json(LoginVerify(form["place_id"]));
                    break;
                case "/pureclient/register.php":
                    reply = Json(Register(form));
                    break;
                case "/pureclient/send_captcha.php":
                    reply = Json(SendCaptcha(form["login_account"]));
                    break;
                case "/pureclient/login.php":
                    reply = Json(Login(form["username"], form["password"]));
                    break;
                case "/api/getUserInfo.php":
                    reply = Json(FindAccount("username", form["username"]) == null ? Status(1, "账号不存在")
                        : new JObject { { "status", 0 }, { "data", new JObject { { "is_real_auth", "0" } } } });
                    break;
                case "/getpass.php":
                case "/pureclient/token_login.php":
                    context.Response.ContentType = "text/html; charset=utf-8";
                    reply = File.ReadAllBytes(Path.Combine(dataPath, Path.GetFileNameWithoutExtension(path) + ".html"));
                    break;
                case "/api/tj.php":
                case "/kingapi":
                    lock (Reports)
                    {
                        Reports.Add(new KeyValuePair<String, NameValueCollection>(path, form));
                    }
                    reply = Json(Status(0, "ok"));
                    break;
                default:
                    if (!File.Exists(file))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        return;
                    }
                    reply = File.ReadAllBytes(file);
                    break;
            }
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        private static byte[] Json(JObject json)
        {
            return Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
        }

        private static JObject Status(int status, String msg)
        {
            return new JObject { { "status", status }, { "msg", msg } };
        }

        private static byte[] Zip(String folder)
        {
            String zip = Path.GetTempFileName();
            File.Delete(zip);
            ZipFile.CreateFromDirectory(folder, zip);
            byte[] bytes = File.ReadAllBytes(zip);
            File.Delete(zip);
            return bytes;
        }

        private JObject FindAccount(String field, String value)
        {
            return accounts.Children<JObject>().FirstOrDefault(account => value != null && (String)account[field] == value);
        }

        // the newest open server of the list, for an account that exists
        private JObject RoleInfo(String uid)
        {
            if (FindAccount("username", uid) == null) return Status(1, "没有角色");
            JObject list = JObject.Parse(File.ReadAllText(Path.Combine(dataPath, "srvlist.json")));
            JToken server = list["serverData"].Where(item => (String)item["state"] == "1").OrderBy(item => int.Parse((String)item["srvid"])).Last();
            return new JObject { { "status", 0 }, { "data", new JObject { { "srvid", server["srvid"] } } } };
        }

        private JObject LoginVerify(String placeId)
        {
            JObject account = FindAccount("place", placeId);
            if (account == null) return Status(1, "没有账号");
            return new JObject { { "status", 0 }, { "data", new JObject { { "username", account["username"] }, { "password", account["password"] } } } };
        }

        private JObject Register(NameValueCollection form)
        {
            String name = form["login_account"];
            String code;
            if (String.IsNullOrEmpty(name) || FindAccount("username", name) != null) return Status(1, "账号已存在");
            if (form["password"] != form["password1"]) return Status(1, "两次输入的密码不一样");
            if (form["cellphone"] == "1" && (!smsCodes.TryGetValue(name, out code) || code != form["captcha"])) return Status(1, "短信验证码错误");
            accounts.Add(new JObject
            {
                { "username", name },
                { "password", form["password"] },
                { "place", form["referer"] },
                { "register_time", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() }
            });
            return Status(0, "注册成功");
        }

        private JObject SendCaptcha(String phone)
        {
            String code = random.Next(0, 1000000).ToString("D6");
            smsCodes[phone] = code;
            Console.WriteLine("SMS code for {0}: {1}", phone, code);
            return Status(0, "验证码已发送");
        }

        private JObject Login(String name, String password)
        {
            JObject account = FindAccount("username", name);
            if (account == null || (String)account["password"] != password) return Status(1, "账号或密码错误");
            JObject json = Status(0, "登录成功");
            json["jwt_token"] = Guid.NewGuid().ToString("N");
            json["username"] = name;
            json["register_time"] = account["register_time"];
            return json;
        }
    }
}
