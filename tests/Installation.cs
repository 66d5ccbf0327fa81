using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BeldaVel.Tests {
  /// <summary>
  /// A temporary launcher package, a release key of its own and a downloader that serves from
  /// Served, or throws WebException while Offline.
  /// </summary>
  internal sealed class Installation : IDisposable {
    internal const string Prefix="https://localhost/updates/";
    internal readonly string Root=Path.Combine(Path.GetTempPath(),"galrador-"+Guid.NewGuid().ToString("N"));
    internal readonly Dictionary<string,byte[]> Served=new Dictionary<string,byte[]>();
    internal readonly List<string> Log=new List<string>();
    internal bool Offline;
    readonly RSACryptoServiceProvider key=new RSACryptoServiceProvider(2048);
    internal Installation() { Write("Mir4Launcher/Mir4Launcher.exe","launcher"); }
    public void Dispose() { key.Dispose(); Directory.Delete(Root,true); }
    internal string PathOf(string relative) { return Path.Combine(Root,relative.Replace('/',Path.DirectorySeparatorChar)); }
    internal void Write(string relative,string text) { Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative))); File.WriteAllText(PathOf(relative),text); }
    internal Engine Engine(int requiredFormat=1) {
      return new Engine(Root,Prefix,"live",key.ToXmlString(false),(url,maximum)=>{ if(Offline) throw new WebException("offline"); return Served[url]; },requiredFormat) { Log=Log.Add };
    }
    /// <summary>The paths a release of this format must list, from the engine's own sets.</summary>
    internal static IEnumerable<string> Paths(int format) { return (HashSet<string>)typeof(Engine).GetField(format==2?"StaticAllowed":"Allowed",BindingFlags.NonPublic|BindingFlags.Static).GetValue(null); }
    /// <summary>A release with every path of its format, each file's text being its path and the content tag; the blobs are served.</summary>
    internal Release Release(long revision,string content="1",int format=1,int days=30) {
      var files=Paths(format).Select(p=>{ byte[] data=Encoding.UTF8.GetBytes(p+" "+content); string sha=global::BeldaVel.Engine.Hash(data); Served[Prefix+"blobs/"+sha]=data; return new Entry { path=p, sha256=sha, size=data.Length }; });
      return new Release { format=format, channel="live", revision=revision, launcherVersion=7, expiresUtc=DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-ddTHH:mm:ssZ",System.Globalization.CultureInfo.InvariantCulture), files=files.ToArray() };
    }
    internal string Sign(Release release) {
      byte[] payload=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release)), signature=key.SignData(payload,CryptoConfig.MapNameToOID("SHA256"));
      return new JavaScriptSerializer().Serialize(new SignedEnvelope { payload=Convert.ToBase64String(payload), signature=Convert.ToBase64String(signature) });
    }
    /// <summary>Serves the signed release as components.json.</summary>
    internal void Publish(Release release) { Served[Prefix+"components.json"]=Encoding.UTF8.GetBytes(Sign(release)); }
  }
}
