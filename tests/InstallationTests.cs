/*
 * Tests Installation: installing packages into versioned folders under a root and switching
 * current.json only after a version passes its checks, refusing zip entries outside the package
 * layout, keeping roots, child paths and current.json inside the root, running tools with exit
 * code, time limit and cancellation, and starting the active version through the program and its
 * launcher copy. Each test works in a fresh temporary root from Helper.Root, and Helper.Release
 * serves each package over loopback.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace DesktopUpdates {
 public class InstallationTests {
  static readonly CancellationToken None=CancellationToken.None;
  /// <summary>
  /// Each install lands in a versions/VERSION-... folder whose venv the uv sync step lays out; the
  /// second install records the first as previous, becomes current, and leaves no package-*
  /// download in the root.
  /// </summary>
  [Fact] public void InstallActivatesOnlyAVersionThatPassesItsChecks(){
   var root=Helper.Root(); var first=Installation.Install(root,Helper.Release("1.0.0",Helper.Package(Helper.Files)),delegate{},None);
   Assert.Equal("1.0.0",Installation.Current(root).version); Assert.StartsWith("versions/1.0.0-",first.directory); Assert.True(File.Exists(Path.Combine(root,first.directory,".venv/Scripts/pythonw.exe")));
   var second=Installation.Install(root,Helper.Release("1.1.0",Helper.Package(Helper.Files)),delegate{},None);
   Assert.Equal(first.directory,second.previous); Assert.Equal(second.directory,Installation.Current(root).directory); Assert.Empty(Directory.GetFiles(root,"package-*"));
   // Installing the version that is already current returns the same directory instead of making a
   // new one.
   Assert.Equal(second.directory,Installation.Install(root,Helper.Release("1.1.0",Helper.Package(Helper.Files)),delegate{},None).directory);
   var before=File.ReadAllText(Path.Combine(root,"current.json"));
   // A package without update_healthcheck.py must fail its checks with an [UPDATE-SETUP]
   // IOException, and current.json must stay byte-for-byte as before, so 1.1.0 stays active.
   var failed=Assert.Throws<IOException>(()=>Installation.Install(root,Helper.Release("2.0.0",Helper.Package(Helper.Files.Where(f=>!f.EndsWith("update_healthcheck.py")).ToArray())),delegate{},None));
   Assert.Contains("[UPDATE-SETUP]",failed.Message); Assert.Equal(before,File.ReadAllText(Path.Combine(root,"current.json")));
  }
  [Fact] public void ExtractTakesOnlyThePackageLayout(){
   // Writes the package to p.zip in a fresh root, extracts it into v and returns that folder.
   Func<byte[],string> extract=delegate(byte[] package){ var root=Helper.Root(); var zip=Path.Combine(root,"p.zip"); File.WriteAllBytes(zip,package); Installation.Extract(zip,Path.Combine(root,"v"),None); return Path.Combine(root,"v"); };
   Assert.True(File.Exists(Path.Combine(extract(Helper.Package(Helper.Files)),"src/baustellenplan/company_main.py")));
   // Each bad name sits next to a valid uv.lock, so only that name causes the refusal: a
   // backslash, a colon, a leading slash, a top-level file outside the layout, a .. segment, a
   // trailing dot or space, or a folder ending in a space.
   foreach(var bad in new[]{@"src\a.py","src/c:a.py","/src/a.py","setup.py","src/../a.py","src/a.","src/a ","src/b /a.py"}) Assert.Throws<InvalidDataException>(()=>extract(Helper.Package("uv.lock",bad)));
   // Two entries that differ only in case are refused.
   Assert.Throws<InvalidDataException>(()=>extract(Helper.Package("src/a.py","src/A.py")));
   // An entry that carries this external attributes value is refused even though its name is
   // allowed.
   using(var ms=new MemoryStream()){ using(var zip=new ZipArchive(ms,ZipArchiveMode.Create,true)) zip.CreateEntry("src/link").ExternalAttributes=unchecked((int)0xA1FF0000); Assert.Throws<InvalidDataException>(()=>extract(ms.ToArray())); }
  }
  [Fact] public void RootsChildrenAndCurrentStayInsideTheRoot(){
   // The refused roots are /tmp/short, a name of 140 characters, and a name containing a double
   // quote.
   foreach(var bad in new[]{"/tmp/short",Path.Combine(Path.GetTempPath(),new string('a',140)),Path.Combine(Path.GetTempPath(),"du-\"quoted")}) Assert.Throws<IOException>(()=>Installation.ValidateRoot(bad));
   var root=Helper.Root(); var saved=Environment.GetEnvironmentVariable("OneDrive");
   // A folder inside the OneDrive folder is refused, while the sibling root+"2", whose path only
   // starts with the same text, is accepted and returned without its trailing slash; finally
   // restores the variable so later tests see it unchanged.
   try{ Environment.SetEnvironmentVariable("OneDrive",root); Assert.Throws<IOException>(()=>Installation.ValidateRoot(Path.Combine(root,"Programme"))); Assert.Equal(root+"2",Installation.ValidateRoot(root+"2/")); }
   finally{ Environment.SetEnvironmentVariable("OneDrive",saved); }
   Assert.Equal(Path.Combine(root,"versions","1"),Installation.Child(root,"versions/1"));
   // The second escape leads into that sibling folder, so a plain text prefix test would not catch
   // it.
   foreach(var bad in new[]{"../x","../"+Path.GetFileName(root)+"2/x"}) Assert.Throws<InvalidDataException>(()=>Installation.Child(root,bad));
   // Without a current.json there is no active version, and Current returns null.
   Assert.Null(Installation.Current(root));
   // Current must throw for a directory outside versions/, for one that climbs out with .., and
   // for a version that is not numbers; any exception type is accepted.
   foreach(var json in new[]{"{\"version\":\"1.0.0\",\"directory\":\"other/1\"}","{\"version\":\"1.0.0\",\"directory\":\"versions/../../x\"}","{\"version\":\"1.x\",\"directory\":\"versions/1\"}"}){ File.WriteAllText(Path.Combine(root,"current.json"),json); Assert.ThrowsAny<Exception>(()=>Installation.Current(root)); }
  }
  [Fact] public void RunFailsOnExitCodeTimeoutAndCancel(){
   var dir=Helper.Root();
   // The uv tool beside the tests, run in an empty folder, finds no pyproject.toml and exits
   // non-zero, which Run reports as an [UPDATE-SETUP] IOException.
   Assert.Contains("[UPDATE-SETUP]",Assert.Throws<IOException>(()=>Installation.Run(Path.Combine(Helper.Bin,"uv.exe"),"sync --frozen",dir,10,None)).Message);
   // A 30 second sleep against a limit of 1 ends in an [UPDATE-TIMEOUT] TimeoutException.
   Assert.Contains("[UPDATE-TIMEOUT]",Assert.Throws<TimeoutException>(()=>Installation.Run("sleep","30",dir,1,None)).Message);
   // A token that is already cancelled throws OperationCanceledException.
   Assert.Throws<OperationCanceledException>(()=>Installation.Run("sleep","30",dir,10,new CancellationToken(true)));
  }
  [Fact] public void LaunchAndLauncherStartTheActiveVersion(){
   var root=Helper.Root(); var current=Helper.Installed(root);
   // The installed python prints the module and the arguments it was started with, so this line
   // shows company_main getting the active version's company-connection.json and
   // --wait-for-instance.
   var line="baustellenplan.company_main --connection "+Path.Combine(root,current.directory,"company-connection.json")+" --wait-for-instance";
   // --launch with the root passes extra arguments such as --show-login through; the launcher copy
   // in the root, started with no arguments, finds the same version.
   Assert.Equal(new[]{line+" --show-login\n","0"},Helper.Program(Path.Combine(Helper.Bin,"DesktopUpdate.exe"),"--launch "+Installation.Quote(root)+" --show-login"));
   Assert.Equal(new[]{line+"\n","0"},Helper.Program(Path.Combine(root,"DesktopUpdate.exe"),""));
  }
 }
}
