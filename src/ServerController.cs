/*
 * Holds shared launcher state in one process-wide instance and answers per-game lookups from the
 * cached model list. Most getters find the game's ModelData by id and return one of its fields.
 * They give an empty string, never null, when the list, the game or the field is missing, so they
 * return empty until checkMultiGameModData has filled _modelList and _modResVer. GetRoleInfoUrl
 * also fetches the server list and records the client IP and whitelist status as side effects.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MuLauncher
{
    public class ServerController
    {
        /// <summary>
        /// Created once when the type is first used; Instance always returns this same object.
        /// </summary>
        private static ServerController instance = new ServerController();

        public String _selectGame = "";
        public String place_id = "";
        public String agent_id = "";
        public String _channelId = "1";
        public String _selectServerId = "";
        public String _url_modInfo = "http://www.launcher-host.example/game/modlist.json";
        public String _selfIp;
        public String _modResVer;
        public ModelList _modelList;
        public GameVersion _gameVersion;
        public GameVersion _localGameVersion;
        public Boolean _needRealName;
        public Boolean _isOpenFcm;
        public Boolean _isNetbar;
        public Boolean _isWhiteIp;
        public int _retryModTims;
        public int _resolutionIndex;
        public int _regTime;

        public static ServerController Instance
        {
            get
            {
                return ServerController.instance;
            }
        }

        public String GetModelURL()
        {
            // The Unix-seconds value changes every second, so repeated fetches use different URLs.
            return this._url_modInfo + "?v=" + Utils.GetTimestamp();
        }

        public ModelData GetModelDataByGame(String id)
        {
            // Returns the first entry whose id matches exactly, case-sensitively. Returns null
            // when nothing is loaded or no id matches.
            if (this._modelList == null || this._modelList.modData == null) return null;
            foreach (ModelData data in this._modelList.modData)
            {
                if (data.id == id) return data;
            }
            return null;
        }

        private String GetModelValue(String id, Func<ModelData, String> value)
        {
            ModelData data = this.GetModelDataByGame(id);
            // Maps both a missing game and a null field to an empty string.
            return data != null ? value(data) ?? "" : "";
        }

        // XML 元素名不能以数字开头
        public String GetXmlName(String id)
        {
            return "Game" + id;
        }

        public String GetGameName(String id)
        {
            return this.GetModelValue(id, data => data.gameName);
        }

        public String GetOperid(String id)
        {
            return this.GetModelValue(id, data => data.operid);
        }

        public String GetGid(String id)
        {
            return this.GetModelValue(id, data => data.gid);
        }

        public String GetImageURL(String id)
        {
            return this.GetModelValue(id, data => data.imageURL);
        }

        public String GetNoticeURL(String id)
        {
            return this.GetModelValue(id, data => data.noticeRUL);
        }

        public String GetAgreementUrl(String id)
        {
            return this.GetModelValue(id, data => data.agreement);
        }

        public String GetFrogetUrl(String id)
        {
            return this.GetModelValue(id, data => data.pwd);
        }

        public void RefreshRealName(String id)
        {
            // Only the exact string "1" turns real-name on; anything else, including a missing
            // game, turns it off.
            this._needRealName = this.GetModelValue(id, data => data.realName) == "1";
        }

        public String GetGameVersion(String id)
        {
            // The id only gates the result: every game with an update URL gets the same shared
            // _modResVer, and any other game gets "".
            if (this.GetUpdateUrl(id).Length < 1 || this._modResVer == null) return "";
            return this._modResVer;
        }

        public String GetGameUrl(String id)
        {
            return this.GetModelValue(id, data => data.winURL);
        }

        public String GetUpdateUrl(String id)
        {
            return this.GetModelValue(id, data => data.gameDataURL);
        }

        public String GetUpdatePath(String id)
        {
            // The temporary archive sits directly in the Game folder; for example, id 5 gives
            // <root>Game\5_update.zip.tmp on Windows.
            return Utils.getGamePath() + id + "_update.zip.tmp";
        }

        public Boolean CheckGameUpdate(String id)
        {
            GameVersion local = Utils.getLocalGameVersion(id);
            // False when either version is missing, so a game without version.json never reports
            // an update; CheckDownload covers that case.
            return local != null && this._gameVersion != null && Command.CheckUpdate(local.version, this._gameVersion.version);
        }

        // 只清除上次登录选的服务器，游戏列表只有一个游戏，_selectGame 保留
        public void ResetSelectGame()
        {
            this._selectServerId = "";
        }

        public void SaveRegTime(int time)
        {
            this._regTime = time;
        }

        public String GetRoleInfoUrl()
        {
            // Uses the game held in _selectGame rather than an argument.
            String srvlist = this.GetModelValue(this._selectGame, data => data.srvlist);
            if (srvlist.Length < 1) return "";
            try
            {
                // Makes two blocking requests: the server list, then the clientIPUrl it names. The
                // trimmed body of the second becomes _selfIp and is looked up in the whitelist.
                SrvList list = JsonConvert.DeserializeObject<SrvList>(Command.HttpGet(srvlist));
                if (list == null || list.custom == null) return "";
                this._selfIp = Command.HttpGet(list.custom.Value<String>("clientIPUrl")).Trim();
                this._isWhiteIp = list.whitelist != null && list.whitelist.Contains(this._selfIp);
                // A null custom block, a missing roleinfoUrl or any exception along the way all
                // give an empty URL.
                return list.custom.Value<String>("roleinfoUrl") ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
