/*
 * Installs, checks and launches side-by-side versions of a desktop program under a local root
 * folder, and holds the entry point that picks a command-line mode. Install locks the root,
 * downloads a release through ReleaseFeed, unpacks it into a fresh versions/ subfolder with
 * Extract, and runs the bundled setup tool and a health check through Run. Only after all of that
 * does it switch current.json with AtomicWrite. current.json is the shared state: Current reads
 * and checks it, StartPlan launches the version it names, and Main uses its presence to choose
 * between forwarding, launching and setup. Every path taken from a package entry or from
 * current.json passes through Child.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace DesktopUpdates {
 /// <summary>
 /// Shape of current.json: directory is relative to the root and starts with "versions/", and
 /// previous keeps the directory that was active before the last install.
 /// </summary>
 public sealed class Installed { public string version {get;set;} public string directory {get;set;} public string previous {get;set;} }
 public static class Installation {
  /// <summary>
  /// Normalises the chosen install folder and rejects it unless it is a plain local path; returns
  /// it without a trailing separator.
  /// </summary>
  public static string ValidateRoot(string path) {
   var root=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
   // The length bounds reject very short roots such as "C:\App" (6 characters), and too-long ones,
   // which leave no room for deep package paths. UNC shares and paths containing a quote are also
   // refused, because a quote would break Quote later.
   if(root.Length<12 || root.Length>140 || root.StartsWith(@"\\") || root.IndexOf('"')>=0) throw new IOException("Bitte einen kurzen lokalen Installationsordner wählen.");
   // Both sides get a trailing separator before the prefix test, so a sync folder at
   // "C:\Users\x\OneDrive" does not match "C:\Users\x\OneDrive2".
   foreach(var name in new[]{"OneDrive","OneDriveCommercial","OneDriveConsumer"}){ var value=Environment.GetEnvironmentVariable(name); if(!string.IsNullOrEmpty(value) && (root+Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Bitte ausserhalb von OneDrive installieren.");}
   // Walks from the root up to the drive and refuses any existing ancestor that is a junction or
   // symlink; folders that do not exist yet are skipped.
   var info=new DirectoryInfo(root); while(info!=null){if(info.Exists && (info.Attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("Bitte einen Ordner ohne Verknüpfung oder Umleitung wählen."); info=info.Parent;}
   return root;
  }
  /// <summary>
  /// Resolves a relative path under root and throws if the result leaves it; the added separator
  /// stops "C:\App2" passing as a child of "C:\App".
  /// </summary>
  public static string Child(string root,string relative){ var full=Path.GetFullPath(Path.Combine(root,relative)); if(!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unzulässiger Paketpfad. [UPDATE-PATH]"); return full; }
  /// <summary>
  /// Returns null when nothing is installed, but throws when the file exists and is malformed. The
  /// directory must stay under root, and new Version throws on a bad version string.
  /// </summary>
  public static Installed Current(string root){ var file=Path.Combine(root,"current.json"); if(!File.Exists(file)) return null; var item=ReleaseFeed.Json.Deserialize<Installed>(File.ReadAllText(file)); if(item==null||string.IsNullOrEmpty(item.directory)||!item.directory.StartsWith("versions/",StringComparison.Ordinal)) throw new InvalidDataException("Installationsstand ist ungültig."); Child(root,item.directory); new Version(item.version); return item; }
  /// <summary>
  /// Writes to a uniquely named temp file first and then swaps it in. An existing target is
  /// replaced with File.Replace, keeping the old content as path.bak, so readers see either the old
  /// file or the new one.
  /// </summary>
  public static void AtomicWrite(string path,string text){ var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(tmp,text,new UTF8Encoding(false)); if(File.Exists(path)) File.Replace(tmp,path,path+".bak"); else File.Move(tmp,path); }
  /// <summary>
  /// Unpacks a release zip into target, but only after checking each entry against a fixed set of
  /// top-level names and several path rules; it throws on the first entry that fails.
  /// </summary>
  public static void Extract(string zip,string target,CancellationToken cancel){
   var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
   // Caps the entry count at 20000 before anything is written.
   using(var archive=ZipFile.OpenRead(zip)){ if(archive.Entries.Count>20000) throw new InvalidDataException("Zu viele Paketdateien.");
    foreach(var entry in archive.Entries){ cancel.ThrowIfCancellationRequested(); var name=entry.FullName;
     // Entries must use forward slashes and be relative, and may only live under src/ or tools/ or
     // be one of three named root files.
     if(name.Contains("\\") || name.Contains(":") || name.StartsWith("/") || !(name.StartsWith("src/")||name.StartsWith("tools/")||name=="pyproject.toml"||name=="uv.lock"||name=="company-connection.json")) throw new InvalidDataException("Unzulässiger Paketinhalt. [UPDATE-CONTENTS]");
     // Segments ending in a dot or space are refused because Windows trims those characters, so
     // two different names could land on the same file.
     foreach(var part in name.Split('/')) if(part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")) throw new InvalidDataException("Ungültiger Paketpfad.");
     // The high 16 bits of the external attributes hold Unix mode bits; file type 0xA000 marks a
     // symbolic link.
     if((entry.ExternalAttributes>>16 & 0xF000)==0xA000) throw new InvalidDataException("Verknüpfung im Paket.");
     // The set compares case-insensitively, so "src/A.py" and "src/a.py" count as the same
     // destination and are rejected as duplicates.
     var dest=Child(target,name); if(!seen.Add(dest)) throw new InvalidDataException("Doppelter Paketpfad.");
     // Sums the declared uncompressed sizes and stops once they pass 1 GiB (1,073,741,824 bytes).
     total+=entry.Length; if(total>1024L*1048576L) throw new InvalidDataException("Entpacktes Paket ist zu gross.");
     // ExtractToFile is called with overwrite false, so a file that already exists in the fresh
     // version folder makes extraction fail.
     if(name.EndsWith("/")) Directory.CreateDirectory(dest); else { Directory.CreateDirectory(Path.GetDirectoryName(dest)); entry.ExtractToFile(dest,false); }
    }
   }
  }
  /// <summary>
  /// Strips trailing backslashes because, under Windows argument parsing, a backslash right before
  /// the closing quote would escape it.
  /// </summary>
  public static string Quote(string value){ if(value.IndexOf('"')>=0) throw new ArgumentException("Ungültiges Anführungszeichen."); return "\""+value.TrimEnd('\\')+"\""; }
  /// <summary>
  /// Runs a tool hidden and waits for it, throwing on cancellation, on timeout (in seconds) or on a
  /// non-zero exit code.
  /// </summary>
  public static void Run(string file,string arguments,string directory,int timeout,CancellationToken cancel){
   var psi=new ProcessStartInfo(file,arguments){WorkingDirectory=directory,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true};
   // Turns off Python bytecode writing and removes every PATH entry that contains the filtered
   // word, matched case-insensitively.
   psi.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"]="1"; psi.EnvironmentVariables["PATH"]=string.Join(";",Array.FindAll((psi.EnvironmentVariables["PATH"]??"").Split(';'),delegate(string p){return p.IndexOf("poppler",StringComparison.OrdinalIgnoreCase)<0;}));
   // Output is read asynchronously and thrown away, so a chatty child never blocks on a full pipe
   // buffer.
   using(var process=Process.Start(psi)){ process.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){}; process.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){};
    process.BeginOutputReadLine(); process.BeginErrorReadLine(); var deadline=DateTime.UtcNow.AddSeconds(timeout);
    // Polls every 200 ms. On cancellation or deadline it kills and reaps the process, and throws
    // OperationCanceledException if cancellation was requested, otherwise TimeoutException.
    while(!process.WaitForExit(200)){ if(cancel.IsCancellationRequested || DateTime.UtcNow>deadline){ process.Kill(); process.WaitForExit(); cancel.ThrowIfCancellationRequested(); throw new TimeoutException("Einrichtung dauert zu lange. Bitte Verbindung prüfen. [UPDATE-TIMEOUT]"); } }
    if(process.ExitCode!=0) throw new IOException("Einrichtung oder Programmprüfung fehlgeschlagen. Bitte erneut versuchen. [UPDATE-SETUP]");
   }
  }
  /// <summary>
  /// The download and run parameters let callers replace ReleaseFeed.Download and Run; null means
  /// the real implementations.
  /// </summary>
  public static Installed Install(string root,Release release,Action<int,string> progress,CancellationToken cancel,Action<Release,string,Action<int,string>,CancellationToken> download=null,Action<string,string,string,int,CancellationToken> run=null){
   // The lock file is opened with FileShare.None and held until the end, so a second concurrent
   // install on the same root fails to open it.
   root=ValidateRoot(root); Directory.CreateDirectory(root); using(var lockFile=new FileStream(Path.Combine(root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
    // A release that is not newer than the installed one returns the current state without
    // touching anything.
    var current=Current(root); if(current!=null && new Version(release.version)<=new Version(current.version)) return current;
    // The random suffix keeps each attempt in its own folder, for example versions/1.4.0-3fa2c9d1,
    // even when the same version is retried.
    var rel="versions/"+release.version+"-"+Guid.NewGuid().ToString("N").Substring(0,8); var dir=Child(root,rel); Directory.CreateDirectory(dir);
    var zip=Path.Combine(root,"package-"+Guid.NewGuid().ToString("N")+".zip");
    // From here on, any exception leaves current.json unchanged, so the previously active version
    // stays in use; the finally below deletes only the zip.
    try{ (download??ReleaseFeed.Download)(release,zip,progress,cancel); progress(100,"Paket prüfen und entpacken …"); Extract(zip,dir,cancel);
     if(!File.Exists(Path.Combine(dir,"tools/uv.exe"))) throw new IOException("Einrichtungswerkzeug fehlt.");
     progress(100,"Python und Programmkomponenten einrichten – dies kann einige Minuten dauern …");
     (run??Run)(Path.Combine(dir,"tools/uv.exe"),"sync --frozen --no-dev --python 3.13.15",dir,1200,cancel);
     // The health check receives the expected version and gets a 60-second limit, against 1200
     // seconds for the environment sync above.
     progress(100,"Programmstart prüfen …"); (run??Run)(Path.Combine(dir,".venv/Scripts/python.exe"),"-B -m baustellenplan.update_healthcheck "+release.version,dir,60,cancel);
     cancel.ThrowIfCancellationRequested(); var result=new Installed{version=release.version,directory=rel,previous=current==null?null:current.directory};
     // current.json is rewritten only after every step has passed, and this write is the moment
     // the new version becomes active.
     AtomicWrite(Path.Combine(root,"current.json"),ReleaseFeed.Json.Serialize(result)); return result;
    } finally{ if(File.Exists(zip)) File.Delete(zip); }
   }
  }
  /// <summary>
  /// Starts the active version's windowed Python in the background without waiting, passing the
  /// connection file inside that version folder.
  /// </summary>
  public static void StartPlan(string root,bool showLogin){
   var current=Current(root); if(current==null) throw new IOException("Noch keine Programmversion eingerichtet.");
   var dir=Child(root,current.directory); var psi=new ProcessStartInfo(Path.Combine(dir,".venv/Scripts/pythonw.exe"),"-B -m baustellenplan.company_main --connection "+Quote(Path.Combine(dir,"company-connection.json"))+" --wait-for-instance"+(showLogin?" --show-login":"")){WorkingDirectory=dir,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
   // The root is handed to the program in an environment variable, and the same PATH filter as in
   // Run is applied.
   psi.EnvironmentVariables["BAUSTELLEN_UPDATE_ROOT"]=root; psi.EnvironmentVariables["PATH"]=string.Join(";",Array.FindAll((psi.EnvironmentVariables["PATH"]??"").Split(';'),delegate(string p){return p.IndexOf("poppler",StringComparison.OrdinalIgnoreCase)<0;})); Process.Start(psi);
  }
 }
 static class Program {
  /// <summary>
  /// Returns 0 on success, 1 after showing an error dialog, and 2 when a --check run fails.
  /// </summary>
  [STAThread] static int Main(string[] args){
   System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
   try{
    string fixedRoot=null;
    // --managed-root is removed from args before the other modes are examined, and it fixes the
    // root used later.
    if(args.Length>=2 && args[0]=="--managed-root"){ fixedRoot=Installation.ValidateRoot(args[1]); var rest=new string[args.Length-2]; Array.Copy(args,2,rest,0,rest.Length); args=rest; }
    var appDir=Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
    // A launcher sitting in an installed root does not act itself. It forwards all arguments to
    // the updater inside the active version, with --managed-root pointing back to its own folder.
    if(fixedRoot==null && File.Exists(Path.Combine(appDir,"current.json"))){
     var current=Installation.Current(appDir); var updater=Path.Combine(Installation.Child(appDir,current.directory),"tools/DesktopUpdate.exe");
     if(!File.Exists(updater)) throw new IOException("Updateprogramm fehlt. Bitte Einrichtung erneut ausführen.");
     var forwarded="--managed-root "+Installation.Quote(appDir); foreach(var arg in args) forwarded+=" "+Installation.Quote(arg);
     var si=new ProcessStartInfo(updater,forwarded){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=args.Length>0&&args[0]=="--check"};
     // For --check it relays the child's output and exit code; for every other mode it returns as
     // soon as the child has started.
     using(var process=Process.Start(si)) { if(args.Length>0&&args[0]=="--check"){Console.Write(process.StandardOutput.ReadToEnd());process.WaitForExit();return process.ExitCode;} return 0; }
    }
    // Prints the verified latest release as JSON.
    if(args.Length>0&&args[0]=="--check"){ var release=ReleaseFeed.Latest(); Console.WriteLine(ReleaseFeed.Json.Serialize(release)); return 0; }
    var root=fixedRoot??appDir;
    if(args.Length>=2 && (args[0]=="--update"||args[0]=="--launch")){
     root=Installation.ValidateRoot(args[1]);
     if(args[0]=="--launch"){ Installation.StartPlan(root, Array.IndexOf(args,"--show-login")>=0); return 0; }
     // An update call must look exactly like --update <root> --wait-pid <pid>.
     if(args.Length!=4 || args[2]!="--wait-pid") throw new ArgumentException("Update-Aufruf unvollständig.");
     // Waits up to 120000 ms (two minutes) for the running program to exit. GetProcessById throws
     // ArgumentException when that process is already gone, which is treated as ready.
     int pid=int.Parse(args[3]); try{using(var p=Process.GetProcessById(pid)) if(!p.WaitForExit(120000)) throw new IOException("Das Programm ist noch offen. Update wurde nicht begonnen.");}catch(ArgumentException){}
     System.Windows.Forms.Application.Run(new SetupWindow(root,true)); return 0;
    }
    if(File.Exists(Path.Combine(root,"current.json"))){ Installation.StartPlan(root,false); return 0; }
    // A first-time install with no current.json goes to a fixed folder under the per-user local
    // application data.
    var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Baustellenplaner");
    System.Windows.Forms.Application.Run(new SetupWindow(folder,false)); return 0;
   }catch(Exception ex){ if(args.Length>0&&args[0]=="--check") return 2; System.Windows.Forms.MessageBox.Show(ex.Message,"Baustellenplaner",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning); return 1; }
  }
 }
}
