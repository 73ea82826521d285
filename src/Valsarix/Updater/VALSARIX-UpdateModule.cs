/*
 * Data contracts describing an update feed. UpdateFeed carries a schema number, a "discord" string
 * and a list of UpdateInfo entries. Each entry gives one tool's id, version, download URL,
 * SHA-256, size and notes. Both computed properties are derived from the Version and Url strings
 * on each access.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;

namespace Valsarix.Updater
{
    [DataContract]
    public class UpdateInfo
    {
        [DataMember(Name = "id")]       public string Id       = "";
        [DataMember(Name = "name")]     public string Name     = "";
        [DataMember(Name = "type")]     public string Type     = "app";
        [DataMember(Name = "version")]  public string Version  = "0.0.0";
        [DataMember(Name = "released")] public string Released = "";
        [DataMember(Name = "url")]      public string Url      = "";
        [DataMember(Name = "sha256")]   public string Sha256   = "";
        [DataMember(Name = "size")]     public long   Size     = 0;
        [DataMember(Name = "exe")]      public string Exe      = "";
        [DataMember(Name = "notes")]    public string Notes    = "";
        [DataMember(Name = "changelog")] public string Changelog = "";
        /// <summary>
        /// Re-parses the Version string through DirtyUpdate.ParseVersion on every read, with
        /// nothing cached.
        /// </summary>
        public Version Parsed { get { return DirtyUpdate.ParseVersion(Version); } }
        /// <summary>The file name at the end of Url, which a download is saved under.</summary>
        public string FileName { get { return System.IO.Path.GetFileName(new Uri(Url).LocalPath); } }
    }

    [DataContract]
    public class UpdateFeed
    {
        /// <summary>
        /// The schema number is carried with the feed for whatever code reads it.
        /// </summary>
        [DataMember(Name = "schema")]  public int        Schema;
        [DataMember(Name = "discord")] public string     Discord = "";
        /// <summary>
        /// Each entry describes one tool, and one feed can list several.
        /// </summary>
        [DataMember(Name = "tools")]   public List<UpdateInfo> Tools = new List<UpdateInfo>();
    }
}
