/*
 * Installs a mod package from a zip archive into an "rpg" subfolder of a validated game folder,
 * and also uninstalls and launches it. The constructor reads and validates manifest.json. Install
 * opens the archive again through the same factory, extracts and hash-checks each listed file into
 * a new staging folder, and copies in files the player added to the current mod folder. It then
 * writes the manifest as an install record and swaps the folders with two directory moves.
 * Installed reads that record back, and Uninstall deletes only files whose hashes still match it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ModLauncher {
/// <summary>
/// One manifest entry: a forward-slash relative path, its expected SHA-256 as hex, and its length
/// in bytes.
/// </summary>
public sealed class PackageFile { public string path; public string sha256; public long size; }
/// <summary>
/// Field names match the JSON keys that JavaScriptSerializer maps. ReadManifest accepts only format
/// 1 with a matching game id.
/// </summary>
public sealed class PackageManifest { public int format; public string game; public string version; public string engineCommit; public PackageFile[] files; }

public sealed class Installer {
  public const string GameId = "jedi-knight-rpg";
  public const string StateName = "launcher-install.json";
  /// <summary>
  /// Called once in the constructor and again in Install, and each stream is disposed after use, so
  /// the factory must return a new readable stream on every call.
  /// </summary>
  private readonly Func<Stream> openPackage;
  public readonly PackageManifest Package;
  /// <summary>
  /// Set to the leftover previous-install folder when Install could not fully empty it. Reset to
  /// null at the start of each Install.
  /// </summary>
  public string RetainedBackup { get; private set; }
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// Reads only the manifest entry; files are extracted later, in Install. An entry declaring more
  /// than 1 MiB is refused before it is read, which caps the text handed to the deserializer.
  /// </summary>
  public Installer(Func<Stream> package) {
    openPackage = package;
    using (Stream source = package())
    using (var zip = new ZipArchive(source, ZipArchiveMode.Read)) {
      var entry = zip.GetEntry("manifest.json");
      if (entry == null || entry.Length > 1048576) throw new InvalidDataException("Missing package information.");
      using (var reader = new StreamReader(entry.Open())) Package = ReadManifest(reader.ReadToEnd());
    }
  }
  /// <summary>
  /// Enforces limits of at most 1000 files, 256 MiB per file and 512 MiB in total. Paths must be
  /// unique ignoring case and must not be the install-record name. Hashes must be 64 hex digits and
  /// are lowercased so they compare equal to Hash output. The same method parses the install
  /// record, so a corrupt record throws instead of being ignored.
  /// </summary>
  static PackageManifest ReadManifest(string text) {
    var package = Json.Deserialize<PackageManifest>(text);
    if (package == null || package.format != 1 || package.game != GameId || string.IsNullOrWhiteSpace(package.version) || package.files == null || package.files.Length == 0 || package.files.Length > 1000) throw new InvalidDataException("This is not a compatible Rekindled package.");
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // 1000 files of 256 MiB each sum to about 268 billion bytes, well within long, so the sum
    // cannot overflow before the total check.
    long total=0;
    foreach (var f in package.files) {
      if (f == null) throw new InvalidDataException("Invalid package file information.");
      ValidateRelative(f.path);
      if (!seen.Add(f.path) || f.path.Equals(StateName, StringComparison.OrdinalIgnoreCase) || f.size < 0 || f.size > 268435456 || f.sha256 == null || f.sha256.Length != 64 || !f.sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid package file information.");
      total += f.size; f.sha256 = f.sha256.ToLowerInvariant();
    }
    if (total > 536870912) throw new InvalidDataException("Package exceeds the supported size.");
    return package;
  }
  /// <summary>
  /// Accepts only forward-slash paths with no root, drive colon or backslash. "maps/a.gob" passes.
  /// "../x", "a//b", "dir./f" and "aux.txt" each fail the segment checks.
  /// </summary>
  public static void ValidateRelative(string path) {
    if (string.IsNullOrEmpty(path) || path.Contains("\\") || Path.IsPathRooted(path) || path.Contains(":")) throw new InvalidDataException("Unsafe package path.");
    foreach (var part in path.Split('/')) {
      // Restricted Windows names (CON, NUL, COM1...) are reserved per directory,
      // not just at the drive root - an unextractable name must never install.
      if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe package path.");
    }
  }
  /// <summary>
  /// Validates the relative path, resolves it under root, then checks the result starts with root
  /// plus a separator. The added separator keeps "rpg2" from passing as a child of "rpg". The
  /// comparison ignores case.
  /// </summary>
  static string Within(string root, string relative) {
    ValidateRelative(relative);
    var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
    if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A package file points outside the mod folder.");
    return full;
  }
  /// <summary>
  /// Produces lowercase hex with no dashes, the same form ReadManifest gives manifest hashes, so
  /// plain string equality compares them.
  /// </summary>
  public static string Hash(string path) { using (var sha=SHA256.Create()) using (var file=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// Throws if the path or anything beneath it is a reparse point. Each entry is checked before
  /// recursing, so a linked directory is refused without being walked.
  /// </summary>
  static void NoLinks(string path) {
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("The mod folder contains a link. Choose a normal folder so files can be managed safely.");
    if (Directory.Exists(path)) foreach (var child in Directory.GetFileSystemEntries(path)) NoLinks(child);
  }
  /// <summary>
  /// Returns a full path with no trailing separator (a filesystem root keeps its own) only if all
  /// four required game files exist. Input errors are rethrown as IOException with a user-facing
  /// message.
  /// </summary>
  public static string ValidateGame(string folder) {
    if (string.IsNullOrWhiteSpace(folder)) throw new IOException("Choose your Jedi Knight game folder first.");
    string root;
    try {
      // Strip accidental surrounding quotes (a common paste artifact).
      folder=folder.Trim().Trim('"');
      // Reject drive-relative inputs volume-agnostically: a bare volume ("E:")
      // or a volume root without a slash ("E:Games") both resolve through the
      // process's *current* directory - possibly a leftover from another drive.
      var driveRoot=Path.GetPathRoot(folder);
      // On Windows, "E:" yields root "E:", which ends with a colon, and "\Games" yields root "\",
      // of length 1. Both are rejected, leaving forms such as "E:\Games" or UNC paths.
      if (string.IsNullOrEmpty(driveRoot) || (driveRoot.Length==1 && Path.DirectorySeparatorChar=='\\') || driveRoot.EndsWith(":")) throw new IOException("Choose a complete game folder path using Browse.");
      root=Path.GetFullPath(folder);
      // Trim only a path's own trailing separator; a filesystem root keeps it.
      if (root.Length>Path.GetPathRoot(root).Length) root=root.TrimEnd(Path.DirectorySeparatorChar);
    } catch (ArgumentException) { throw new IOException("Choose a valid game folder using Browse."); } catch (NotSupportedException) { throw new IOException("Choose a valid game folder using Browse."); }
    // Forward slashes work here because Path.Combine and File.Exists on Windows accept them as
    // separators.
    var needed = new[]{"Resource/Res1hi.gob","Resource/Res2.gob","Resource/jk_.cd","Episode/JK1.gob"};
    if (!Directory.Exists(root) || needed.Any(p=>!File.Exists(Path.Combine(root,p)))) throw new IOException("Choose the Jedi Knight folder containing Resource and Episode. A full copy of Dark Forces II is required.");
    return root;
  }
  /// <summary>
  /// Checks only for a running process by name. Install calls it before any work and again just
  /// before the folder swap. The Process objects are disposed even when it throws.
  /// </summary>
  public static void RequireClosed() {
    // File operations must take over each mod file (the game runs from rpg\
    // itself); only the openjkdf2 executable must be closed.
    var processes=Process.GetProcessesByName("openjkdf2-64"); try { if (processes.Length>0) throw new IOException("Save your progress and close Jedi Knight before installing or removing Rekindled."); } finally { foreach(var p in processes)p.Dispose(); }
  }
  /// <summary>
  /// Returns null when there is no mod folder or no install record, so a folder without a record
  /// counts as not installed. Links anywhere in the folder throw, and a record over 1 MiB is
  /// rejected before it is read.
  /// </summary>
  public PackageManifest Installed(string game) {
    string mod=Path.Combine(game,"rpg");
    if (!Directory.Exists(mod)) return null; NoLinks(mod);
    string state=Path.Combine(mod,StateName);
    if (File.Exists(state) && new FileInfo(state).Length>1048576) throw new InvalidDataException("Invalid installation record.");
    return File.Exists(state)?ReadManifest(File.ReadAllText(state)):null;
  }
  public void Install(string game,Action<int,string> progress) {
    RetainedBackup=null;
    game=ValidateGame(game); RequireClosed();
    string dest=Path.Combine(game,"rpg");
    // The random suffixes avoid collisions with leftovers from earlier attempts. Both folders sit
    // beside rpg on the same volume, where Directory.Move works as a rename.
    string stage=Path.Combine(game,".rpg-stage-"+Guid.NewGuid().ToString("N"));
    string previous=Path.Combine(game,".rpg-previous-"+Guid.NewGuid().ToString("N"));
    var old=Installed(game);
    // "expected" holds paths this package will write; "owned" holds paths the previous record
    // claims. Both ignore case, as the file system does.
    var expected=new HashSet<string>(Package.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase);
    var owned=new HashSet<string>((old==null?new PackageFile[0]:old.files).Select(f=>f.path),StringComparer.OrdinalIgnoreCase);
    // Checks run before anything is written. Each previously owned file, and each new package file
    // not owned before, must be absent or unchanged. With a record, an occupied new name is
    // refused. Without a record, an existing file is accepted only if it already matches the
    // package hash.
    foreach(var f in (old==null?new PackageFile[0]:old.files).Concat(Package.files.Where(f=>!owned.Contains(f.path)))) {
      string path=Within(dest,f.path);
      if(File.Exists(path)) {
        if(old!=null && !owned.Contains(f.path)) throw new IOException("A custom file uses a name needed by this update: "+f.path);
        if(Hash(path)!=f.sha256) throw new IOException("An existing mod file was changed: "+f.path+". Move or back it up before installing.");
      }
    }
    bool movedOld=false, committed=false;
    try {
      Directory.CreateDirectory(stage);
      using(Stream source=openPackage()) using(var zip=new ZipArchive(source,ZipArchiveMode.Read)) {
        var entries=zip.Entries.Where(e=>e.FullName!="manifest.json").ToArray();
        // The archive must hold exactly the manifest plus one entry per listed file, with no names
        // repeated ignoring case. For example, 3 listed files require 4 entries.
        if (zip.Entries.Count != Package.files.Length+1 || entries.Length != Package.files.Length || entries.Select(e=>e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=entries.Length) throw new InvalidDataException("Unexpected or duplicate files in the package.");
        for(int i=0;i<Package.files.Length;i++) {
          var f=Package.files[i]; var entry=zip.GetEntry(f.path);
          if(entry==null || entry.Length!=f.size) throw new InvalidDataException("Incomplete package: "+f.path);
          string path=Within(stage,f.path); Directory.CreateDirectory(Path.GetDirectoryName(path));
          // CreateNew throws if a file already exists at this path in the stage.
          using(Stream input=entry.Open()) using(var output=new FileStream(path,FileMode.CreateNew)) {
            // Copies exactly the declared size, so a wrong entry length cannot write more than
            // f.size bytes. A stream that ends early throws, and one extra readable byte
            // afterwards marks the entry as oversized.
            byte[] buffer=new byte[65536]; long left=f.size;
            while(left>0) {
              int read=input.Read(buffer,0,(int)Math.Min(buffer.Length,left));
              if(read==0)throw new InvalidDataException("Incomplete package: "+f.path);
              output.Write(buffer,0,read); left-=read;
            }
            if(input.ReadByte()!=-1)throw new InvalidDataException("Oversized package entry: "+f.path);
          }
          if(Hash(path)!=f.sha256) throw new InvalidDataException("Damaged download: "+f.path);
          // Extraction covers 0 to 85 percent. With 4 files, progress reports 21, 42, 63 and 85.
          if(progress!=null) progress(((i+1)*85)/Package.files.Length,"Preparing Rekindled...");
        }
      }
      // Preserve files added to the mod folder after installation; only
      // launcher-owned and package files are replaced or pruned.
      if (Directory.Exists(dest)) {
        NoLinks(dest);
        // Player-added files are copied rather than moved, so the live folder stays intact if a
        // later step fails. The Substring relies on dest having no trailing separator.
        foreach(var path in Directory.GetFiles(dest,"*",SearchOption.AllDirectories)) {
          string rel=path.Substring(dest.Length+1).Replace('\\','/');
          if (rel==StateName || owned.Contains(rel) || expected.Contains(rel)) continue;
          string target=Within(stage,rel); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(path,target);
        }
      }
      // The record is the package manifest itself, written without a byte-order mark. Installed
      // parses it later with ReadManifest.
      File.WriteAllText(Path.Combine(stage,StateName),Json.Serialize(Package),new System.Text.UTF8Encoding(false));
      if(progress!=null)progress(90,"Installing Rekindled...");

      // Last-moment closure check, then two metadata moves: no per-file
      // copy/delete window and no destructive merge of customizations. Only
      // the old rollback directory is deleted, and only launcher-owned or
      // unmodified files inside it.
      RequireClosed();
      // If moving the stage in fails, the old folder is moved back so rpg is not left missing.
      // Because committed stays false, the finally block then deletes the stage.
      if(Directory.Exists(dest)) { Directory.Move(dest,previous); movedOld=true; }
      try { Directory.Move(stage,dest); committed=true; }
      catch { if(movedOld)Directory.Move(previous,dest); movedOld=false; throw; }

      // A file in the previous folder is deleted only if it matches the file now at the same path,
      // matches its hash in the old record, or is the old record. Anything else is left there, and
      // the folder is reported through RetainedBackup.
      if(movedOld) { try {
        foreach(var path in Directory.GetFiles(previous,"*",SearchOption.AllDirectories)) {
          string rel=path.Substring(previous.Length+1).Replace('\\','/');
          string current=Within(dest,rel);
          var oldFile=(old==null?new PackageFile[0]:old.files).FirstOrDefault(f=>f.path.Equals(rel,StringComparison.OrdinalIgnoreCase));
          bool unchangedUserFile=File.Exists(current)&&Hash(path)==Hash(current);
          if(unchangedUserFile||(oldFile!=null&&Hash(path)==oldFile.sha256)||rel==StateName)File.Delete(path);
        }
        // Remove only empty directories. A non-recursive delete of a
        // directory that had been non-empty (an unexpected nested subfolder)
        // throws and fails the install after files were already committed.
        RemoveEmpty(previous);
      } catch (IOException) {
        // Deleting the old directory is cleanup; never mark the new install failed.
        RetainedBackup=previous;
      } catch (UnauthorizedAccessException) {
        RetainedBackup=previous;
      }
      // Remaining edited files keep the folder in place even when no exception occurred, so it is
      // reported in that case too.
      if (Directory.Exists(previous)) RetainedBackup=previous; }
      if(progress!=null)progress(100,"Installed. Ready to play.");
    } finally { if(!committed && Directory.Exists(stage))DeleteStaging(stage,game); }
  }
  /// <summary>
  /// Refuses any path that is not a direct child of the game folder carrying the stage prefix. It
  /// then deletes files and removes the directories left empty.
  /// </summary>
  static void DeleteStaging(string path,string game) {
    if(Path.GetDirectoryName(Path.GetFullPath(path))!=Path.GetFullPath(game)||!Path.GetFileName(path).StartsWith(".rpg-stage-"))throw new IOException("Invalid staging directory.");
    NoLinks(path); foreach(var file in Directory.GetFiles(path,"*",SearchOption.AllDirectories))File.Delete(file); RemoveEmpty(path);
  }
  /// <summary>
  /// Works depth-first: children are handled first, so a tree with no files disappears completely
  /// while any file keeps its ancestors.
  /// </summary>
  static void RemoveEmpty(string path) {
    foreach(var child in Directory.GetDirectories(path))RemoveEmpty(child);
    if(!Directory.EnumerateFileSystemEntries(path).Any())Directory.Delete(path);
  }

  // Removes only launcher-owned files whose installed content still matches the
  // shipped manifest. Files the player added or edited inside the mod folder
  // are preserved in place (the folder itself is kept while anything remains),
  // and the count of preserved files is returned.
  public int Uninstall(string game) { game=ValidateGame(game);RequireClosed(); string mod=Path.Combine(game,"rpg"); var old=Installed(game); if(old==null)throw new IOException("This installation is not managed by the launcher. No files were removed."); int preserved=0;
    // Files already missing are skipped and not counted as preserved.
    foreach(var f in old.files){string path=Within(mod,f.path);if(File.Exists(path)){if(Hash(path)==f.sha256)File.Delete(path);else preserved++;}}
    // The record is removed even when edited files are kept, so Installed then reports no install
    // in this folder.
    File.Delete(Path.Combine(mod,StateName));
    RemoveEmpty(mod);
    return preserved; }
  /// <summary>
  /// Starts the executable in rpg with the game folder as both working directory and an environment
  /// variable. UseShellExecute must be false for EnvironmentVariables to apply. The caller owns the
  /// returned Process.
  /// </summary>
  public Process Play(string game) {
    game=ValidateGame(game); var exe=Path.Combine(game,"rpg","openjkdf2-64.exe");
    if(!File.Exists(exe))throw new IOException("Install Rekindled first.");
    var psi=new ProcessStartInfo(exe){WorkingDirectory=game,UseShellExecute=false}; psi.EnvironmentVariables["OPENJKDF2_ROOT"]=game; return Process.Start(psi);
  }
}
}
