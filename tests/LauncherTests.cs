/*
 * Exercises Installer and LauncherForm with xUnit against a throwaway game folder that holds the
 * empty files of a complete game, which Dispose deletes. Packages are zips built in memory from
 * path/text pairs plus a manifest.json of hashes and sizes, so a test can pair a manifest with
 * other contents. Installed mod files are read back under the folder's rpg subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ModLauncher {
public sealed class LauncherTests : IDisposable {
  /// <summary>
  /// xUnit builds a new instance per test, so each test gets a fresh, uniquely named folder.
  /// </summary>
  readonly string game=Path.Combine(Path.GetTempPath(),"jk-"+Guid.NewGuid().ToString("N"));
  /// <summary>
  /// These four empty files make the folder pass ValidateGame; removing Episode/JK1.gob makes it
  /// fail, as the last test shows.
  /// </summary>
  public LauncherTests() { foreach(var p in new[]{"Resource/Res1hi.gob","Resource/Res2.gob","Resource/jk_.cd","Episode/JK1.gob"}) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game,p))); File.WriteAllText(Path.Combine(game,p),""); } }
  public void Dispose() { Directory.Delete(game,true); }
  string Rpg(string path) { return Path.Combine(game,"rpg",path); }
  /// <summary>
  /// Arguments alternate path and text: Files("a.txt","one") maps a.txt to the three UTF-8 bytes of
  /// "one"; a repeated path throws from Add.
  /// </summary>
  static Dictionary<string,byte[]> Files(params string[] pathThenText) { var files=new Dictionary<string,byte[]>(); for(int i=0;i<pathThenText.Length;i+=2)files.Add(pathThenText[i],Encoding.UTF8.GetBytes(pathThenText[i+1])); return files; }
  static string Manifest(Dictionary<string,byte[]> files,string version="1.0",string gameId=Installer.GameId,int format=1) {
    // Hashes are uppercase hex with BitConverter's dashes removed; the defaults give the expected
    // game id and format 1, so a test overrides only what it wants broken.
    using(var sha=SHA256.Create()) return new JavaScriptSerializer().Serialize(new PackageManifest{format=format,game=gameId,version=version,engineCommit="test",files=files.Select(f=>new PackageFile{path=f.Key,sha256=BitConverter.ToString(sha.ComputeHash(f.Value)).Replace("-",""),size=f.Value.Length}).ToArray()});
  }
  static Installer PackageWith(string manifest,Dictionary<string,byte[]> files) {
    var memory=new MemoryStream();
    using(var zip=new ZipArchive(memory,ZipArchiveMode.Create,true)) foreach(var f in files.Concat(Files("manifest.json",manifest))) using(var entry=zip.CreateEntry(f.Key).Open()) entry.Write(f.Value,0,f.Value.Length);
    // Each call hands out a new stream over a copy, so every reader starts at position zero.
    return new Installer(()=>new MemoryStream(memory.ToArray()));
  }
  static Installer Package(string version,Dictionary<string,byte[]> files) { return PackageWith(Manifest(files,version),files); }

  [Fact] public void LauncherWindowShowsThePackageVersion() {
    using(var form=new LauncherForm(Package("1.0",Files("a.txt","one")))) Assert.Equal("Rekindled 1.0",form.Text);
  }
  [Fact] public void ChosenFolderIsCheckedAndShowsTheInstalledVersion() {
    var installer=Package("1.0",Files("a.txt","one"));
    using(var form=new LauncherForm(installer)) {
      // Single fails unless the form has exactly one text box and one label; buttons are looked up
      // by caption.
      var folder=form.Controls.OfType<TextBox>().Single(); var status=form.Controls.OfType<Label>().Single(); var buttons=form.Controls.OfType<Button>().ToDictionary(b=>b.Text);
      folder.Text="JediKnight";
      // The status is checked right after setting Text, so the form reacts to text changes; a
      // relative name is refused.
      Assert.Equal("Choose a complete game folder path using Browse.",status.Text); Assert.False(buttons["Install"].Enabled);
      folder.Text=game;
      Assert.Equal("Rekindled is not installed in this folder.",status.Text); Assert.True(buttons["Install"].Enabled); Assert.False(buttons["Play"].Enabled);
      // Installing outside the form and then retyping the path with a trailing slash still finds
      // the install.
      installer.Install(game,null); folder.Text=game+"/";
      Assert.Equal("Rekindled 1.0 is installed in this folder.",status.Text); Assert.True(buttons["Uninstall"].Enabled); Assert.True(buttons["Play"].Enabled);
    }
  }
  [Fact] public void InstallPutsThePackageAndItsRecordInRpg() {
    var installer=Package("1.0",Files("openjkdf2-64.exe","engine","episode/level.txt","level")); var steps=new List<int>();
    installer.Install(game,(percent,message)=>steps.Add(percent));
    Assert.Equal("level",File.ReadAllText(Rpg("episode/level.txt"))); Assert.Equal("1.0",installer.Installed(game).version); Assert.Equal(100,steps.Last());
  }
  [Fact] public void UpdateKeepsPlayerFilesAndDropsRemovedOnes() {
    Package("1.0",Files("a.txt","one","old.txt","old")).Install(game,null);
    File.WriteAllText(Rpg("mine.txt"),"mine");
    var update=Package("1.1",Files("a.txt","two","new.txt","new")); update.Install(game,null);
    Assert.Equal("two",File.ReadAllText(Rpg("a.txt"))); Assert.Equal("mine",File.ReadAllText(Rpg("mine.txt"))); Assert.False(File.Exists(Rpg("old.txt")));
    // After a successful update no backup is kept and no .rpg-* working folder is left behind.
    Assert.Equal("1.1",update.Installed(game).version); Assert.Null(update.RetainedBackup); Assert.Empty(Directory.GetDirectories(game,".rpg-*"));
  }
  [Fact] public void UninstallKeepsAndCountsChangedFiles() {
    var installer=Package("1.0",Files("a.txt","one","b/c.txt","two")); installer.Install(game,null);
    File.WriteAllText(Rpg("b/c.txt"),"changed");
    // Only b/c.txt differs from its packaged hash, so one file is kept and counted, while
    // unchanged a.txt is removed.
    Assert.Equal(1,installer.Uninstall(game));
    Assert.Equal("changed",File.ReadAllText(Rpg("b/c.txt"))); Assert.False(File.Exists(Rpg("a.txt"))); Assert.Null(installer.Installed(game));
  }
  [Fact] public void PlayStartsTheEngineFromTheGameFolder() {
    var installer=Package("1.0",new Dictionary<string,byte[]>{{"openjkdf2-64.exe",File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"openjkdf2-64.exe"))}});
    Assert.Equal("Install Rekindled first.",Assert.Throws<IOException>(()=>installer.Play(game)).Message);
    installer.Install(game,null);
    using(var process=installer.Play(game)) {
      Assert.True(process.WaitForExit(60000)); Assert.Equal(0,process.ExitCode);
      // The engine runs from rpg but starts in the game folder, with OPENJKDF2_ROOT pointing
      // there.
      Assert.Equal(Rpg("openjkdf2-64.exe"),process.StartInfo.FileName); Assert.Equal(game,process.StartInfo.WorkingDirectory); Assert.Equal(game,process.StartInfo.EnvironmentVariables["OPENJKDF2_ROOT"]);
    }
  }
  [Fact] public void DamagedPackageLeavesTheGameFolderAsItWas() {
    Package("1.0",Files("a.txt","good")).Install(game,null);
    // The manifest hashes "next" while the zip holds "evil", so verification fails.
    var damaged=PackageWith(Manifest(Files("a.txt","next"),"1.1"),Files("a.txt","evil"));
    Assert.StartsWith("Damaged download",Assert.Throws<InvalidDataException>(()=>damaged.Install(game,null)).Message);
    Assert.Equal("good",File.ReadAllText(Rpg("a.txt"))); Assert.Equal("1.0",damaged.Installed(game).version); Assert.Empty(Directory.GetDirectories(game,".rpg-*"));
  }
  [Fact] public void UpdateStopsAtEditedModFilesAndCustomFilesItNeeds() {
    Package("1.0",Files("a.txt","one")).Install(game,null);
    File.WriteAllText(Rpg("a.txt"),"edited");
    Assert.Contains("was changed",Assert.Throws<IOException>(()=>Package("1.1",Files("a.txt","two")).Install(game,null)).Message);
    // Restoring a.txt's original text clears the first block; b.txt is a player file the new
    // package also ships, so the update refuses and leaves it.
    File.WriteAllText(Rpg("a.txt"),"one"); File.WriteAllText(Rpg("b.txt"),"custom");
    Assert.Contains("custom file",Assert.Throws<IOException>(()=>Package("1.1",Files("a.txt","two","b.txt","new")).Install(game,null)).Message);
    Assert.Equal("custom",File.ReadAllText(Rpg("b.txt")));
  }
  [Fact] public void ManifestRulesRefuseIncompatibleOrUnsafePackages() {
    var files=Files("a.txt","one");
    // Each manifest breaks one rule: wrong game id, format 2, a .. segment, a rooted path, a
    // backslash, the reserved name aux, or paths differing only in case; the constructor must
    // reject each.
    foreach(var manifest in new[]{Manifest(files,gameId:"jedi-knight"),Manifest(files,format:2),Manifest(Files("../a.txt","x")),Manifest(Files("/a.txt","x")),Manifest(Files("b\\a.txt","x")),Manifest(Files("aux.txt","x")),Manifest(Files("a.txt","x","A.txt","y"))})
      Assert.Throws<InvalidDataException>(()=>PackageWith(manifest,files));
  }
  [Fact] public void GameFolderMustBeAFullPathToACompleteGame() {
    // A trailing slash is trimmed from an otherwise valid path.
    Assert.Equal(game,Installer.ValidateGame(game+"/"));
    Assert.Equal("Choose your Jedi Knight game folder first.",Assert.Throws<IOException>(()=>Installer.ValidateGame("")).Message);
    Assert.Equal("Choose a complete game folder path using Browse.",Assert.Throws<IOException>(()=>Installer.ValidateGame("JediKnight")).Message);
    File.Delete(Path.Combine(game,"Episode","JK1.gob"));
    Assert.StartsWith("Choose the Jedi Knight folder",Assert.Throws<IOException>(()=>Installer.ValidateGame(game)).Message);
  }
}
}
