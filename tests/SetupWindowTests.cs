/*
 * Runs SetupWindow on the message loop and checks the status text and the start button once a run
 * has ended. An update that fails must leave current.json alone, and a first install must refuse a
 * folder that ValidateRoot rejects.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DesktopUpdates {
 public class SetupWindowTests {
  // Shows the window, lets shown act once it is up, and closes it when the start button is enabled again; returns the label and the button state.
  static string[] Show(SetupWindow window,Action<SetupWindow> shown){
   // Polls every 100 ms and gives up after 60 seconds; the first Button is the start button, which
   // is added before Abbrechen.
   string[] seen=null; var timer=new Timer{Interval=100}; var start=window.Controls.OfType<Button>().First(); var label=window.Controls.OfType<Label>().Single(); var deadline=DateTime.UtcNow.AddSeconds(60);
   window.Shown+=delegate{shown(window); timer.Start();}; timer.Tick+=delegate{ if(start.Enabled||DateTime.UtcNow>deadline){ timer.Stop(); seen=new[]{label.Text,start.Enabled.ToString()}; window.Close(); } };
   Application.Run(window); return seen;
  }
  [Fact] public void UpdateStartsByItselfAndKeepsTheInstalledVersionOnFailure(){
   // current.json names a versions folder that does not exist, and the root holds nothing else.
   var root=Helper.Root(); var file=Path.Combine(root,"current.json"); var json="{\"version\":\"1.0.0\",\"directory\":\"versions/1.0.0\",\"previous\":null}"; File.WriteAllText(file,json);
   var seen=Show(new SetupWindow(root,true),delegate{});
   // The update ran by itself and ended with an error shown and the button enabled again, without
   // touching current.json or leaving anything beside it.
   Assert.Equal("True",seen[1]); Assert.NotEqual("",seen[0]); Assert.Equal(json,File.ReadAllText(file)); Assert.Single(Directory.GetFileSystemEntries(root));
  }
  [Fact] public void FirstInstallRefusesAFolderThatValidateRootRefuses(){
   // The click goes through Begin, which shows ValidateRoot's message and creates nothing.
   var seen=Show(new SetupWindow(Helper.Root(),false),delegate(SetupWindow w){ w.Controls.OfType<TextBox>().Single().Text="/tmp/du"; w.Controls.OfType<Button>().First().PerformClick(); });
   Assert.Equal(new[]{"Bitte einen kurzen lokalen Installationsordner wählen.","True"},seen); Assert.False(Directory.Exists("/tmp/du"));
  }
 }
}
