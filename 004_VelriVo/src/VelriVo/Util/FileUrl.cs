namespace VelriVo.Util
{
    /// <summary>
    /// One phone file as the host describes it; the names bind the host's JSON.
    /// </summary>
    public class FileUrl
    {
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>The path below the dragged folder, e.g. "DCIM/a.jpg"; the name is used when empty.</summary>
        public string relativePath { get; set; }
        public long size { get; set; }
        public bool isfolder { get; set; }
        /// <summary>Milliseconds since 1970-01-01 UTC; 0 when unknown.</summary>
        public long changeTime { get; set; }
    }
}
