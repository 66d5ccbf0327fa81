using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Xunit;

namespace BeldaVel.Tests {
  public class HandoffTests {
    [Fact]
    public void HandoffRefusesShellExecuteAndFailsWithoutAnAnswer() {
      var trace=new List<string>();
      Assert.Throws<InvalidOperationException>(()=>LauncherHandoff.Start(new ProcessStartInfo("sleep","1") { UseShellExecute=true },trace.Add));
      Assert.False(LauncherHandoff.Start(new ProcessStartInfo("sleep","1") { UseShellExecute=false },trace.Add));
      Assert.StartsWith("launcher_handoff ",Assert.Single(trace));
      Assert.False(LauncherHandoff.ReadExact(new MemoryStream(new byte[31]),new byte[32],1000));
      Assert.True(LauncherHandoff.ReadExact(new MemoryStream(new byte[32]),new byte[32],1000));
      using(var writer=new AnonymousPipeServerStream(PipeDirection.Out))
      using(var reader=new AnonymousPipeClientStream(PipeDirection.In,writer.ClientSafePipeHandle))
        Assert.False(LauncherHandoff.ReadExact(reader,new byte[32],200));
    }
  }
}
