using System.IO;
using System.Linq;
using Xunit;

namespace BeldaVel.Tests {
  public class ConfigurationTests {
    [Fact]
    public void AppliesEmbeddedFilesOnceAndSkipsOrRefusesAnAbsentClient() {
      using(var install=new Installation()) {
        install.Log.Clear();
        ConfigMaterializer.Apply(install.Root,install.Log.Add,false);
        Assert.Equal(ConfigMaterializer.Files.Length,install.Log.Count(l=>l.StartsWith("config_skipped_game_not_installed ")));
        Assert.Throws<DirectoryNotFoundException>(()=>ConfigMaterializer.Apply(install.Root,install.Log.Add,true));
        foreach(var item in ConfigMaterializer.Files) Directory.CreateDirectory(Path.GetDirectoryName(install.PathOf(item[1])));
        // A link left at the temporary name is replaced, not written through.
        install.Write("elsewhere.txt","outside");
        int code; UpdateServer.Run("ln","-s \""+install.PathOf("elsewhere.txt")+"\" \""+install.PathOf(ConfigMaterializer.Files[0][1]+".celestial-tmp")+"\"",out code);
        install.Log.Clear();
        ConfigMaterializer.Apply(install.Root,install.Log.Add,true);
        foreach(var item in ConfigMaterializer.Files) {
          Assert.Contains("config_written "+item[1],install.Log);
          Assert.Equal(item[2],Engine.Hash(File.ReadAllBytes(install.PathOf(item[1]))));
        }
        Assert.Equal("outside",File.ReadAllText(install.PathOf("elsewhere.txt")));
        install.Log.Clear();
        ConfigMaterializer.Apply(install.Root,install.Log.Add,true);
        Assert.Empty(install.Log);
      }
    }
  }
}
