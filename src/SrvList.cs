/*
 * Data records for a server list. SrvList holds SrvInfo entries, SrvGroup entries, whitelist and
 * referArr string lists, and an unparsed JObject in custom. SrvGroup pairs a name with a tag, and
 * Costom groups three URL strings. None of them has behavior.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MuLauncher
{
    public class SrvGroup
    {
        public String name { get; set; }
        public String tag { get; set; }
    }

    public class Costom
    {
        public String clientIPUrl { get; set; }
        public String announceUrl { get; set; }
        public String roleinfoUrl { get; set; }
    }

    public class SrvList
    {
        public String refer { get; set; }
        public IList<SrvInfo> serverData { get; set; }
        public IList<SrvGroup> serverGroup { get; set; }
        public List<String> whitelist { get; set; }
        public List<String> referArr { get; set; }
        public JObject custom { get; set; }

    }
}
