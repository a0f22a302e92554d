using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DesktopUpdates {
 /// <summary>
 /// Installs into the folder shown, or, with update, updates it as soon as the window is shown; the
 /// run goes on a worker thread and "Abbrechen" cancels it through the token that Install takes.
 /// </summary>
 public sealed class SetupWindow : Form {
  readonly bool update; readonly TextBox folder; readonly ProgressBar bar=new ProgressBar{Left=12,Top=44,Width=436,Minimum=0,Maximum=100}; readonly Label status=new Label{Left=12,Top=74,Width=436,Height=40};
  readonly Button start=new Button{Left=252,Top=124,Width=96}, cancel=new Button{Text="Abbrechen",Left=352,Top=124,Width=96}; CancellationTokenSource running;
  public SetupWindow(string root,bool update){
   this.update=update; Text="Baustellenplaner"; ClientSize=new System.Drawing.Size(460,160); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
   folder=new TextBox{Text=root,ReadOnly=update,Left=12,Top=12,Width=436}; start.Text=update?"Aktualisieren":"Installieren"; Controls.AddRange(new Control[]{folder,bar,status,start,cancel});
   start.Click+=delegate{Begin();}; cancel.Click+=delegate{if(running!=null) running.Cancel(); else Close();};
   if(update) Shown+=delegate{Begin();};
  }
  void Begin(){
   string root; try{ root=Installation.ValidateRoot(folder.Text); }catch(Exception ex){ status.Text=ex.Message; return; }
   start.Enabled=false; folder.ReadOnly=true; running=new CancellationTokenSource(); var token=running.Token;
   new Thread(delegate(){
    try{
     var release=ReleaseFeed.Latest(); Installation.Install(root,release,delegate(int percent,string text){BeginInvoke((MethodInvoker)delegate{bar.Value=percent; status.Text=text;});},token);
     // The first install places this program beside current.json, where it starts as the launcher.
     var launcher=Path.Combine(root,Path.GetFileName(Application.ExecutablePath)); if(!update && !File.Exists(launcher)) File.Copy(Application.ExecutablePath,launcher);
     Installation.StartPlan(root,false); BeginInvoke((MethodInvoker)Close);
    }catch(Exception ex){ BeginInvoke((MethodInvoker)delegate{status.Text=ex is OperationCanceledException?"Abgebrochen.":ex.Message; running=null; start.Enabled=true; folder.ReadOnly=update;}); }
   }){IsBackground=true}.Start();
  }
 }
}
