/*
 * Removes leftover files from a game installation and tidies the updater's own working folder.
 * Load reads the embedded JSON list, and Run then works through it in order: hash-checked
 * deletions first, then moves into dated quarantine folders, then purging of old quarantine days.
 * After that it removes finished or stale staging folders, old completion journals and an empty
 * launcher cache. Every listed path must pass Allowed before it is touched, and counts and freed
 * bytes are reported in one closing trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BeldaVel {
  /// <summary>
  /// A file is deleted only when its current lowercase hex hash is one of sha256; in condicao the
  /// code reads the "componente_ok" value as a relative path, and for the uninstall key only its
  /// presence counts.
  /// </summary>
  public sealed class CleanupItem { public string path; public string[] sha256; public string acao; public string motivo; public Dictionary<string,object> condicao; }
  public sealed class CleanupQuarantine { public string path; public string motivo; }
  /// <summary>
  /// quarentena_dias and staging_dias are raised to at least 1 where used, and protegidos entries
  /// are added as extra path prefixes after SempreProtegidos.
  /// </summary>
  public sealed class CleanupList { public int versao; public CleanupItem[] itens; public CleanupQuarantine[] quarentena; public int quarentena_dias; public int staging_dias; public string[] protegidos; }
  public static class Cleanup {
    /// <summary>
    /// Prefixes are matched case-insensitively against the relative path exactly as written in the
    /// list, so they use forward slashes.
    /// </summary>
    private static readonly string[] SempreProtegidos=new string[] {
      "Mir4Client/MirMobile/SaveData/", "userdata/"
    };
    /// <summary>
    /// JavaScriptSerializer fills the public fields by JSON name; a missing resource throws
    /// InvalidDataException rather than yielding an empty list.
    /// </summary>
    public static CleanupList Load() {
      using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("celestial.cleanup.json")) {
        if(s==null) throw new InvalidDataException("Embedded cleanup list missing."); using(var r=new StreamReader(s)) return new JavaScriptSerializer().Deserialize<CleanupList>(r.ReadToEnd());
      }
    }
    public static void Run(string installation, CleanupList list, Release release, DateTime nowUtc, Action<string> trace) {
      // The trailing separator is trimmed so Inside can append exactly one when building its
      // prefix.
      string root=Path.GetFullPath(installation).TrimEnd(Path.DirectorySeparatorChar);
      // Any path that belongs to the release is off limits to cleanup; two release entries with
      // the same path, ignoring case, make ToDictionary throw.
      var catalog=release.files.ToDictionary(f=>f.path,f=>f.sha256,StringComparer.OrdinalIgnoreCase);
      // With no entry assembly this stays empty, so no item can match it.
      string current=Assembly.GetEntryAssembly()!=null?Path.GetFullPath(Assembly.GetEntryAssembly().Location):"";
      string[] protected_=SempreProtegidos.Concat(list.protegidos ?? new string[0]).ToArray();
      int deleted=0, skipped=0, quarantined=0; long recovered=0;
      foreach(var item in list.itens ?? new CleanupItem[0]) {
        // Paths that fail Allowed or no longer exist are passed over silently and are not counted
        // as skipped.
        string full; if(!Allowed(root,item.path,protected_,catalog,out full) || !File.Exists(full)) continue;
        if(String.Equals(full,current,StringComparison.OrdinalIgnoreCase)){ skipped++; trace("cleanup_skip_running "+item.path); continue; }
        // The size is read before deletion so recovered can count the bytes freed.
        long bytes=new FileInfo(full).Length; string actualSha;
        // Sha opens with FileShare.ReadWrite, so an IOException here means the file could not be
        // read at all, and it is counted as locked.
        try { actualSha=Sha(full); } catch(IOException) { skipped++; trace("cleanup_skip_locked "+item.path); continue; }
        // The comparison is exact, so list hashes must be lowercase hex without separators to
        // match Sha's output.
        if(item.sha256==null || !item.sha256.Contains(actualSha)){ skipped++; trace("cleanup_skip_sha "+item.path); continue; }
        if(!ConditionOk(root,item,catalog,trace)){ skipped++; continue; }
        if(TryDelete(full,trace,item.path)){ deleted++; recovered+=bytes; trace("cleanup_deleted "+item.path+" "+actualSha.Substring(0,12)+" "+bytes); } else skipped++;
      }
      string package=Path.Combine(root,".celestial-updates"), dateText=nowUtc.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture);
      foreach(var item in list.quarentena ?? new CleanupQuarantine[0]) {
        string full; if(!Allowed(root,item.path,protected_,catalog,out full) || !File.Exists(full)) continue;
        // The quarantined copy keeps its relative path under quarantine/<day>/, and a target that
        // would resolve outside root is dropped.
        string target=Path.Combine(package,"quarantine",dateText,item.path.Replace('/',Path.DirectorySeparatorChar)); if(!Inside(root,target)) continue;
        // When the same path is quarantined twice on one day, a 32-character GUID suffix keeps the
        // earlier copy from being overwritten.
        try { Directory.CreateDirectory(Path.GetDirectoryName(target)); if(File.Exists(target)) target+="."+Guid.NewGuid().ToString("N"); File.Move(full,target); quarantined++; trace("cleanup_quarantined "+item.path); }
        catch(IOException) { skipped++; trace("cleanup_skip_locked "+item.path); }
        catch(UnauthorizedAccessException) { skipped++; trace("cleanup_skip_denied "+item.path); }
      }
      string quarantineRoot=Path.Combine(package,"quarantine");
      if(Directory.Exists(quarantineRoot) && !Reparse(quarantineRoot)) foreach(var dir in Directory.GetDirectories(quarantineRoot)) {
        // Only day folders whose names parse as yyyyMMdd are considered, read as UTC midnight; any
        // other folder under quarantine is left alone.
        DateTime day; if(!DateTime.TryParseExact(Path.GetFileName(dir),"yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out day)) continue;
        // With quarentena_dias 7, a day folder is purged once nowUtc is at least 7 days past its
        // midnight; 0 or a negative value behaves as 1.
        if((nowUtc-day).TotalDays>=Math.Max(1,list.quarentena_dias) && DeleteTree(dir)) trace("cleanup_quarantine_purged "+Path.GetFileName(dir));
      }
      if(Directory.Exists(package) && !Reparse(package)) {
        string pendingFile=Path.Combine(package,"pending.json"), pendingText=File.Exists(pendingFile)?File.ReadAllText(pendingFile):"";
        foreach(var tracked in Directory.GetDirectories(package)) {
          string name=Path.GetFileName(tracked); Guid id;
          // Only folders named as 32-digit GUIDs are candidates, and one whose name appears
          // anywhere in the raw pending.json text is kept.
          if(!Guid.TryParseExact(name,"N",out id) || pendingText.Contains(name)) continue;
          bool terminal=File.Exists(Path.Combine(package,"completed-"+name+".json"));
          bool expired=(nowUtc-Directory.GetLastWriteTimeUtc(tracked)).TotalDays>=Math.Max(1,list.staging_dias);
          // A staging folder goes when its completed journal exists or when it has not been
          // written for staging_dias days.
          if(!terminal && !expired) continue;
          // The size is measured before deletion; DirSize gives 0 if enumeration fails, so
          // recovered can undercount.
          long bytes=DirSize(tracked);
          if(DeleteTree(tracked)) { recovered+=bytes; trace("cleanup_staging_removed "+name+" "+bytes); }
        }
        // Journals age out on their own clock, so a journal can be removed here after its staging
        // folder was already deleted above.
        foreach(var journal in Directory.GetFiles(package,"completed-*.json"))
          if((nowUtc-File.GetLastWriteTimeUtc(journal)).TotalDays>=Math.Max(1,list.staging_dias) && TryDelete(journal,trace,Path.GetFileName(journal))) trace("cleanup_journal_removed "+Path.GetFileName(journal));
        string previous=Path.Combine(package,"accepted.json.previous");
        if(File.Exists(previous)) TryDelete(previous,trace,"accepted.json.previous");
      }
      string launcherCache=Path.Combine(root,"Mir4Launcher","cache");
      // The cache folder is removed only when it is empty, and an IOException from a race with new
      // content is ignored.
      if(Directory.Exists(launcherCache) && !Reparse(launcherCache) && !Directory.EnumerateFileSystemEntries(launcherCache).Any())
        try { Directory.Delete(launcherCache); } catch(IOException) {}
      trace("cleanup_done deleted="+deleted+" quarantined="+quarantined+" skipped="+skipped+" bytes="+recovered);
    }
    /// <summary>
    /// Rejects empty, parent-relative, drive-qualified and rooted paths, release files and
    /// protected prefixes. It then requires the resolved path to stay inside root with no symlink
    /// or junction on the way down, and returns the full path through path only when every check
    /// passes.
    /// </summary>
    private static bool Allowed(string root,string relative,string[] protected_,Dictionary<string,string> catalog,out string path) {
      path=null;
      if(String.IsNullOrEmpty(relative) || relative.Contains("..") || relative.Contains(":") || relative.StartsWith("/")) return false;
      if(catalog.ContainsKey(relative)) return false;
      foreach(var p in protected_) if(relative.StartsWith(p,StringComparison.OrdinalIgnoreCase)) return false;
      string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
      if(!Inside(root,full)) return false;
      // The walk runs from the target up to and including root, since root's length still meets
      // the bound, and checks only entries that exist.
      for(string current=full; current!=null && current.Length>=root.Length; current=Path.GetDirectoryName(current)) if((File.Exists(current)||Directory.Exists(current)) && Reparse(current)) return false;
      path=full; return true;
    }
    /// <summary>
    /// Appending the separator stops a sibling folder such as root plus "2" from passing as inside
    /// root.
    /// </summary>
    private static bool Inside(string root,string full){ return Path.GetFullPath(full).StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase); }
    private static bool Reparse(string path){ return (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0; }
    /// <summary>
    /// "componente_ok" requires the named file to exist and hash to the release catalog's value; a
    /// non-string value or a path missing from the catalog also fails the condition.
    /// </summary>
    private static bool ConditionOk(string root,CleanupItem item,Dictionary<string,string> catalog,Action<string> trace) {
      if(item.condicao==null) return true;
      object value;
      if(item.condicao.TryGetValue("componente_ok", out value)) {
        var rel=value as string;
        string expected;
        string file=rel==null?null:Path.Combine(root,rel.Replace('/',Path.DirectorySeparatorChar));
        if(rel==null || !catalog.TryGetValue(rel,out expected) || !File.Exists(file) || Sha(file)!=expected) { trace("cleanup_skip_condition "+item.path); return false; }
      }
      if(item.condicao.ContainsKey("sem_registro_de_desinstalacao_na_pasta") && UninstallPointsTo(root)) { trace("cleanup_skip_uninstall_registered "+item.path); return false; }
      return true;
    }
    /// <summary>
    /// Scans uninstall entries in both user and machine hives, in the native and WOW6432Node views.
    /// It returns true when InstallLocation, UninstallString or DisplayIcon contains root as a
    /// case-insensitive substring. A SecurityException skips the rest of that key path.
    /// </summary>
    private static bool UninstallPointsTo(string root) {
      foreach(var hive in new[]{Microsoft.Win32.Registry.CurrentUser,Microsoft.Win32.Registry.LocalMachine})
        foreach(var path in new[]{@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"}) {
          try { using(var parent=hive.OpenSubKey(path)) { if(parent==null) continue; foreach(var name in parent.GetSubKeyNames()) using(var k=parent.OpenSubKey(name)) {
            if(k==null) continue; foreach(var value in new[]{"InstallLocation","UninstallString","DisplayIcon"}) { var text=k.GetValue(value) as string; if(text!=null && text.IndexOf(root,StringComparison.OrdinalIgnoreCase)>=0) return true; }
          }}} catch(System.Security.SecurityException) {}
        }
      return false;
    }
    /// <summary>
    /// Setting Normal first clears a read-only flag, which would otherwise make File.Delete throw
    /// UnauthorizedAccessException.
    /// </summary>
    private static bool TryDelete(string path,Action<string> trace,string label) { try { File.SetAttributes(path,FileAttributes.Normal); File.Delete(path); return true; } catch(IOException) { trace("cleanup_skip_locked "+label); return false; } catch(UnauthorizedAccessException) { trace("cleanup_skip_denied "+label); return false; } }
    /// <summary>
    /// The tree is refused if it or any descendant is a reparse point, so the recursive delete
    /// never follows a link out. A false result can still follow a partial deletion.
    /// </summary>
    private static bool DeleteTree(string dir) { try { if(Reparse(dir) || Directory.EnumerateFileSystemEntries(dir,"*",SearchOption.AllDirectories).Any(Reparse)) return false; foreach(var file in Directory.EnumerateFiles(dir,"*",SearchOption.AllDirectories)) File.SetAttributes(file,FileAttributes.Normal); Directory.Delete(dir,true); return true; } catch(IOException){return false;} catch(UnauthorizedAccessException){return false;} }
    private static long DirSize(string dir){ try{return Directory.EnumerateFiles(dir,"*",SearchOption.AllDirectories).Sum(f=>new FileInfo(f).Length);}catch(IOException){return 0;} }
    /// <summary>
    /// Returns lowercase hex with no dashes, the same form the cleanup list and release catalog are
    /// compared in.
    /// </summary>
    private static string Sha(string path){ using(var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)) using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
  }
}
