/*
 * Compile-time constants shared across the launcher: an SDK id and a key.
 */
using System;

namespace MuLauncher
{
    public class Define
    {
        public const int SDK_ID = 1;
        public const String secret_key = "YOUR_SECRET_KEY";
    }
}
