using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]
namespace DesktopUpdates {
 /// <summary>Shared by the tests: a fresh or installed root, the test package, a loopback server for it, and the program as a process.</summary>
 static class Helper {
  public static readonly string Bin=AppDomain.CurrentDomain.BaseDirectory;
  public static readonly string[] Files={"tools/uv.exe","tools/DesktopUpdate.exe","src/baustellenplan/update_healthcheck.py","src/baustellenplan/company_main.py","pyproject.toml","uv.lock","company-connection.json"};
  public static string Root(){ var root=Path.Combine(Path.GetTempPath(),"du-"+Guid.NewGuid().ToString("N").Substring(0,8)); Directory.CreateDirectory(root); return root; }
  // A zip of the named entries; the two tools are the built programs beside the tests, the rest a line of text.
  public static byte[] Package(params string[] names){
   using(var ms=new MemoryStream()){ using(var zip=new ZipArchive(ms,ZipArchiveMode.Create,true)) foreach(var name in names) using(var s=zip.CreateEntry(name).Open()){ var bytes=name.StartsWith("tools/")?File.ReadAllBytes(Path.Combine(Bin,Path.GetFileName(name))):Encoding.UTF8.GetBytes("# "+name); s.Write(bytes,0,bytes.Length); } return ms.ToArray(); }
  }
  // Serves body with status on 127.0.0.1 at a free port until the tests end.
  public static string Serve(byte[] body,int status=200){
   var free=new TcpListener(IPAddress.Loopback,0); free.Start(); var port=((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
   var listener=new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:"+port+"/"); listener.Start();
   new Thread(delegate(){ while(true){ var c=listener.GetContext(); c.Response.StatusCode=status; c.Response.ContentLength64=body.Length; c.Response.OutputStream.Write(body,0,body.Length); c.Response.Close(); } }){IsBackground=true}.Start();
   return "http://127.0.0.1:"+port+"/desktop-updates/package.zip";
  }
  public static Release Release(string version,byte[] package){ using(var sha=SHA256.Create()) return new Release{schema=1,version=version,url=Serve(package),sha256=BitConverter.ToString(sha.ComputeHash(package)).Replace("-","").ToLowerInvariant(),size=package.Length}; }
  // Installs 1.0.0 into root and places the launcher beside current.json.
  public static Installed Installed(string root){ var current=Installation.Install(root,Release("1.0.0",Package(Files)),delegate{},CancellationToken.None); File.Copy(Path.Combine(Bin,"DesktopUpdate.exe"),Path.Combine(root,"DesktopUpdate.exe")); return current; }
  // Runs an exe with mono; returns its output and exit code.
  public static string[] Program(string exe,string arguments){
   using(var p=Process.Start(new ProcessStartInfo("mono",Installation.Quote(exe)+" "+arguments){UseShellExecute=false,RedirectStandardOutput=true})){ var output=p.StandardOutput.ReadToEnd(); p.WaitForExit(); return new[]{output,p.ExitCode.ToString()}; }
  }
 }
}
