/*
 * Plain data holder for one game entry: string ids, a server-list value, a set of URL strings,
 * gid, pwd, agreement and gameDataURL, plus the integer openday. It has no logic of its own.
 * ModelList groups these entries in its modData list, and values enter only through the property
 * setters.
 */
using System;

namespace MuLauncher
{
    public class ModelData
    {
        public String id { get; set; }
        public String name { get; set; }
        public String gameName { get; set; }
        public String srvlist { get; set; }
        public String operid { get; set; }
        public String winURL { get; set; }
        public String imageURL { get; set; }
        public String imageURL2 { get; set; }
        public String noticeRUL { get; set; }
        public String noticeMoreURL { get; set; }
        public String homeURL { get; set; }
        public String rechargeURL { get; set; }
        public String strategyURL { get; set; }
        public String helpURL { get; set; }
        public String realName { get; set; }
        public String giftUrl { get; set; }
        public String register { get; set; }
        public String gid { get; set; }
        public String pwd { get; set; }
        public String agreement { get; set; }
        public int openday { get; set; }
        public String gameDataURL { get; set; }
    }
}
