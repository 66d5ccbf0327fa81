using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace BeldaVel {
  /// <summary>
  /// The start: mode from the first argument, the installation root from where the program runs
  /// (two folders above it when it runs as the launcher's updater), settings from App.config.
  /// </summary>
  internal static class Program {
    internal static int Main(string[] args) {
      try {
        string exe=Assembly.GetEntryAssembly().Location, root=Path.GetDirectoryName(exe);
        bool updater=string.Equals(Path.GetFileName(exe),"Mir4LauncherUpdater.exe",StringComparison.OrdinalIgnoreCase);
        if(updater) root=Path.GetDirectoryName(Path.GetDirectoryName(root));
        string mode=args.Length>0?args[0]:updater?"launcher":"components";
        Action<string> log=Console.WriteLine; var settings=ConfigurationManager.AppSettings;
        var engine=new Engine(root,settings["prefix"],settings["channel"],settings["publicKey"],null);
        engine.Log=log; engine.Progress=(done,total)=>log("progress "+done+"/"+total);
        engine.InsideLock=release=>{ ConfigMaterializer.Apply(root,log,mode=="game"); Cleanup.Run(root,Cleanup.Load(),release,DateTime.UtcNow,log); };
        engine.Synchronize(mode);
        if(mode=="components" && !LauncherHandoff.Start(new ProcessStartInfo(Path.Combine(root,"Mir4Launcher","Mir4Launcher.exe")){UseShellExecute=false},log)) throw new IOException("Launcher handoff failed.");
        return 0;
      } catch(Exception e) { Console.Error.WriteLine(e.Message); return 1; }
    }
  }
}
