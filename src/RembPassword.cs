/*
 * JSON shape of a remembered login: game id, account, password and remember flag, all stored as
 * text.
 */
using System;

namespace MuLauncher
{
    public class RembPassword
    {
        public String gameId { get; set; }
        public String account { get; set; }
        public String password { get; set; }
        public String IsRemember { get; set; }
    }
}
