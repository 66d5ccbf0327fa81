// Stand-in for Mir4Launcher/Mir4Launcher.exe: not the game's launcher, only the child's side of
// LauncherHandoff. It opens the two pipes named in CELESTIAL_HANDOFF, echoes the 32-byte
// challenge and reports the verdict byte it gets back.
using System;
using System.IO;
using System.IO.Pipes;

namespace BeldaVel.Stubs {
  internal static class Program {
    internal static int Main() {
      string[] handles=(Environment.GetEnvironmentVariable("CELESTIAL_HANDOFF") ?? "").Split(',');
      if(handles.Length!=2){ Console.Error.WriteLine("launcher_stub no handoff channel"); return 2; }
      try {
        using(var input=new AnonymousPipeClientStream(PipeDirection.In,handles[0]))
        using(var output=new AnonymousPipeClientStream(PipeDirection.Out,handles[1])) {
          byte[] challenge=new byte[32]; int offset=0, n;
          while(offset<challenge.Length && (n=input.Read(challenge,offset,challenge.Length-offset))>0) offset+=n;
          if(offset!=challenge.Length) throw new IOException("challenge cut short");
          output.Write(challenge,0,challenge.Length); output.Flush();
          int verdict=input.ReadByte();
          Console.WriteLine("launcher_stub verdict="+verdict);
          return verdict==1?0:1;
        }
      } catch(Exception e) { Console.Error.WriteLine("launcher_stub handoff channel unusable: "+e.Message); return 2; }
    }
  }
}
