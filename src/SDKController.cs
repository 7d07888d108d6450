/*
 * Holds the signed-in user's session and routes account actions to a backend chosen by _sdkID. Id
 * 1 hands off to NorveFenSDK, while other ids use this class's own requests. Those requests share
 * one pattern: ServerController values (channel, the selected game's operid and gid, agent and
 * place ids) go through Utils.BuildQuery and Command.GetErrorStr may stop them. The whole query is
 * then MD5-signed with Define.secret_key and posted to Command.GetSDKUrl() plus an action name. A
 * status "0" reply fills the public session fields, which NorveFenSDK also writes and Logout
 * partly clears. Third-party login builds the outgoing URL here and later reads the result back
 * from a returned URL.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;

namespace MuLauncher
{
    public class SDKController
    {
        /// <summary>
        /// Built by the static initializer; Instance returns this field, so callers going through
        /// it share one session.
        /// </summary>
        private static SDKController instance = new SDKController();
        /// <summary>
        /// Define.SDK_ID selects the backend; 0 is treated as 1, so with SDK_ID 0 the NorveFenSDK
        /// paths run.
        /// </summary>
        private int _sdkID = (Define.SDK_ID == 0) ? 1 : Define.SDK_ID;
        private ServerController _serverInstance;
        /// <summary>
        /// Background JSON address; GetBgUrl adds a timestamp query to it, and bgVersion is
        /// returned unchanged by GetBgVersion.
        /// </summary>
        public String bgUrl = "https://www.launcher-host.example/game/wd2_bg.json";
        public String bgVersion = "v1";

        /// <summary>
        /// Public session fields. The login and registration requests and CheckThirdLoginParams
        /// fill them, and NorveFenSDK writes _account, _password, _token, _uid, _regTime and _fcm
        /// directly.
        /// </summary>
        public String _sessionid;
        public String _uid;
        public String _uname;
        public String _token;
        public String _account;
        public String _password;
        /// <summary>
        /// Boolean flag separate from the _realName string below: Logout sets it to false and
        /// CheckRealName returns it.
        /// </summary>
        public Boolean _realname;
        public String _openid;
        public String _nowTime;
        public String _regTime;

        /// <summary>
        /// Server-supplied strings. _realName takes the is_adult value, and _fcm is also set by
        /// NorveFenSDK.GetUserInfo and RequestBindCard.
        /// </summary>
        public String _realName;
        public String _age;
        public String _bindPhone;
        public String _fcm;

        /// <summary>
        /// Read by NorveFenSDK.RequestRegist to decide whether to send the captcha fields.
        /// </summary>
        public Boolean isPhoneRegist = false;

        /// <summary>
        /// Base address for the URLs GetQQLoginUrl and GetWXLoginUrl build when the SDK id is not
        /// 1.
        /// </summary>
        public String _thirdUrl = "https://www.launcher-host.example/api/web/authorization.php";
        /// <summary>
        /// Destination of the step reports sent by ReportData through Utils.reportData.
        /// </summary>
        private String actionStepsUrl = "http://log.game-stats.example/kingapi?action=MobileData";

        private enum THIRD_TYPE { QQ, WX };

        /// <summary>
        /// Caches the ServerController singleton that every request and URL builder here reads.
        /// </summary>
        public SDKController()
        {
            this._serverInstance = ServerController.Instance;
            if (_sdkID == 0) _sdkID = 1;
        }

        public static SDKController Instance
        {
            get
            {
                return SDKController.instance;
            }
        }
        /// <summary>
        /// Clears the session id, uid, uname, token, openid and the _realname flag, resets the
        /// selected game and saves registration time 0. _account, _password, _realName, _age,
        /// _bindPhone, _fcm, _nowTime and _regTime keep their values.
        /// </summary>
        public void Logout()
        {
            this._sessionid = "";
            this._uid = "";
            this._uname = "";
            this._token = "";
            this._realname = false;
            this._openid = "";
            this._serverInstance.ResetSelectGame();
            this._serverInstance.SaveRegTime(0);
        }

        /// <summary>
        /// A token counts only when it is non-null and non-empty.
        /// </summary>
        public Boolean CheckToken()
        {
            if(this._token != null && this._token.Length > 0) return true;
            return false;
        }

        /// <summary>
        /// Only id 1 can send a captcha; for other ids the call does nothing.
        /// </summary>
        public void GetPhoneCode(string phone) 
        {
            if (_sdkID == 1)
            {
                NorveFenSDK.Instance.GetPhoneCode(phone);
            }
        }

        /// <summary>
        /// For ids other than 1 the URL carries the app id, login_type qq, mtype 351, channel set
        /// to agent_id, from set to place_id and pid set to the device uuid. A null uuid is sent as
        /// an empty value.
        /// </summary>
        public String GetQQLoginUrl() {
            if (_sdkID == 1)
            {
                return NorveFenSDK.Instance.GetQQLoginUrl();
            }
            else
            {
                string strUUID = Utils.GetUUID();
                string uuid = (strUUID != null ? strUUID : "");
                string url = string.Format("{0}?appid={1}&login_type={2}&mtype={3}&channel={4}&from={5}&pid={6}",
                    _thirdUrl, "YOUR_APP_ID", "qq", "351", _serverInstance.agent_id, _serverInstance.place_id, uuid);
                return url;
            }
        }

        /// <summary>
        /// Uses CheckThirdLoginParams for every SDK id, including 1.
        /// </summary>
        public Boolean CheckQQLoginParams(String url)
        {
            return this.CheckThirdLoginParams(url);
        }

        /// <summary>
        /// Same as GetQQLoginUrl, except that login_type is wx.
        /// </summary>
        public String GetWXLoginUrl()
        {
            if (_sdkID == 1)
            {
                return NorveFenSDK.Instance.GetWXLoginUrl();
            }
            else
            {
                string strUUID = Utils.GetUUID();
                string uuid = (strUUID != null ? strUUID : "");
                string url = string.Format("{0}?appid={1}&login_type={2}&mtype={3}&channel={4}&from={5}&pid={6}",
                    _thirdUrl, "YOUR_APP_ID", "wx", "351", _serverInstance.agent_id, _serverInstance.place_id, uuid);
                return url;
            }
        }

        /// <summary>
        /// Id 1 uses NorveFenSDK's address. Ids other than 1 and 3 ask ServerController for the
        /// selected game's address, and id 3 reaches the final return and gets null.
        /// </summary>
        public String GetForgetUrl()
        {
            if (_sdkID == 1)
            {
                return NorveFenSDK.Instance.GetForgetUrl();
            }
            else if (_sdkID == 3)
            { 
                
            }
            else {
                return _serverInstance.GetFrogetUrl(_serverInstance._selectGame);
            }
            return null;
        }

        /// <summary>
        /// Id 3 returns false without a request. Every other id, 1 included, calls this class's
        /// RequestPlaceAccount rather than NorveFenSDK's.
        /// </summary>
        public Boolean GetPlaceAccount() 
        {
            if(_sdkID == 3)
            {

            }else{
                return this.RequestPlaceAccount();
            }
            return false;
        }
        /// <summary>
        /// Sends a step report: type, channel id, the MAC address as mobile, a fixed uname text,
        /// ServerController's own IP, the local game version (empty when none is loaded) and the
        /// computer name as model.
        /// </summary>
        public void ReportData(int type) {
            string mac = Utils.GetMacAddressByNetworkInformation(false);
            string cname =  System.Windows.Forms.SystemInformation.ComputerName;
            string version = _serverInstance._localGameVersion != null ? _serverInstance._localGameVersion.version : "";
            String strContent = 
                string.Format("type={0}&platform={1}&mobile={2}&uname={3}&ip={4}&version={5}&model={6}",
                type.ToString(), _serverInstance._channelId, mac, "登录器", _serverInstance._selfIp, version, cname);
            Utils.reportData(actionStepsUrl, strContent);
        }

        /// <summary>
        /// Only id 1 sends the NorveFenSDK device report; other ids do nothing.
        /// </summary>
        public void SDKReportData(String type) {
            if (_sdkID == 1)
            {
                NorveFenSDK.Instance.ReportData(type);
            }
        }

        /// <summary>
        /// Reads the boolean _realname, not the _realName string that the requests fill.
        /// </summary>
        public Boolean CheckRealName() {
            if (this._realname) return true;
            return false;
        }

        public void GoToRealName()
        {
        }

        /// <summary>
        /// Opens the selected game's agreement page only for ids other than 1 and 3; for those two
        /// ids nothing happens.
        /// </summary>
        public void GoAgreement()
        {
            if (_sdkID == 1)
            {

            }
            else if (_sdkID == 3)
            {
                return;
            }
            else {
                Utils.OpenUrl(_serverInstance.GetAgreementUrl(_serverInstance._selectGame));    
            }
        }


        public void SetInstallNameToken(String nameToken) {
        }

        /// <summary>
        /// Only id 1 can quick-register; other ids get false.
        /// </summary>
        public Boolean RequestQuickRegist(Window window, Delegate del)
        {
            if (_sdkID == 1)
            {
                return NorveFenSDK.Instance.RequestQuickRegist(window, del);
            }
            return false;
        }

        /// <summary>
        /// The gid follows the game currently selected in ServerController, so it changes when the
        /// selection does.
        /// </summary>
        public String GetGid()
        {
            //根据游戏不同
            return this._serverInstance.GetGid(this._serverInstance._selectGame);
        }

        /// <summary>
        /// Adds the current timestamp as v: timestamp T gives bgUrl + "?v=T". Each call then yields
        /// a new URL, and a cache keyed on the URL does not return an older copy.
        /// </summary>
        public string GetBgUrl() {
            return this.bgUrl + "?v=" + Utils.GetTimestamp();
        }

        public string GetBgVersion() {
            return bgVersion;
        }

        /// <summary>
        /// Registers with account and password from data. Id 1 hands off to NorveFenSDK. Other ids
        /// post to the reg action and, on status "0", copy the returned token, ids, is_adult, age,
        /// fcm and session id into the session fields.
        /// </summary>
        public bool RequestRegist(JObject data) {

            if (_sdkID == 1)
            {
                return NorveFenSDK.Instance.RequestRegist(data);
            }
            else {
                String account = (String)data.GetValue("account");
                String password = (String)data.GetValue("password");
                String phone = (String)data.GetValue("phone");//手机时有用
                String name = (String)data.GetValue("name");
                String idCard = (String)data.GetValue("idCard");
                String phoneCode = (String)data.GetValue("phoneCode");
                String serverId = (String)data.GetValue("serverId");

                var postData = new Dictionary<string, string>();
                postData.Add("platform", this._serverInstance._channelId);
                postData.Add("cpgameid", _serverInstance.GetOperid(_serverInstance._selectGame));
                postData.Add("subject", Command.GetSDKSubject());
                postData.Add("uname", account);
                postData.Add("pwd", password);
                string strGameID = this.GetGid();
                // Optional fields are added only when non-empty, so an empty gid, server id, agent
                // id or place id drops out of both the query and the sign.
                if (strGameID != null && strGameID.Length > 0)
                    postData.Add("game_id", this.GetGid());
                if(serverId != null && serverId.Length > 0)
                    postData.Add("server_id", serverId);
                if (this._serverInstance.agent_id != null && this._serverInstance.agent_id.Length > 0)
                    postData.Add("agent_id", this._serverInstance.agent_id);
                if (this._serverInstance.place_id != null && this._serverInstance.place_id.Length > 0)
                    postData.Add("place_id", this._serverInstance.place_id);
                // Real-name data goes out only when ServerController._needRealName is true; name
                // and idCard come from data.
                if (this._serverInstance._needRealName) { 
                    postData.Add("truename", name);
                    postData.Add("id_card", idCard);
                }
                if (this.needPhone())
                {
                    postData.Add("phone", phone);
                    postData.Add("phpsessid", this.GetPhoneSessionId());
                }
                string strUUID = Utils.GetUUID();
                if(strUUID != null && strUUID.Length > 0)postData.Add("uuid", strUUID);

                string httpContent = Utils.BuildQuery(postData);
                // GetErrorStr inspects the finished query. Any non-empty result stops the request
                // and is shown to the user before anything is signed or sent.
                string errStr = Command.GetErrorStr(httpContent);
                if (errStr != null && errStr.Length > 0)
                {
                    MessageBox.Show(errStr + "是特殊字符", "提示");
                    return false;
                }
                // The sign is the MD5 of the whole query text followed by Define.secret_key, so
                // every field added above is covered. For the query "uname=a&pwd=p" the hashed
                // text is "uname=a&pwd=p" plus the key, and the result goes on as a trailing sign
                // field.
                string sign = Utils.Md5(httpContent + Define.secret_key, true);
                httpContent = httpContent + "&sign=" + sign;
                byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
                try
                {
                    Boolean rst;
                    string err;
                    // The action name is appended to the base from Command.GetSDKUrl; login,
                    // bind_name and login_verify use the same base.
                    string url = Command.GetSDKUrl() + "reg";
                    Command.HttpPost(url, dataStream, out rst, out err);
                    if (rst)
                    {
                        JArray json = Utils.GetHttpJson(err);
                        String status = json[0]["status"].ToString();
                        if (status == "0")
                        {
                            // Value<string> gives null for a missing key, so an absent field
                            // leaves its session field null instead of throwing. A missing data
                            // object still throws and is caught below.
                            JObject uinfo = JObject.Parse(json[0]["data"].ToString());
                            this._account = account;
                            this._password = password;
                            this._token = uinfo.Value<string>("token");
                            this._uid = uinfo.Value<string>("uid");
                            this._uname = uinfo.Value<string>("uname");
                            this._openid = uinfo.Value<string>("openid");
                            this._realName = uinfo.Value<string>("is_adult");
                            this._age = uinfo.Value<string>("age");
                            this._fcm = uinfo.Value<string>("fcm");
                            this._sessionid = uinfo.Value<string>("sessionid");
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
        }

        /// <summary>
        /// Same request shape as RequestRegist without the real-name and phone fields, posted to
        /// the login action. Success also stores nowtime, reg_time and bindPhone.
        /// </summary>
        public bool RequestLogin(JObject data) {
            if (_sdkID == 1)
            {
                return NorveFenSDK.Instance.RequestLogin(data);
            }
            else
            {
                String account = (String)data.GetValue("account");
                String password = (String)data.GetValue("password");
                String serverId = (String)data.GetValue("serverId");

                var postData = new Dictionary<string, string>();
                postData.Add("platform", this._serverInstance._channelId);
                postData.Add("cpgameid", this._serverInstance.GetOperid(this._serverInstance._selectGame));
                postData.Add("subject", Command.GetSDKSubject());
                postData.Add("uname", account);
                postData.Add("pwd", password);

                string gid = this.GetGid();
                if (gid != null && gid.Length > 0)
                    postData.Add("game_id", this.GetGid());
                if (serverId != null && serverId.Length > 0)
                    postData.Add("server_id", serverId);
                if (this._serverInstance.agent_id != null && this._serverInstance.agent_id.Length > 0)
                    postData.Add("agent_id", this._serverInstance.agent_id);
                if (this._serverInstance.place_id != null && this._serverInstance.place_id.Length > 0)
                    postData.Add("place_id", this._serverInstance.place_id);

                string strUUID = Utils.GetUUID();
                if (strUUID != null && strUUID.Length > 0)
                    postData.Add("uuid", strUUID);

                string httpContent = Utils.BuildQuery(postData);
                string errStr = Command.GetErrorStr(httpContent);
                if (errStr != null && errStr.Length > 0)
                {
                    MessageBox.Show(errStr + "是特殊字符", "提示");
                    return false;
                }
                string sign = Utils.Md5(httpContent + Define.secret_key, true);
                httpContent = httpContent + "&sign=" + sign;
                byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
                try
                {
                    Boolean rst;
                    string err;
                    string url = Command.GetSDKUrl() + "login";
                    Command.HttpPost(url, dataStream, out rst, out err);
                    if (rst)
                    {
                        JArray json = Utils.GetHttpJson(err);
                        String status = json[0]["status"].ToString();
                        if (status == "0")
                        {
                            JObject uinfo = JObject.Parse(json[0]["data"].ToString());
                            this._account = account;
                            this._password = password;
                            this._token = uinfo.Value<string>("token");
                            this._uid = uinfo.Value<string>("uid");
                            this._uname = uinfo.Value<string>("uname");
                            this._openid = uinfo.Value<string>("openid");
                            // nowtime and reg_time are kept as server strings, not parsed.
                            this._nowTime = uinfo.Value<string>("nowtime");
                            this._regTime = uinfo.Value<string>("reg_time");
                            this._realName = uinfo.Value<string>("is_adult");
                            this._age = uinfo.Value<string>("age");
                            this._bindPhone = uinfo.Value<string>("bindPhone");
                            this._fcm = uinfo.Value<string>("fcm");
                            this._sessionid = uinfo.Value<string>("sessionid");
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
        }

        /// <summary>
        /// Sends truename and id_card for the userid and sessionid taken from data to the bind_name
        /// action, whatever the SDK id. Success updates only _fcm from the reply.
        /// </summary>
        public bool RequestBindCard(JObject data) 
        {
            String userid = (String)data.GetValue("userid");
            String truename = (String)data.GetValue("truename");
            String id_card = (String)data.GetValue("id_card");
            String sessionid = (String)data.GetValue("sessionid");

            var postData = new Dictionary<string, string>();
            postData.Add("platform", this._serverInstance._channelId);
            postData.Add("cpgameid", this._serverInstance.GetOperid(this._serverInstance._selectGame));
            postData.Add("subject", Command.GetSDKSubject());
            postData.Add("userid", userid);
            postData.Add("truename", truename);
            postData.Add("id_card", id_card);
            postData.Add("sessionid", sessionid);
            string strGameID = this.GetGid();
            if (strGameID != null && strGameID.Length > 0)
                postData.Add("game_id", this.GetGid());

            string httpContent = Utils.BuildQuery(postData);
            string errStr = Command.GetErrorStr(httpContent);
            if (errStr != null && errStr.Length > 0)
            {
                MessageBox.Show(errStr + "是特殊字符", "提示");
                return false;
            }
            string sign = Utils.Md5(httpContent + Define.secret_key, true);
            httpContent = httpContent + "&sign=" + sign;
            byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
            try
            {
                Boolean rst;
                string err;
                string url = Command.GetSDKUrl() + "bind_name";
                Command.HttpPost(url, dataStream, out rst, out err);
                if (rst)
                {
                    JArray json = Utils.GetHttpJson(err);
                    String status = json[0]["status"].ToString();
                    if (status == "0")
                    {
                        JObject uinfo = JObject.Parse(json[0]["data"].ToString());
                        this._fcm = uinfo.Value<string>("fcm");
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
        /// Phone fields are wanted only for id 1, and then exactly when
        /// ServerController._needRealName is true.
        /// </summary>
        public Boolean needPhone() {
            if (_sdkID == 1)
            {
                return _serverInstance._needRealName;
            }
            return false;
        }

        /// <summary>
        /// Id 1 returns the phone session id held by NorveFenSDK; other ids get null.
        /// </summary>
        public String GetPhoneSessionId() {
            if (_sdkID == 1)
            {
                return NorveFenSDK.Instance._phoneSessionid;
            }
            return null;
        }
        /// <summary>
        /// Reads a third-party login result from a returned URL. Only code "200" counts as success,
        /// and that fills uid, openid, uname (from username), token, is_adult, age, bindPhone,
        /// sessionid and fcm.
        /// </summary>
        public bool CheckThirdLoginParams(string url)
        {
            try
            {
                if (url == null || url.Length < 1) return false;
                if (url.IndexOf("code=") < 0) return false;
                // When code= is not already preceded by &, every code= gets an & in front so that
                // ParseParam sees it as its own parameter: "cb?code=200&uid=7" becomes
                // "cb?&code=200&uid=7".
                if (url.IndexOf("&code=") < 0) url = url.Replace("code=", "&code=");
                JObject json = Utils.ParseParam(url);

                // A null or empty parameter set is treated as a failed login.
                if (json == null || json.Count < 1) return false;
                String code = (String)json.GetValue("code");
                if (code != null && code == "200")
                {
                    this._uid = json.Value<string>("uid");
                    this._openid = json.Value<string>("openid");
                    this._uname = json.Value<string>("username");
                    this._token = json.Value<string>("token");
                    this._realName = json.Value<string>("is_adult");
                    this._age = json.Value<string>("age");
                    this._bindPhone = json.Value<string>("bindPhone");
                    this._sessionid = json.Value<string>("sessionid");
                    this._fcm = json.Value<string>("fcm");
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "提示");
                return false;
            }
        }

        /// <summary>
        /// Posts the channel, selected game, agent and place ids to the login_verify action. On
        /// status "0" it stores the returned username and password as _account and _password.
        /// </summary>
        public Boolean RequestPlaceAccount() { 
            var postData = new Dictionary<string, string>();
            postData.Add("platform", this._serverInstance._channelId);
            postData.Add("cpgameid", _serverInstance.GetOperid(_serverInstance._selectGame));
            postData.Add("subject", Command.GetSDKSubject());
            string strGameID = this.GetGid();
            if (strGameID != null && strGameID.Length > 0)
                postData.Add("game_id", this.GetGid());
            if (this._serverInstance.agent_id != null && this._serverInstance.agent_id.Length > 0)
                postData.Add("agent_id", this._serverInstance.agent_id);
            if (this._serverInstance.place_id != null && this._serverInstance.place_id.Length > 0)
                postData.Add("place_id", this._serverInstance.place_id);

            string httpContent = Utils.BuildQuery(postData);
            string errStr = Command.GetErrorStr(httpContent);
            // Every failure path in this method returns false without a message, unlike the other
            // requests.
            if (errStr != null && errStr.Length > 0)
            {
                return false;
            }
            string sign = Utils.Md5(httpContent + Define.secret_key, true);
            httpContent = httpContent + "&sign=" + sign;
            byte[] dataStream = System.Text.Encoding.UTF8.GetBytes(httpContent);
            try
            {
                Boolean rst;
                string err;
                string url = Command.GetSDKUrl() + "login_verify";
                Command.HttpPost(url, dataStream, out rst, out err);
                if (rst)
                {
                    JArray json = Utils.GetHttpJson(err);
                    String status = json[0]["status"].ToString();
                    if (status == "0")
                    {
                        JObject uinfo = JObject.Parse(json[0]["data"].ToString());
                        this._account = uinfo.Value<string>("username");
                        this._password = uinfo.Value<string>("password");
                        return true;
                    }
                    else return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Id 1 gives NorveFenSDK's token-login address; other ids get null.
        /// </summary>
        public String GetfcmUrl() {
            if (_sdkID == 1)
            {
                return NorveFenSDK.Instance.GetfcmUrl();
            }
            return null;
        }

    }
}
