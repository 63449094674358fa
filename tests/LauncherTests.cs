/*
 * Runs the launcher against the stub update server and the stub client. Each test makes fresh
 * temporary folders and starts Server on a new port. It then drives either Updater directly, or a
 * MainForm run in its own message loop and inspected through reflection. Updater tests cover
 * refused releases, file replacement and removal, edited seed files, bad cached chunks and
 * rollback of an interrupted install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Revival;
using Xunit;

public class LauncherTests {
 const string Seed="GameProject/Saved/settings.ini";
 /// <summary>
 /// Serve pre-increments this, so each server gets a fresh port. NewUpdater reads it at call time,
 /// so an updater targets the server started most recently before that call.
 /// </summary>
 static int port=18480;
 static string Temp(){var d=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
 static string In(string folder,string path)=>Path.Combine(folder,path);
 static string StandIn([CallerFilePath]string here="")=>Path.Combine(Path.GetDirectoryName(here),"..","stubs","client");
 /// <summary>
 /// The seed file starts as "volume=80", so later player edits written by the tests can be told
 /// apart from the shipped content.
 /// </summary>
 static string Own(){var c=Temp();Directory.CreateDirectory(In(c,"GameProject/Saved"));File.WriteAllText(In(c,"a.txt"),"one");File.WriteAllText(In(c,"b.txt"),"two");File.WriteAllText(In(c,Seed),"volume=80");return c;}
 /// <summary>
 /// Seed is marked as a seed entry in every release. A minLauncher of 15 is accepted throughout,
 /// while 16 is refused.
 /// </summary>
 static HttpListener Serve(string client,string version,int minLauncher=15)=>Server.Start(client,++port,version,minLauncher,Seed);
 static Updater NewUpdater(string game,string publicKey=null)=>new Updater(game,publicKey??new StreamReader(typeof(MainForm).Assembly.GetManifestResourceStream("public-key.xml")).ReadToEnd()){server="http://127.0.0.1:"+port+"/"};
 static void Install(string game){var u=NewUpdater(game);u.Install(u.Latest(),true);}
 /// <summary>
 /// Fields are looked up by string, so renaming a private MainForm field breaks these tests only
 /// when they run.
 /// </summary>
 static T Field<T>(MainForm f,string name)=>(T)typeof(MainForm).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(f);
 /// <summary>
 /// NewUpdater is passed as a factory, so the server port is read whenever the form asks for an
 /// updater, not when the form is built.
 /// </summary>
 static MainForm Form(string config,string folder=null){if(folder!=null)File.WriteAllText(config,Updater.Json().Serialize(new Settings{folder=folder}));return new MainForm(false,NewUpdater,config);}
 /// <summary>
 /// Returns false only if the 30-second Windows Forms timer had to close the form, so true means
 /// the form finished and closed by itself.
 /// </summary>
 static bool Run(MainForm f,Action shown=null){bool closedItself=true;f.Shown+=(s,e)=>shown?.Invoke();var t=new Timer{Interval=30000,Enabled=true};t.Tick+=(s,e)=>{closedItself=false;f.Close();};Application.Run(f);t.Dispose();return closedItself;}

 [Fact] public void FirstInstallFromTheWindowInstallsSavesStartsTheSelectorAndCloses(){
  string game=Temp(),config=In(Temp(),"launcher.json");var f=Form(config);Field<TextBox>(f,"folder").Text=game;
  // The server stays up until Run returns, covering the click, the install and the selector start.
  using(Serve(StandIn(),"2.0"))Assert.True(Run(f,()=>Field<Button>(f,"update").PerformClick()));
  Assert.Equal("Client: 2.0  |  Windows launcher 1.5",Field<Label>(f,"version").Text);
  // selector.log appears in the game folder, showing that the selector started after the install.
  Assert.Equal(Path.GetFullPath(game),Updater.Json().Deserialize<Settings>(File.ReadAllText(config)).folder);Assert.Equal("started\n",File.ReadAllText(In(game,"selector.log")));
 }

 [Fact] public void LaterStartWithASavedFolderUpdatesAfterTheCountdownWithoutAClick(){
  string game=Temp();var f=Form(In(Temp(),"launcher.json"),game);
  using(Serve(StandIn(),"1.0"))Install(game);
  // The form was created before this server started, but it only reaches the 2.0 server because
  // the factory reads the port later.
  using(Serve(StandIn(),"2.0"))Assert.True(Run(f));
  Assert.Equal("Client: 2.0  |  Windows launcher 1.5",Field<Label>(f,"version").Text);Assert.True(File.Exists(In(game,"selector.log")));
 }

 [Fact] public void FolderChecksRefuseWithTheirMessageAndInstallNothing(){
  string config=In(Temp(),"launcher.json"),other=Temp();File.WriteAllText(In(other,"notes.txt"),"mine");
  var f=Form(config);f.Show();var status=Field<Label>(f,"status");
  Field<TextBox>(f,"folder").Text=" ";Field<Button>(f,"update").PerformClick();Assert.Equal("Choose a game folder first.",status.Text);
  Field<TextBox>(f,"folder").Text=other;Field<Button>(f,"update").PerformClick();Assert.StartsWith("Choose an empty folder or the root of an existing",status.Text);
  // The refused folder still holds only notes.txt, so the refusal wrote nothing into it.
  Assert.Single(Directory.GetFileSystemEntries(other));f.Close();
  // DoEvents processes the pending window messages so the startup folder check has run before
  // status and the startup timer are read.
  f=Form(config,In(other,"gone"));f.Show();Application.DoEvents();
  Assert.StartsWith("Your saved game folder is missing.",Field<Label>(f,"status").Text);Assert.False(Field<Timer>(f,"startup").Enabled);f.Close();
 }

 [Fact] public void RenderPreviewWritesAnImageWithoutReadingSavedSettings(){
  // Creating and disposing a form here only serves to write a config that names an existing saved
  // folder.
  string image=In(Temp(),"preview.png"),config=In(Temp(),"launcher.json"),saved=Temp();Form(config,saved).Dispose();
  Program.Main(new[]{"--render-preview",image});Assert.True(new FileInfo(image).Length>0);
  using(var f=new MainForm(true,null,config))Assert.NotEqual(saved,Field<TextBox>(f,"folder").Text);
 }

 [Fact] public void TamperedOlderAndTooNewReleasesAreRefused(){
  string client=Own(),game=Temp();byte[] older;
  using(Serve(client,"1"))older=NewUpdater(game).Latest();
  // Changing the version text inside the payload leaves the old signature in place, so the edited
  // envelope no longer matches it.
  using(Serve(client,"2")){var u=NewUpdater(game);var latest=u.Latest();var e=Updater.Json().Deserialize<Envelope>(Encoding.UTF8.GetString(latest));e.payload=e.payload.Replace("\"2\"","\"3\"");
   Assert.Contains("not signed",Assert.Throws<IOException>(()=>u.Install(Encoding.UTF8.GetBytes(Updater.Json().Serialize(e)),true)).Message);Assert.False(File.Exists(In(game,"a.txt")));
   // Release "1" was built with a lower sequence, because each Start takes a sequence above the
   // previous one, so it is refused after "2" is installed.
   u.Install(latest,true);Assert.Contains("older",Assert.Throws<IOException>(()=>u.Install(older,true)).Message);}
  using(Serve(client,"3",16))Assert.Contains("newer launcher",Assert.Throws<IOException>(()=>NewUpdater(game).Latest()).Message);
 }

 [Fact] public void UpdateReplacesChangedRemovesDroppedKeepsEditedSeedAndVerifyNamesAMissingFile(){
  string client=Own(),game=Temp();
  using(Serve(client,"1"))Install(game);
  // The player edits the seed file, while the client changes a.txt and drops b.txt before version
  // 2 is published.
  File.WriteAllText(In(game,Seed),"player");File.WriteAllText(In(client,"a.txt"),"changed");File.Delete(In(client,"b.txt"));
  using(Serve(client,"2")){var u=NewUpdater(game);var latest=u.Latest();u.Install(latest,true);u.Verify(latest);
   Assert.Equal("changed",File.ReadAllText(In(game,"a.txt")));Assert.False(File.Exists(In(game,"b.txt")));Assert.Equal("player",File.ReadAllText(In(game,Seed)));
   // After a file is deleted, Verify throws with a message that begins with the missing file's
   // relative path.
   File.Delete(In(game,"a.txt"));Assert.StartsWith("a.txt",Assert.Throws<IOException>(()=>u.Verify(latest)).Message);}
 }

 [Fact] public void ResumeFetchesADamagedCachedChunkAgain(){
  string client=Own(),game=Temp(),cache=In(game,".revival/chunks");
  using(Serve(client,"1")){var u=NewUpdater(game);var latest=u.Latest();Directory.CreateDirectory(cache);
   // Each cached chunk, named by its hash, is overwritten with text that cannot match that hash,
   // so the install must fetch every chunk again.
   foreach(var f in Updater.Json().Deserialize<Release>(Updater.Json().Deserialize<Envelope>(Encoding.UTF8.GetString(latest)).payload).files)foreach(var c in f.chunks)File.WriteAllText(In(cache,c.hash),"cut off");
   u.Install(latest,true);}
  Assert.Equal("one",File.ReadAllText(In(game,"a.txt")));
 }

 [Fact] public void UnfinishedInstallIsRolledBackByTheNextInstall(){
  string client=Own(),game=Temp(),state=In(game,".revival");
  using(Serve(client,"1")){Install(game);
   // This fakes an interrupted install: a backup of the seed file, half-written files, and a
   // journal in which the seed existed before and new.txt did not.
   Directory.CreateDirectory(In(state,"backup/GameProject/Saved"));File.WriteAllText(In(state,"backup/"+Seed),"player");File.WriteAllText(In(game,Seed),"half");File.WriteAllText(In(game,"new.txt"),"half");
   File.WriteAllText(In(state,"pending.json"),Updater.Json().Serialize(new Journal{changes=new List<Change>{new Change{path=Seed,existed=true},new Change{path="new.txt"}}}));
   Install(game);}
  // Rollback restores the seed from the backup and removes new.txt. The follow-up install then
  // keeps the restored seed and clears the journal.
  Assert.Equal("player",File.ReadAllText(In(game,Seed)));Assert.False(File.Exists(In(game,"new.txt")));Assert.False(File.Exists(In(state,"pending.json")));
 }
}
