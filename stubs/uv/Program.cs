// Stand-in, not the real tools: it plays uv (tools/uv.exe in the package) and the Python of the installed
// program (.venv/Scripts/python.exe and pythonw.exe, which are copies of it), so that Installation.Install,
// Run and StartPlan run under Mono.
using System;
using System.IO;

static class Program {
 static int Main(string[] args){
  var dir=Environment.CurrentDirectory;
  // uv sync --frozen: needs the project and its lock file, then lays out the venv's interpreters.
  if(args.Length>0 && args[0]=="sync"){
   foreach(var name in new[]{"pyproject.toml","uv.lock"}) if(!File.Exists(Path.Combine(dir,name))){ Console.Error.WriteLine("error: "+name+" not found in "+dir); return 2; }
   var scripts=Directory.CreateDirectory(Path.Combine(dir,".venv","Scripts")).FullName;
   foreach(var name in new[]{"python.exe","pythonw.exe"}) File.Copy(typeof(Program).Assembly.Location,Path.Combine(scripts,name),true);
   return 0;
  }
  // python -B -m MODULE ARGS: the module must lie under src/; prints what was started.
  if(args.Length>=3 && args[0]=="-B" && args[1]=="-m"){
   if(!File.Exists(Path.Combine(dir,"src",args[2].Replace('.','/')+".py"))){ Console.Error.WriteLine("No module named "+args[2]); return 1; }
   Console.WriteLine(string.Join(" ",args,2,args.Length-2)); return 0;
  }
  Console.Error.WriteLine("unsupported: "+string.Join(" ",args)); return 2;
 }
}
