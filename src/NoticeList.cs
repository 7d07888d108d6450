/*
 * JSON model for a notice list whose items each have a title and a URL.
 */
using System;
using System.Collections.Generic;

namespace MuLauncher
{
    public class NoticeData
    {
        public String title { get; set; }
        public String url { get; set; }
    }

    public class NoticeList
    {
        public IList<NoticeData> items { get; set; }
    }
}
