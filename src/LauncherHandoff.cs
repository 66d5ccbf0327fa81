/*
 * Starts a child process and confirms it can talk back over two inherited anonymous pipes. Their
 * client handles travel in the CELESTIAL_HANDOFF variable as "out,in". The parent sends 32 random
 * bytes, waits for the same bytes back, then sends one verdict byte, 1 for match and 0 otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace BeldaVel {
  internal static class LauncherHandoff {
    internal const int TimeoutMs = 10000;
    internal static bool Start(ProcessStartInfo start, Action<string> trace){
      // Anonymous pipe handles are inherited only when the process is started without the shell.
      if(start.UseShellExecute) throw new InvalidOperationException("Handoff requires inherited handles.");
      using(var output=new AnonymousPipeServerStream(PipeDirection.Out,HandleInheritability.Inheritable))
      using(var input=new AnonymousPipeServerStream(PipeDirection.In,HandleInheritability.Inheritable)) {
        start.EnvironmentVariables["CELESTIAL_HANDOFF"]=output.GetClientHandleAsString()+","+input.GetClientHandleAsString();
        using(Process.Start(start)){}
        // Dropping the parent's copies of the client ends leaves the child holding the only ones,
        // so when the child exits, reads end instead of waiting.
        output.DisposeLocalCopyOfClientHandle(); input.DisposeLocalCopyOfClientHandle();
        byte[] challenge=new byte[32]; using(var rng=new RNGCryptoServiceProvider()) rng.GetBytes(challenge);
        try {
          output.Write(challenge,0,challenge.Length); output.Flush();
          var echo=new byte[challenge.Length]; bool ok=ReadExact(input,echo,TimeoutMs) && Equal(echo,challenge);
          output.WriteByte(ok?(byte)1:(byte)0); output.Flush();
          trace("launcher_handoff "+(ok?"ok":"mismatch"));
          return ok;
        } catch(IOException) { trace("launcher_handoff pipe_closed"); return false; }
      }
    }
    /// <summary>
    /// XOR results are ORed over every byte, so the time taken does not depend on where the first
    /// difference is.
    /// </summary>
    private static bool Equal(byte[] a, byte[] b){ if(a.Length!=b.Length) return false; int d=0; for(int i=0;i<a.Length;i++) d|=a[i]^b[i]; return d==0; }
    /// <summary>
    /// Each partial read gets the full timeout, so a slow echo can take longer than TimeoutMs
    /// overall; a timeout or end of stream returns false.
    /// </summary>
    internal static bool ReadExact(Stream stream, byte[] buffer, int timeout) {
      int offset=0;
      while(offset<buffer.Length){
        var read=stream.BeginRead(buffer,offset,buffer.Length-offset,null,null);
        if(!read.AsyncWaitHandle.WaitOne(timeout)) return false;
        int n=stream.EndRead(read); if(n<=0) return false; offset+=n;
      }
      return true;
    }
  }
}
