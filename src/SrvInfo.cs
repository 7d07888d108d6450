/*
 * Plain record describing one server: address, id, name, port, beta, state, urlsuffix and tag, all
 * held as strings, port included.
 */
using System;

namespace MuLauncher
{
    public class SrvInfo
    {
        public String srvip { get; set; }
        public String srvid { get; set; }
        public String srvname { get; set; }
        public String port { get; set; }
        public String beta { get; set; }
        public String state { get; set; }
        public String urlsuffix { get; set; }
        public String tag { get; set; }
    }
}
