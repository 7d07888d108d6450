/*
 * JSON shape of a version record: a single version string, used locally and from the server.
 */
using System;

namespace MuLauncher
{
    public class GameVersion
    {
        public String version { get; set; }
    }
}
