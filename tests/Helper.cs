using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]
namespace DesktopUpdates {
 /// <summary>Shared by the tests: a fresh root under the temp folder.</summary>
 static class Helper {
  public static string Root(){ var root=Path.Combine(Path.GetTempPath(),"du-"+Guid.NewGuid().ToString("N").Substring(0,8)); Directory.CreateDirectory(root); return root; }
 }
}
