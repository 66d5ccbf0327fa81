using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BeldaVel.Tests {
  /// <summary>The update rules, through Engine with its own key and an in-memory downloader.</summary>
  public class EngineTests {
    const string Launcher="Mir4Launcher/reg_redirect.dll", LauncherIni="Mir4Launcher/mir4_redirect.ini", Client="Mir4Client/MirMobile/Binaries/Win64/gmesdk.dll";
    static readonly JavaScriptSerializer Json=new JavaScriptSerializer();

    [Fact]
    public void VerifyRefusesTamperedExpiredIncompatibleAndIncompleteManifests() {
      using(var install=new Installation()) {
        var engine=install.Engine();
        Func<Action<Release>,string> signed=change=>{ var release=install.Release(1); change(release); return install.Sign(release); };
        var tampered=Json.Deserialize<SignedEnvelope>(signed(r=>{}));
        tampered.payload=Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(install.Release(2))));
        Assert.Throws<InvalidDataException>(()=>engine.Verify(Json.Serialize(tampered),false));
        tampered=Json.Deserialize<SignedEnvelope>(signed(r=>{}));
        byte[] signature=Convert.FromBase64String(tampered.signature); signature[0]^=1; tampered.signature=Convert.ToBase64String(signature);
        Assert.Throws<InvalidDataException>(()=>engine.Verify(Json.Serialize(tampered),false));
        string expired=install.Sign(install.Release(1,days:-1));
        Assert.Throws<InvalidDataException>(()=>engine.Verify(expired,false));
        Assert.Equal(1,engine.Verify(expired,true).revision);
        Assert.Throws<InvalidDataException>(()=>install.Engine(2).Verify(signed(r=>{}),false));
        foreach(var change in new Action<Release>[] {
          r=>r.channel="beta",
          r=>r.files=r.files.Skip(1).ToArray(),
          r=>r.files[0].path="Mir4Launcher/other.dll",
          r=>r.files[0]=r.files[1],
          r=>r.files[0].size=64L*1024*1024+1 })
          Assert.Throws<InvalidDataException>(()=>engine.Verify(signed(change),false));
      }
    }

    [Fact]
    public void SynchronizeRefusesRollbackAndConflictsAndInstallsNothingFromABadBlob() {
      using(var install=new Installation()) {
        var engine=install.Engine(); string accepted=install.PathOf(".celestial-updates/accepted.json");
        install.Publish(install.Release(2)); engine.Synchronize("components");
        install.Publish(install.Release(1));
        Assert.Throws<InvalidDataException>(()=>engine.Synchronize("components"));
        install.Publish(install.Release(2,"other"));
        Assert.Throws<InvalidDataException>(()=>engine.Synchronize("components"));
        install.Served[Installation.Prefix+"components.json"]=File.ReadAllBytes(accepted);
        engine.Synchronize("components");
        Assert.Equal("components_ok revision=2 changed=0 cached=False",install.Log.Last());
      }
      using(var install=new Installation()) {
        var release=install.Release(1); install.Publish(release);
        install.Served[Installation.Prefix+"blobs/"+release.files.Single(f=>f.path==LauncherIni).sha256]=Encoding.UTF8.GetBytes("tampered");
        Assert.Throws<InvalidDataException>(()=>install.Engine().Synchronize("components"));
        Assert.False(File.Exists(install.PathOf(Launcher)) || File.Exists(install.PathOf(LauncherIni)) || File.Exists(install.PathOf(".celestial-updates/accepted.json")));
      }
    }

    [Fact]
    public void ModeSelectsClientComponentsOnlyWhenTheGameIsInstalled() {
      using(var install=new Installation()) {
        var engine=install.Engine();
        install.Publish(install.Release(1)); engine.Synchronize("components");
        Assert.True(File.Exists(install.PathOf(Launcher)) && File.Exists(install.PathOf(LauncherIni)));
        Assert.False(File.Exists(install.PathOf(Client)) || File.Exists(install.PathOf("Mir4Launcher/Sentry.dll")));
        install.Write(Engine.GameExecutable,"client");
        install.Publish(install.Release(2)); engine.Synchronize("components");
        Assert.Equal(Client+" 1",File.ReadAllText(install.PathOf(Client)));
      }
      using(var install=new Installation()) {
        install.Publish(install.Release(1,format:2));
        Assert.Contains("Install the base client",Assert.Throws<IOException>(()=>install.Engine().Synchronize("game")).Message);
      }
    }

    [Fact]
    public void OfflineConfirmsTheAcceptedReleaseButNeverInstalls() {
      using(var install=new Installation()) {
        var engine=install.Engine();
        install.Offline=true;
        Assert.Throws<WebException>(()=>engine.Synchronize("components"));
        install.Offline=false; install.Publish(install.Release(1)); engine.Synchronize("components");
        install.Offline=true; engine.Synchronize("components");
        Assert.Equal("components_ok revision=1 changed=0 cached=True",install.Log.Last());
        install.Write(Launcher,"changed");
        Assert.Throws<IOException>(()=>engine.Synchronize("components"));
        Assert.Equal("changed",File.ReadAllText(install.PathOf(Launcher)));
      }
    }

    [Fact]
    public void AnInterruptedUpdateIsFinishedOnTheNextStart() {
      using(var install=new Installation()) {
        var engine=install.Engine(); engine.AfterCommit=count=>{ throw new IOException("interrupted after file "+count); };
        install.Publish(install.Release(1));
        Assert.Throws<IOException>(()=>engine.Synchronize("components"));
        string pending=install.PathOf(".celestial-updates/pending.json"), transaction=Json.Deserialize<Journal>(File.ReadAllText(pending)).transaction;
        install.Engine().Synchronize("components");
        Assert.Contains("recovering_interrupted_update",install.Log);
        Assert.False(File.Exists(pending));
        Assert.True(File.Exists(install.PathOf(".celestial-updates/completed-"+transaction+".json")));
        Assert.Equal(LauncherIni+" 1",File.ReadAllText(install.PathOf(LauncherIni)));
      }
    }

    [Fact]
    public void PathsOutsideALauncherPackageOrThroughSymlinksAreRefused() {
      using(var install=new Installation()) {
        Directory.CreateDirectory(install.PathOf("elsewhere"));
        Assert.Throws<InvalidDataException>(()=>new Engine(install.PathOf("elsewhere"),Installation.Prefix,"live","",null));
        int code; UpdateServer.Run("ln","-s \""+install.PathOf("elsewhere")+"\" \""+install.PathOf("Mir4Client")+"\"",out code);
        install.Publish(install.Release(1));
        Assert.Contains("junctions or symlinks",Assert.Throws<InvalidDataException>(()=>install.Engine().Synchronize("components")).Message);
      }
    }
  }
}
