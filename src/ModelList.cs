/*
 * Top-level record pairing version strings, refer, urlsuffix and the version URL with the list of
 * ModelData game entries in modData. It has no behavior.
 */
using System;
using System.Collections.Generic;

namespace MuLauncher
{
    public class ModelList
    {
        public String resVer { get; set; }
        public String refer { get; set; }
        public String urlsuffix { get; set; }
        public String currVersion { get; set; }
        public String reviewVersion { get; set; }
        public String VersionURL { get; set; }
        public IList<ModelData> modData { get; set; }
        public String GetRegtimeUrl { get; set; }
    }
}
