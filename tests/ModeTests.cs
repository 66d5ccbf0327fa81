using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace BeldaVel.Tests {
  /// <summary>stubs/update-server serving a temporary web root at https://localhost/ while the mode tests run.</summary>
  public sealed class UpdateServer : IDisposable {
    internal static readonly string Repository=Up(AppDomain.CurrentDomain.BaseDirectory);
    internal readonly string Folder=Path.Combine(Path.GetTempPath(),"galrador-server-"+Guid.NewGuid().ToString("N"));
    readonly Process server;
    static string Up(string folder) { return File.Exists(Path.Combine(folder,"stubs","update-server")) ? folder : Up(Path.GetDirectoryName(folder)); }
    public UpdateServer() {
      Directory.CreateDirectory(Path.Combine(Folder,"www"));
      server=Process.Start(new ProcessStartInfo("python3","\""+Path.Combine(Repository,"stubs","update-server")+"\" serve \""+Path.Combine(Folder,"www")+"\"") { UseShellExecute=false, RedirectStandardOutput=true });
      if(server.StandardOutput.ReadLine()==null) throw new InvalidOperationException("The update server stand-in did not start.");
    }
    public void Dispose() { server.Kill(); server.WaitForExit(); Directory.Delete(Folder,true); }
    internal static string Run(string file,string arguments,out int code) {
      using(var process=Process.Start(new ProcessStartInfo(file,arguments) { UseShellExecute=false, RedirectStandardOutput=true, RedirectStandardError=true })) {
        var error=process.StandardError.ReadToEndAsync(); string output=process.StandardOutput.ReadToEnd(); process.WaitForExit(); code=process.ExitCode; return output+error.Result;
      }
    }
  }

  /// <summary>The three modes through the built GalraDor.exe under mono, against the update server stand-in.</summary>
  public class ModeTests : IClassFixture<UpdateServer> {
    readonly UpdateServer server;
    public ModeTests(UpdateServer server) { this.server=server; }

    /// <summary>Publishes a format-1 release whose files read "path 2" and runs the program, installed as program, in a fresh installation.</summary>
    string Run(Installation install,string program,string mode,out int code,out string published) {
      string release=Path.Combine(server.Folder,"release"), web=Path.Combine(server.Folder,"www","updates");
      foreach(var path in Installation.Paths(1)) { string file=Path.Combine(release,path); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file,path+" 2"); }
      int publishCode; UpdateServer.Run("python3","\""+Path.Combine(UpdateServer.Repository,"stubs","update-server")+"\" publish \""+release+"\" \""+web+"\" --launcher-version 9",out publishCode);
      Assert.Equal(0,publishCode); published=File.ReadAllText(Path.Combine(web,"components.json"));
      string built=AppDomain.CurrentDomain.BaseDirectory;
      Directory.CreateDirectory(Path.GetDirectoryName(install.PathOf(program)));
      File.Copy(Path.Combine(built,"GalraDor.exe"),install.PathOf(program));
      File.Copy(Path.Combine(UpdateServer.Repository,"src","App.config"),install.PathOf(program+".config"));
      File.Copy(Path.Combine(built,"Mir4Launcher.exe"),install.PathOf("Mir4Launcher/Mir4Launcher.exe"),true);
      return UpdateServer.Run("mono","\""+install.PathOf(program)+"\" "+mode,out code);
    }
    static void Landed(Installation install,IEnumerable<string> paths) { foreach(var path in paths) Assert.Equal(path+" 2",File.ReadAllText(install.PathOf(path))); }

    [Fact]
    public void ComponentsModeInstallsTheRedirectComponentsAndHandsOverToTheLauncher() {
      using(var install=new Installation()) {
        int code; string published, output=Run(install,"GalraDor.exe","components",out code,out published);
        Assert.Contains("components_ok revision=1 changed=2 cached=False",output);
        Landed(install,new[] { "Mir4Launcher/reg_redirect.dll", "Mir4Launcher/mir4_redirect.ini" });
        Assert.Equal(published,File.ReadAllText(install.PathOf(".celestial-updates/accepted.json")));
        Assert.Contains("launcher_handoff ",output);
        Assert.Contains("launcher_stub ",output);
      }
    }

    [Fact]
    public void GameModeInstallsTheClientComponentsAndWritesTheConfiguration() {
      using(var install=new Installation()) {
        install.Write(Engine.GameExecutable,"client");
        foreach(var item in ConfigMaterializer.Files) Directory.CreateDirectory(Path.GetDirectoryName(install.PathOf(item[1])));
        int code; string published, output=Run(install,"GalraDor.exe","game",out code,out published);
        Assert.True(code==0,output);
        Landed(install,new[] { "Mir4Client/MirMobile/Binaries/Win64/gmesdk.dll", "Mir4Client/MirMobile/Binaries/Win64/mir4_redirect.ini" });
        foreach(var item in ConfigMaterializer.Files) Assert.Equal(item[2],Engine.Hash(File.ReadAllBytes(install.PathOf(item[1]))));
      }
    }

    [Fact]
    public void TheLaunchersUpdaterInstallsEverythingOutsideTheClientAndRecordsTheLauncherVersion() {
      using(var install=new Installation()) {
        install.Write("userdata/720_gamedata.mgd","{\"client_version\":\"5\",\"region\":\"eu\"}");
        int code; string published, output=Run(install,"Mir4Launcher/updater/Mir4LauncherUpdater.exe","",out code,out published);
        Assert.True(code==0,output);
        Landed(install,Installation.Paths(1).Where(p=>!p.StartsWith("Mir4Client/")));
        var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(install.PathOf("userdata/720_gamedata.mgd")));
        Assert.Equal(new Dictionary<string,object> { {"client_version","5"}, {"region","eu"}, {"launcher_version","9"} },data);
      }
    }
  }
}
