/*
 * JSON model for an image list whose items each carry a flash_url.
 */
using System;
using System.Collections.Generic;

namespace MuLauncher
{
    public class ImageData
    {
        public String flash_url { get; set; }
    }

    public class ImageList
    {
        public IList<ImageData> items { get; set; }
    }
}
