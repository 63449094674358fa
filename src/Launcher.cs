/*
 * Runs a WinForms launcher that lets the user choose a game folder, saves that choice to a JSON
 * settings file, and on later starts counts down five seconds before checking for updates
 * automatically. Run checks the folder, builds an Updater, calls Latest and Install on a worker
 * thread, shows the verified version, saves the folder and then starts the selector executable.
 * While the selector runs the form stays hidden, and it closes once the selector exits. The busy
 * flag blocks both closing and a second concurrent Run. Main either shows the form or, with a
 * preview argument, saves a screenshot of it to a file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Revival {
 /// <summary>
 /// This is the shape of launcher.json: Save writes the full path of the chosen folder here, and
 /// the constructor reads it back.
 /// </summary>
 public class Settings { public string folder; }

 public class MainForm : Form {
  /// <summary>
  /// busy guards Run and FormClosing; configured is true only when a non-blank folder was loaded
  /// from settings; latest carries the result of Latest into both Install and Verify.
  /// </summary>
  TextBox folder=new TextBox(); Label status=new Label(), version=new Label(); ProgressBar progress=new ProgressBar(); Button update=new Button(), browse=new Button(); bool busy, configured; byte[] latest;
  /// <summary>
  /// The timer ticks every second and startupSeconds starts at 5, so Run fires on the fifth tick
  /// after the countdown begins.
  /// </summary>
  Timer startup=new Timer(); int startupSeconds=5;
  readonly string config=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LaserLeagueRevival","launcher.json");
  readonly string publicKey;
  readonly Func<string,string,Updater> updaterFactory;

  /// <summary>
  /// Preview mode skips reading the settings and the Shown countdown, so a rendered preview always
  /// shows the defaults; factory replaces Updater construction and configOverride replaces the
  /// settings path.
  /// </summary>
  public MainForm(bool preview,Func<string,string,Updater> factory=null,string configOverride=null){
   updaterFactory=factory;
   if(configOverride!=null)config=configOverride;
   // The public key comes from the embedded resource and is passed to every Updater that
   // NewUpdater builds.
   using(var s=typeof(MainForm).Assembly.GetManifestResourceStream("public-key.xml"))using(var r=new StreamReader(s))publicKey=r.ReadToEnd();
   Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
   Text="Laser League Revival";ClientSize=new Size(650,420);MinimumSize=MaximumSize=Size;FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;
   BackColor=Color.FromArgb(12,18,29);ForeColor=Color.FromArgb(231,237,245);Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;
   Controls.Add(new Label{Text="LASER LEAGUE",Font=new Font("Segoe UI",25,FontStyle.Bold),AutoSize=true,Location=new Point(28,24)});
   Controls.Add(new Label{Text="REVIVAL",ForeColor=Color.FromArgb(73,218,208),Font=new Font("Segoe UI",16,FontStyle.Bold),AutoSize=true,Location=new Point(30,72)});
   version.Text="Windows launcher 1.5";version.SetBounds(32,112,580,24);Controls.Add(version);
   Controls.Add(new Label{Text="Game folder · choose your existing installation or a new folder",Location=new Point(32,153),Size=new Size(590,24)});
   folder.SetBounds(32,182,474,29);
   folder.BackColor=Color.FromArgb(23,34,51);folder.ForeColor=ForeColor;folder.BorderStyle=BorderStyle.FixedSingle;Controls.Add(folder);
   folder.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LaserLeagueRevival","game");
   // Any read or parse failure is swallowed, which leaves the default folder and configured false.
   if(!preview&&File.Exists(config))try{folder.Text=Updater.Json().Deserialize<Settings>(File.ReadAllText(config)).folder;configured=!string.IsNullOrWhiteSpace(folder.Text);}catch{}
   browse.Text="Browse…";browse.SetBounds(519,180,99,32);Style(browse,Color.FromArgb(42,62,80));
   // The countdown is paused before the dialog opens, so it cannot start Run while the user is
   // picking a folder.
   browse.Click+=(s,e)=>{PauseStartup();using(var d=new FolderBrowserDialog{Description="Select an existing Laser League client folder, or an empty folder for installation.",SelectedPath=folder.Text})if(d.ShowDialog()==DialogResult.OK)folder.Text=d.SelectedPath;};Controls.Add(browse);
   status.SetBounds(32,232,586,58);status.Text="Choose a game folder for first-time setup. Future launches update automatically.";Controls.Add(status);
   progress.SetBounds(32,298,586,13);Controls.Add(progress);
   update.Text="Install && continue";update.SetBounds(32,331,586,44);Style(update,Color.FromArgb(24,101,110));
   update.Click+=async(s,e)=>await Run();Controls.Add(update);
   Controls.Add(new Label{Text="Signed updates • your cosmetics and settings stay with you",ForeColor=Color.FromArgb(157,173,191),Location=new Point(32,389),Size=new Size(590,22),Font=new Font("Segoe UI",9)});
   // The form cannot be closed while an update is running.
   FormClosing+=(s,e)=>{if(busy){e.Cancel=true;status.Text="Please wait for this update to finish. Downloads can be resumed after an interruption.";}};
   folder.Enter+=(s,e)=>PauseStartup();
   startup.Interval=1000;startup.Tick+=async(s,e)=>{
    startupSeconds--;
    if(startupSeconds<=0){startup.Stop();await Run();}
    else ShowCountdown();
   };
   FormClosed+=(s,e)=>{startup.Stop();startup.Dispose();};
   // The countdown starts only if the saved folder still exists; with no saved folder, the
   // first-time setup text stays.
   if(!preview)Shown+=(s,e)=>{update.Focus();if(configured&&Directory.Exists(folder.Text)){ShowCountdown();startup.Start();}else if(configured)status.Text="Your saved game folder is missing. Choose a folder, then select Install & continue.";};
  }
  void Style(Button b,Color c){b.BackColor=c;b.ForeColor=ForeColor;b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=0;b.Cursor=Cursors.Hand;}
  void ShowCountdown(){status.Text="Checking for updates in "+startupSeconds+" seconds. Click Browse or the folder field to change location.";update.Text="Check updates && continue now";}
  /// <summary>
  /// This returns early once the timer is stopped, so later focus or Browse clicks leave the status
  /// text as it is.
  /// </summary>
  void PauseStartup(){if(!startup.Enabled)return;startup.Stop();status.Text="Choose your game folder, then check for updates to continue.";update.Text="Check updates && continue";}
  void ShowError(Exception e){status.ForeColor=Color.FromArgb(255,135,145);status.Text=e.Message;}
  Updater NewUpdater(){
   Updater u=updaterFactory==null?new Updater(folder.Text,publicKey):updaterFactory(folder.Text,publicKey);
   // Install runs inside Task.Run, so progress reports are passed to the UI thread with
   // BeginInvoke; p is clamped, so 130 shows as 100 and -5 as 0.
   u.Report=(message,p)=>BeginInvoke((Action)(()=>{status.ForeColor=ForeColor;status.Text=message;progress.Value=Math.Max(0,Math.Min(100,p));}));return u;
  }
  void SetBusy(bool b){busy=b;update.Enabled=browse.Enabled=folder.Enabled=!b;update.Visible=!b;}
  /// <summary>
  /// Stopping the timer first means a manual click cancels the countdown, and the busy check stops
  /// a timer tick and a click from both running.
  /// </summary>
  async Task Run(){startup.Stop();if(busy)return;SetBusy(true);bool launched=false;
   try{
    if(string.IsNullOrWhiteSpace(folder.Text))throw new IOException("Choose a game folder first.");
    // For example, "C:\" gives root "C:" and absolute "C:" after trimming, so it is rejected,
    // while "C:\Games" passes.
    string absolute=Path.GetFullPath(folder.Text),root=Path.GetPathRoot(absolute).TrimEnd('\\');
    if(root==absolute.TrimEnd('\\'))throw new IOException("Choose a game folder, not a drive root.");
    // A non-empty folder is accepted only if it already holds the shipping executable or a
    // .revival directory.
    if(Directory.Exists(absolute)&&Directory.GetFileSystemEntries(absolute).Length>0){
     bool existingClient=File.Exists(Path.Combine(absolute,"GameProject","Binaries","Win64","GameProject-Win64-Shipping.exe"))||Directory.Exists(Path.Combine(absolute,".revival"));
     if(!existingClient)throw new IOException("Choose an empty folder or the root of an existing Laser League client.");
    }
    status.ForeColor=ForeColor;status.Text="Checking for updates...";var updater=NewUpdater();
    await Task.Run(()=>{latest=updater.Latest();updater.Install(latest,true);});
    // The folder is saved only after Install and Verify succeed, so a folder that failed is not
    // remembered.
    version.Text="Client: "+updater.Verify(latest).version+"  |  Windows launcher 1.5";Save();
    await OpenSession();
    // launched is set only after the selector exits, and finally then closes the form; Show in
    // catch brings back a window that may have been hidden.
    launched=true;
   }
   catch(Exception e){Show();update.Text="Retry update check";ShowError(e);}
   finally{SetBusy(false);if(launched)Close();}
  }
  /// <summary>
  /// Storing the full path keeps the setting independent of the working directory of later
  /// launches.
  /// </summary>
  void Save(){Directory.CreateDirectory(Path.GetDirectoryName(config));File.WriteAllText(config,Updater.Json().Serialize(new Settings{folder=Path.GetFullPath(folder.Text)}));}
  async Task OpenSession(){
   string absolute=Path.GetFullPath(folder.Text),exe=Path.Combine(absolute,"Laser League Revival.exe");
   // While pending.json is present, the client is not launched.
   if(File.Exists(Path.Combine(absolute,".revival","pending.json")))throw new IOException("An update needs recovery. Retry the update check.");
   if(!File.Exists(exe)||!File.Exists(Path.Combine(absolute,"GameProject","Binaries","Win64","GameProject-Win64-Shipping.exe")))throw new IOException("The updated client is missing its Online / Offline selector. Retry the update check.");
   using(var process=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe){WorkingDirectory=absolute,UseShellExecute=false})){
    if(process==null)throw new IOException("The game selector could not start.");
    // The form is hidden rather than closed during play, and Run closes it after WaitForExit
    // returns.
    Hide();await Task.Run(()=>process.WaitForExit());
   }
  }
 }

 public static class Program {
  [STAThread] public static void Main(string[] args){
   // TLS 1.2 is set before any form or Updater is created.
   System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   // Usage is "--render-preview <path>": a preview-mode form is shown, one round of events is
   // pumped, and the form is drawn into a bitmap of its size and saved, all without starting the
   // message loop.
   if(args.Length==2&&args[0]=="--render-preview"){using(var f=new MainForm(true)){f.Show();Application.DoEvents();using(var b=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(b,new Rectangle(0,0,b.Width,b.Height));b.Save(args[1]);}}return;}
   Application.Run(new MainForm(false));
  }
 }
}
