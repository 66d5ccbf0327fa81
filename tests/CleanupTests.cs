using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BeldaVel.Tests {
  public class CleanupTests {
    [Fact]
    public void EmbeddedListQuarantinesTheRedirectIniOnlyWhenTheReleaseDropsIt() {
      using(var install=new Installation()) {
        const string ini="Mir4Client/MirMobile/Binaries/Win64/mir4_redirect.ini";
        var now=new DateTime(2026,12,13,8,0,0,DateTimeKind.Utc);
        install.Write(ini,"redirect");
        Cleanup.Run(install.Root,Cleanup.Load(),install.Release(1),now,install.Log.Add);
        Assert.True(File.Exists(install.PathOf(ini)));
        Cleanup.Run(install.Root,Cleanup.Load(),install.Release(1,format:2),now,install.Log.Add);
        Assert.False(File.Exists(install.PathOf(ini)));
        Assert.Equal("redirect",File.ReadAllText(install.PathOf(".celestial-updates/quarantine/20261213/"+ini)));
      }
    }

    [Fact]
    public void DeletesAndPurgesOnlyUnderTheirConditions() {
      using(var install=new Installation()) {
        var items=new List<CleanupItem>();
        Func<string,Dictionary<string,object>,string> listed=(path,condition)=>{ install.Write(path,"old "+path); items.Add(new CleanupItem { path=path, sha256=new[] { Engine.Hash(File.ReadAllBytes(install.PathOf(path))) }, condicao=condition }); return path; };
        string obsolete=listed("Mir4Launcher/old.dll",null), user=listed("userdata/old.dat",null), save=listed("Mir4Client/MirMobile/SaveData/old.sav",null), shipped=listed("Mir4Launcher/Sentry.dll",null);
        string needsComponent=listed("Mir4Launcher/needs.dll",new Dictionary<string,object> { {"componente_ok","Mir4Launcher/reg_redirect.dll"} });
        string needsNoUninstall=listed("Mir4Launcher/registered.dll",new Dictionary<string,object> { {"sem_registro_de_desinstalacao_na_pasta",true} });
        install.Write("Mir4Launcher/replaced.dll","user's own");
        items.Add(new CleanupItem { path="Mir4Launcher/replaced.dll", sha256=new[] { Engine.Hash(new byte[] { 1 }) } });
        install.Write(".celestial-updates/quarantine/20000101/a.ini","old");
        install.Write(".celestial-updates/quarantine/keep/a.ini","kept");
        string transaction=Guid.NewGuid().ToString("N");
        install.Write(".celestial-updates/"+transaction+"/blob","staged");
        install.Write(".celestial-updates/completed-"+transaction+".json","{}");
        install.Write("Mir4Launcher/reg_redirect.dll","stale");
        var list=new CleanupList { versao=1, itens=items.ToArray(), quarentena_dias=14, staging_dias=7 };
        string uninstall=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GalraDorTest-"+transaction;
        using(var key=Registry.CurrentUser.CreateSubKey(uninstall)) key.SetValue("InstallLocation",install.Root);
        try { Cleanup.Run(install.Root,list,install.Release(1),DateTime.UtcNow,install.Log.Add); }
        finally { Registry.CurrentUser.DeleteSubKeyTree(uninstall); }
        Assert.False(File.Exists(install.PathOf(obsolete)));
        foreach(var kept in new[] { user, save, shipped, needsComponent, needsNoUninstall, "Mir4Launcher/replaced.dll", ".celestial-updates/quarantine/keep/a.ini" }) Assert.True(File.Exists(install.PathOf(kept)),kept);
        Assert.False(Directory.Exists(install.PathOf(".celestial-updates/quarantine/20000101")));
        Assert.False(Directory.Exists(install.PathOf(".celestial-updates/"+transaction)));
        install.Write("Mir4Launcher/reg_redirect.dll","Mir4Launcher/reg_redirect.dll 1");
        Cleanup.Run(install.Root,list,install.Release(1),DateTime.UtcNow,install.Log.Add);
        Assert.False(File.Exists(install.PathOf(needsComponent)));
        Assert.False(File.Exists(install.PathOf(needsNoUninstall)));
      }
    }
  }
}
