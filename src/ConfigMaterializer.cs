/*
 * Writes two embedded files into the game folder, each checked against a fixed SHA-256 both before
 * and after writing. For each row, Apply confirms the resource's bytes, keeps the target inside
 * root and free of links, and skips or throws when the game directory is absent. It leaves a
 * matching existing file untouched; otherwise it writes through a flushed temp file and swaps that
 * into place.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace BeldaVel {
  internal static class ConfigMaterializer {
    /// <summary>
    /// Each row holds the resource name, the target relative to root with forward slashes, and the
    /// lowercase hex hash both the resource and the written file must have.
    /// </summary>
    internal static readonly string[][] Files = new string[][] {
      new string[] {"celestial.config.pak","Mir4Client/MirMobile/Content/Paks/zzz_Celestial_Config_P.pak","e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855"},
      new string[] {"celestial.google-services.json","Mir4Client/MirMobile/Content/additional/google-services.json","ca3d163bab055381827226140568f3bef7eaac187cebd76878e0b63e9e442356"}
    };
    internal static void Apply(string root, Action<string> trace, bool gameRequired) {
      foreach(var item in Files) {
        byte[] data; using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(item[0])){ if(s==null) throw new InvalidDataException("Embedded configuration missing: "+item[0]); using(var m=new MemoryStream()){ s.CopyTo(m); data=m.ToArray(); } }
        if(Sha(data)!=item[2]) throw new InvalidDataException("Embedded configuration corrupted: "+item[0]);
        string target=Path.GetFullPath(Path.Combine(root,item[1].Replace('/', Path.DirectorySeparatorChar))); if(!target.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Configuration escaped installation.");
        // Unlike the cleanup check, this walk continues past root up to the volume root.
        for(string cur=target; cur!=null; cur=Path.GetDirectoryName(cur)) if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Configuration paths cannot contain junctions or symlinks.");
        // When gameRequired is false, a missing game directory only traces and moves on to the
        // next row.
        string directory=Path.GetDirectoryName(target); if(!Directory.Exists(directory)){ if(gameRequired) throw new DirectoryNotFoundException("Game files are incomplete: "+item[1]); trace("config_skipped_game_not_installed "+item[1]); continue; }
        if(File.Exists(target) && Sha(File.ReadAllBytes(target))==item[2]) continue;
        // Writing to a sibling temp file and flushing to disk first means the target is only
        // swapped once the full content is on the volume. A file or link left at the temp name is
        // deleted first and CreateNew refuses one made since, so the write never follows a link.
        string temp=target+".celestial-tmp"; File.Delete(temp); using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ stream.Write(data,0,data.Length); stream.Flush(true); }
        // File.Replace swaps an existing target; a new target is simply moved into place.
        if(File.Exists(target)) File.Replace(temp,target,null); else File.Move(temp,target);
        // The file is read back from disk, so any difference from the embedded bytes surfaces as
        // an IOException.
        if(Sha(File.ReadAllBytes(target))!=item[2]) throw new IOException("Configuration verification failed: "+item[1]);
        trace("config_written "+item[1]);
      }
    }
    private static string Sha(byte[] data){ using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-","").ToLowerInvariant(); }
  }
}
