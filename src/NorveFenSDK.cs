/*
 * Handles account work when the SDK id is 1: registration, phone captcha, login, user-info lookup
 * and a device report. Each request is a form post. Fields go into a dictionary and
 * Utils.BuildQuery turns them into a query. An MD5 sign over a fixed run of values plus a key is
 * added, and the UTF-8 bytes are posted through Command.HttpPost. Results land in the shared
 * SDKController singleton (account, password, token, uid, registration time, fcm), and
 * ServerController supplies the referer. Failures end in a message box and a false return, except
 * in the device report, which ignores them.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MuLauncher
{
    class NorveFenSDK
    {
        /// <summary>
        /// Built once by the static initializer; Instance returns this field, so callers going
        /// through Instance share one object and its state.
        /// </summary>
        private static NorveFenSDK instance = new NorveFenSDK();
        private SDKController _SDKController;
        private ServerController _serverInstance;
        private String _token { get; set; }
        private String _userName { get; set; }

        /// <summary>
        /// Read by SDKController.GetPhoneSessionId when the SDK id is 1.
        /// </summary>
        public String _phoneSessionid { get; set; }

        public static NorveFenSDK Instance
        {
            get
            {
                return NorveFenSDK.instance;
            }
        }

        /// <summary>
        /// Appended to the signed text of the register, phone-captcha and login requests; the
        /// user-info request signs with real_key instead.
        /// </summary>
        private string secret_key = "YOUR_SECRET_KEY";
        private string real_key = "YOUR_REAL_KEY";
        /// <summary>
        /// Sent as gameid, gid or game, and part of the signed text of every request here except
        /// the user-info lookup, which uses neither.
        /// </summary>
        public string game_id = "YOUR_GAME_ID";

        private string forgetUrl = "http://www.account-site.example/getpass.php";
        public string registUrl = "https://www.account-site.example/pureclient/register.php";
        private string phoneUrl = " https://www.account-site.example/pureclient/send_captcha.php";
        private string loginUrl = " https://www.account-site.example/pureclient/login.php";
        public string reportUrl = "http://www.account-site.example/api/tj.php";
        private string userInfoUrl= " https://www.account-site.example/api/getUserInfo.php";

        /// <summary>
        /// Caches the two singletons, so every request reads the same ServerController referer and
        /// fills the same SDKController session.
        /// </summary>
        public NorveFenSDK() {
            this._serverInstance = ServerController.Instance;
            this._SDKController = SDKController.Instance;
        }

        public string GetForgetUrl() {
            return forgetUrl;
        }

        /// <summary>
        /// Registers an account from the account, password, passwordAffirm and phoneCode keys of
        /// data. On status "0" it stores account and password in SDKController and returns true;
        /// otherwise it shows the server message or error text and returns false.
        /// </summary>
        public Boolean RequestRegist(JObject data)
        {
            String timestamp = Utils.GetTimestamp();
            String account = (String)data.GetValue("account");
            String password = (String)data.GetValue("password");
            String passwordAffirm = (String)data.GetValue("passwordAffirm");
            String name = (String)data.GetValue("name");//手机时无有
            String idCard = (String)data.GetValue("idCard");//手机时无有
            String phoneCode = (String)data.GetValue("phoneCode");


            // Dictionary order does not affect the sign, which is built below from explicit values
            // rather than from the query.
            var postData = new Dictionary<string, string>();
            postData.Add("do", "register");
            postData.Add("gameid", game_id);
            postData.Add("login_account", account);
            postData.Add("password", password);
            postData.Add("password1", passwordAffirm);
            postData.Add("timestamp", timestamp);
            // The sign covers only these five values plus the key, in this order. For game id "G",
            // account "a", password "p", confirmation "p" and timestamp "T" the hashed text is
            // "registerGappT" followed by secret_key. The cellphone, captcha and referer fields
            // are outside it.
            string prestr = "register" + game_id + account + password + passwordAffirm + timestamp;
            string sign = Utils.Md5(prestr + secret_key, true);
            // Phone sign-up, chosen by SDKController.isPhoneRegist, adds cellphone=1 and the
            // captcha taken from data.
            if (this._SDKController.isPhoneRegist) {
                postData.Add("cellphone", "1");
                postData.Add("captcha", phoneCode);
            }
            postData.Add("register", "1");
            postData.Add("is_ajax", "1");
            postData.Add("return_json", "2");

            string httpContent = Utils.BuildQuery(postData);
            // Sign and referer are appended after BuildQuery rather than placed in the dictionary;
            // the referer is ServerController.place_id.
            httpContent = httpContent + "&sign=" + sign;
            httpContent = httpContent + "&referer=" + _serverInstance.place_id;
            byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
            try
            {
                Boolean rst;
                string err;
                // The code treats err as the response text when rst is true and as the message to
                // show when rst is false.
                Command.HttpPost(registUrl, dataStream, out rst, out err);
                if (rst)
                {
                    // Only the first array element is read. An empty array, or a missing status or
                    // msg key, throws here and is caught below, ending in a message box and false.
                    JArray json = Utils.GetHttpJson(err);
                    String status = json[0]["status"].ToString();
                    if (status == "0")
                    {
                        this._SDKController._account = account;
                        this._SDKController._password = password;
                        return true;
                    }
                    else
                    {
                        String errMsg = String.Format("错误 {0}", json[0]["msg"].ToString());
                        MessageBox.Show(errMsg, "提示");
                        return false;
                    }

                }
                else
                {
                    MessageBox.Show(err, "提示");
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "提示");
                return false;
            }
        }
        /// <summary>
        /// Asks the service to send a captcha to phone. It returns true only for status "0", and
        /// the server's message is shown for both success and failure.
        /// </summary>
        public bool GetPhoneCode(string phone) {
            String timestamp = Utils.GetTimestamp();
            var postData = new Dictionary<string, string>();
            postData.Add("do", "register");
            postData.Add("gameid", game_id);
            postData.Add("login_account", phone);
            postData.Add("cellphone", "1");
            postData.Add("send_captcha", "sent");
            postData.Add("timestamp", timestamp);
            // "1sent" matches the cellphone value 1 and the send_captcha value sent written
            // together. For game id "G", phone "P" and timestamp "T" the hashed text is
            // "registerGP1sentT" followed by secret_key.
            string prestr = "register" + game_id + phone + "1sent" + timestamp;
            string sign = Utils.Md5(prestr + secret_key, true);
            postData.Add("is_ajax", "1");

            string httpContent = Utils.BuildQuery(postData);
            // No referer is sent with this request, unlike RequestRegist.
            httpContent = httpContent + "&sign=" + sign;
            byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
            try
            {
                Boolean rst;
                string err;
                Command.HttpPost(phoneUrl, dataStream, out rst, out err);
                if (rst)
                {
                    JArray json = Utils.GetHttpJson(err);
                    String status = json[0]["status"].ToString();
                    if (status == "0")
                    {
                        String succMsg = String.Format(json[0]["msg"].ToString());
                        MessageBox.Show(succMsg, "提示");
                        return true;
                    }
                    else
                    {
                        String errMsg = String.Format("错误：{0}", json[0]["msg"].ToString());
                        MessageBox.Show(errMsg, "提示");
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show(err, "提示");
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "提示");
                return false;
            }
        }

        /// <summary>
        /// Logs in with account and password from data. On status "0" it fills SDKController with
        /// the account, fcm (through GetUserInfo), password, token, uid and registration time, and
        /// returns true.
        /// </summary>
        public Boolean RequestLogin(JObject data)
        {
            String account = (String)data.GetValue("account");
            String password = (String)data.GetValue("password");
            String serverId = (String)data.GetValue("serverId");
            String timestamp = Utils.GetTimestamp();
            String referer = _serverInstance.place_id;

            var postData = new Dictionary<string, string>();
            postData.Add("do", "login");
            postData.Add("gid", game_id);
            postData.Add("return_json", "2");
            postData.Add("username", account);
            postData.Add("password", password);
            postData.Add("user_token", "1");
            postData.Add("timestamp", timestamp);
            // Here the referer is an ordinary form field, so it is in the query and also in the
            // signed text below.
            postData.Add("referer", referer);

            string httpContent = Utils.BuildQuery(postData);
            // The signed values run in a fixed order, with the literal "12" between password and
            // referer. For game id "G", account "a", password "p", referer "R" and timestamp "T"
            // the text is "loginGap12RT" plus secret_key.
            string prestr = "login" + game_id + account + password + "12" + referer + timestamp;
            string sign = Utils.Md5(prestr + secret_key, true);
            httpContent = httpContent + "&sign=" + sign;
            byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
            try
            {
                Boolean rst;
                string err;
                Command.HttpPost(loginUrl, dataStream, out rst, out err);
                if (rst)
                {
                    JArray json = Utils.GetHttpJson(err);
                    String status = json[0]["status"].ToString();
                    if (status == "0")
                    {
                        // _account must be set before GetUserInfo, which reads it. GetUserInfo's
                        // result is ignored, so a failed lookup shows its own message while the
                        // login still returns true.
                        this._SDKController._account = account;
                        GetUserInfo();
                        this._SDKController._password = password;
                        this._SDKController._token = json[0]["jwt_token"].ToString();
                        // uid comes from the response's username field and the token from
                        // jwt_token; GetfcmUrl later builds its address from that token.
                        this._SDKController._uid = json[0]["username"].ToString();
                        this._SDKController._regTime = json[0]["register_time"].ToString();
                        return true;
                    }
                    else
                    {
                        String errMsg = String.Format("错误 {0}", json[0]["msg"].ToString());
                        MessageBox.Show(errMsg, "提示");
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show(err, "提示");
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "提示");
                return false;
            }
        }

        /// <summary>
        /// Posts a device record to reportUrl: game, referer, a device id from Utils.GetUUID and
        /// the timestamp.
        /// </summary>
        public void ReportData(String type)
        {
            String timestamp = Utils.GetTimestamp();
            string uuid = Utils.GetUUID();
            string pre = "YOUR_REPORT_KEY";
            String referer = _serverInstance.place_id;

            // This sign puts the report key first and passes false to Utils.Md5, unlike the other
            // requests. For game id "G", uuid "U", referer "R" and time "T" it hashes the key
            // followed by "GURT".
            string sign = Utils.Md5(pre +  game_id + uuid + referer + timestamp, false);

            var postData = new Dictionary<string, string>();
            postData.Add("do", "device_data");
            postData.Add("referer", referer);
            postData.Add("game", game_id);
            postData.Add("union", "1");
            postData.Add("platform", "1");
            postData.Add("time", timestamp);
            postData.Add("device_imei", uuid);
            // Here sign is an ordinary dictionary field instead of being appended after
            // BuildQuery.
            postData.Add("sign", sign);
            
            string httpContent = Utils.BuildQuery(postData);
            byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
            try
            {
                Boolean rst;
                string err;
                // The outcome is discarded and any exception from the post is swallowed, so a
                // failed report shows nothing to the user.
                Command.HttpPost(this.reportUrl, dataStream, out rst, out err);
            }
            catch(Exception) { 
            
            }
        }

        /// <summary>
        /// When SDKController's token is not the empty string, returns the token-login address
        /// carrying that token and a URL-encoded return address; an empty token gives an empty
        /// string.
        /// </summary>
        public String GetfcmUrl() {
            if (this._SDKController._token != "")
            {
                String url = "https://www.account-site.example/pureclient/token_login.php? jwt_token=" + this._SDKController._token + "&gourl=http%3A%2F%2Fwww.account-site.example%2Fusers%2Fusers_index.php";
                return url;
            }
            else return "";
        }

        /// <summary>
        /// Looks up the current account and stores the is_real_auth value from the reply's data
        /// object in SDKController._fcm.
        /// </summary>
        public Boolean GetUserInfo() {
            String account = this._SDKController._account;
            String timestamp = Utils.GetTimestamp();
            // Unlike the other requests, the key sits at the end of the signed text and no game id
            // is involved: account "a" with timestamp "T" hashes "aT" followed by real_key.
            string prestr = account + timestamp + real_key;
            string sign = Utils.Md5(prestr , true);

            var postData = new Dictionary<string, string>();
            postData.Add("username", account);
            postData.Add("timestamp", timestamp);
            postData.Add("sign", sign);
            string httpContent = Utils.BuildQuery(postData);

            byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
            try
            {
                Boolean rst;
                string err;
                Command.HttpPost(this.userInfoUrl, dataStream, out rst, out err);
                if (rst)
                {
                    JArray json = Utils.GetHttpJson(err);
                    String status = json[0]["status"].ToString();
                    if (status == "0")
                    {
                        // data is parsed again from its string form, so it must be a JSON object.
                        // A missing data or is_real_auth key throws and ends in the catch below.
                        JObject data = JObject.Parse(json[0]["data"].ToString());
                        this._SDKController._fcm = data["is_real_auth"].ToString();
                        return true;
                    }
                    else
                    {
                        String errMsg = String.Format("错误 {0}", json[0]["msg"].ToString());
                        MessageBox.Show(errMsg, "提示");
                        return false;
                    }
                }
                else
                {
                    MessageBox.Show(err, "提示");
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "提示");
                return false;
            }
        }

        public Boolean CheckPhoneCode(string phoneCode, string sessionid) { 
            return false;
        }
        public String GetQQLoginUrl() {
            return "";
        }
        public Boolean CheckQQLoginParams(String url) {
            return false;
        }
        public String GetWXLoginUrl() {
            return "";
        }
        public Boolean RequestPlaceAccount() {
            return false;
        }
        public Boolean RequestQuickRegist(Window window, Delegate del) {
            return false;
        }
    }

}
