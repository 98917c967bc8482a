/*
 * Applies signed update packages to an installation, with a journal so that a failed update can be
 * rolled back. ReadManifest checks an RSA SHA-256 signature over the raw manifest bytes before
 * parsing, then limits each entry to allowed, unpinned paths and bounded sizes. ApplyLocal runs
 * Recover first, verifies pinned core files and rejects builds that are not newer. It checks every
 * payload and existing target hash, stages copies in a per-transaction folder, writes an
 * incomplete journal, then replaces targets atomically. Recover either records a completed build
 * in release.json or restores files still holding the applied content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PelbeTec
{
 /// <summary>
 /// fromSha256 is the hash an existing target must have before it may be replaced.
 /// </summary>
 public sealed class ReleaseFile
 {
  public string path; public string blob; public string sha256; public string fromSha256; public long size;
 }
 public sealed class ReleaseManifest { public int build;public string version;public ReleaseFile[] files; }
 /// <summary>
 /// existed and sha256 describe the target before the update; appliedSha256 is its content after.
 /// </summary>
 public sealed class JournalFile { public string path;public bool existed;public string sha256;public string appliedSha256; }
 public sealed class Journal { public string id;public int build;public string version;public JournalFile[] files;public bool completed; }
 public static class Safety
 {
  /// <summary>
  /// Returns 64 lowercase hex characters.
  /// </summary>
  public static string Hash(byte[] b){using(SHA256 s=SHA256.Create()){return BitConverter.ToString(s.ComputeHash(b)).Replace("-","").ToLowerInvariant();}}
  public static string FileHash(string p){using(FileStream s=File.OpenRead(p))using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
  public static string Under(string root,string relative){
   // Only forward-slash relative paths are accepted; backslashes, rooted paths and paths over 220
   // characters are rejected.
   if(string.IsNullOrWhiteSpace(relative)||relative.Length>220||relative.Contains("\\")||Path.IsPathRooted(relative))throw new IOException("Invalid relative path");
   // Empty segments (leading, trailing or doubled slashes), dot segments, trailing dots or spaces,
   // invalid characters and device names are rejected. Example: "nul.txt" fails, but "console"
   // passes because the name must end or be followed by a dot.
   foreach(string part in relative.Split('/')) if(part=="."||part==".."||part.Length==0||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\\.)",RegexOptions.IgnoreCase))throw new IOException("Unsafe path");
   // The root gets a trailing separator so that "C:\Game" does not accept "C:\GameX\...". The
   // comparison ignores case.
   string rs=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,full=Path.GetFullPath(Path.Combine(rs,relative.Replace('/',Path.DirectorySeparatorChar)));
   if(!full.StartsWith(rs,StringComparison.OrdinalIgnoreCase))throw new IOException("Path escapes installation");
   string checkPath=Path.GetFullPath(root);string ancestor=checkPath;
   // Walks from the root up to the drive and rejects any reparse point along the way.
   while(!string.IsNullOrEmpty(ancestor)){if((Directory.Exists(ancestor)||File.Exists(ancestor))&&(File.GetAttributes(ancestor)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse installation ancestor");ancestor=Path.GetDirectoryName(ancestor);}
   if((Directory.Exists(checkPath)||File.Exists(checkPath))&&(File.GetAttributes(checkPath)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse installation root");
   // Checks each existing component below the root; parts that do not exist yet are skipped, so
   // new files pass.
   foreach(string part in relative.Split('/')){checkPath=Path.Combine(checkPath,part);if((Directory.Exists(checkPath)||File.Exists(checkPath))&&(File.GetAttributes(checkPath)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse path denied");}
   return full;
  }
  public static void VerifyCore(string root,IDictionary<string,string> pins)
  {
   foreach(var p in pins)
   {
    string path=Under(root,p.Key);
    if(!File.Exists(path)||FileHash(path)!=p.Value)throw new IOException("Повреждён файл ядра: "+p.Key+". Установите проверенную версию NORNEREN CS.");
   }
  }
  /// <summary>
  /// The temporary file sits next to the target, so the replace or move stays on the same volume.
  /// </summary>
  public static void WriteAtomic(string path,byte[] data){Directory.CreateDirectory(Path.GetDirectoryName(path));string tmp=path+".norneren-new-"+Guid.NewGuid().ToString("N");File.WriteAllBytes(tmp,data);if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}
 }
 public sealed class UpdateEngine
 {
  /// <summary>
  /// allowed lists the relative paths an update may touch; pins maps core files to hashes and must
  /// never be written.
  /// </summary>
  readonly string root,key;readonly IDictionary<string,string> pins;readonly HashSet<string> allowed;
  readonly JavaScriptSerializer json=new JavaScriptSerializer();
  /// <summary>
  /// Called with the file index after each target write.
  /// </summary>
  internal Action<int> AfterApply;
  public UpdateEngine(string root,IDictionary<string,string> pins,HashSet<string> allowed,string publicKey){this.root=Path.GetFullPath(root);this.pins=pins;this.allowed=allowed;key=publicKey;}
  string JournalPath{get{return Safety.Under(root,".norneren/journal.json");}}
  public ReleaseManifest ReadManifest(string package)
  {
   // The size limit is checked after the whole file has been read.
   byte[] m=File.ReadAllBytes(Safety.Under(package,"manifest.json"));if(m.Length>131072)throw new IOException("Manifest too large");
   string sig=File.ReadAllText(Safety.Under(package,"manifest.sig"));if(sig.Length>2048)throw new IOException("Signature too large");
   using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);if(!rsa.VerifyData(m,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(sig)))throw new IOException("Подпись обновления неверна.");}
   ReleaseManifest manifest=json.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(m));
   if(manifest==null||manifest.files==null||manifest.files.Length<1||manifest.files.Length>128||manifest.build<1||string.IsNullOrWhiteSpace(manifest.version))throw new IOException("Invalid release manifest");
   HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
   // Under is called only to validate; results are discarded. Example: five 16 MiB payloads reach
   // 80 MiB on the fifth and are rejected.
   foreach(var f in manifest.files){if(f==null||!allowed.Contains(f.path)||pins.ContainsKey(f.path)||!seen.Add(f.path))throw new IOException("Update file is not NORNEREN-owned");Safety.Under(root,f.path);Safety.Under(package,f.blob);if(!Regex.IsMatch(f.blob,"^[A-Za-z0-9_-]+\\.bin$")||!Regex.IsMatch(f.sha256??"","^[a-f0-9]{64}$")||f.size<0||f.size>16*1024*1024)throw new IOException("Invalid payload descriptor");total+=f.size;if(total>64L*1024*1024)throw new IOException("Update exceeds size limit");}
   return manifest;
  }
  public void ApplyLocal(string package,int currentBuild)
  {
   // A leftover transaction is rolled back or recorded before release.json is read.
   Recover();Safety.VerifyCore(root,pins);string descriptor=Safety.Under(root,".norneren/release.json");
   // Example: with a caller build of 5 and a recorded build of 7, a manifest for build 7 is
   // rejected as a replay.
   if(File.Exists(descriptor)){ReleaseManifest installed=json.Deserialize<ReleaseManifest>(File.ReadAllText(descriptor));currentBuild=Math.Max(currentBuild,installed.build);}
   ReleaseManifest m=ReadManifest(package);if(m.build<=currentBuild)throw new IOException("Update downgrade or replay rejected");
   string id=Guid.NewGuid().ToString("N"),work=Safety.Under(root,".norneren/transactions/"+id);List<JournalFile> files=new List<JournalFile>();
   // Entries keep manifest order, so journal index i matches staged files i.new and i.old. New
   // files need no fromSha256.
   foreach(var f in m.files){string src=Safety.Under(package,f.blob);if(!File.Exists(src)||new FileInfo(src).Length!=f.size||Safety.FileHash(src)!=f.sha256)throw new IOException("Хеш обновления не совпадает.");string target=Safety.Under(root,f.path);bool existed=File.Exists(target);string current=existed?Safety.FileHash(target):null;if(existed&&(string.IsNullOrEmpty(f.fromSha256)||current!=f.fromSha256))throw new IOException("Файл изменён пользователем: "+f.path);files.Add(new JournalFile{path=f.path,existed=existed,sha256=current,appliedSha256=f.sha256});}
   Directory.CreateDirectory(work);for(int i=0;i<m.files.Length;i++){ReleaseFile f=m.files[i];File.Copy(Safety.Under(package,f.blob),Path.Combine(work,i+".new"));if(files[i].existed)File.Copy(Safety.Under(root,f.path),Path.Combine(work,i+".old"));}
   Journal journal=new Journal{id=id,build=m.build,version=m.version,files=files.ToArray(),completed=false};
   // The journal is written before any target changes, so an interruption after this point is
   // rolled back by Recover.
   Safety.WriteAtomic(JournalPath,Encoding.UTF8.GetBytes(json.Serialize(journal)));
   try
   {
    // Target state and staged bytes are checked again just before each write.
    for(int i=0;i<m.files.Length;i++){ReleaseFile f=m.files[i];string target=Safety.Under(root,f.path);if(File.Exists(target)!=files[i].existed||files[i].existed&&Safety.FileHash(target)!=files[i].sha256)throw new IOException("File changed during update");byte[] data=File.ReadAllBytes(Path.Combine(work,i+".new"));if(Safety.Hash(data)!=f.sha256)throw new IOException("Staged data changed");Safety.WriteAtomic(target,data);if(AfterApply!=null)AfterApply(i);}
    // The final Recover writes release.json from the completed journal. Any failure above rolls
    // back first and then rethrows.
    Safety.VerifyCore(root,pins);journal.completed=true;Safety.WriteAtomic(JournalPath,Encoding.UTF8.GetBytes(json.Serialize(journal)));Recover();
   }
   catch{Recover();throw;}
  }
  public void Recover()
  {
   if(!File.Exists(JournalPath))return;Journal j=json.Deserialize<Journal>(File.ReadAllText(JournalPath));
   if(j==null||!Regex.IsMatch(j.id??"","^[a-f0-9]{32}$")||j.files==null||j.files.Length>128)throw new IOException("Invalid recovery journal");
   // A completed journal with a build rewrites release.json on every call. A rolled-back journal
   // has build 0 and writes nothing.
   if(j.completed){if(j.build>0&&!string.IsNullOrWhiteSpace(j.version))Safety.WriteAtomic(Safety.Under(root,".norneren/release.json"),Encoding.UTF8.GetBytes(json.Serialize(new{build=j.build,version=j.version})));}
   else
   {
    for(int i=0;i<j.files.Length;i++){
     JournalFile jf=j.files[i];if(!allowed.Contains(jf.path)||pins.ContainsKey(jf.path))throw new IOException("Invalid recovery target");
     string target=Safety.Under(root,jf.path);string backup=Safety.Under(root,".norneren/transactions/"+j.id+"/"+i+".old");
     string current=File.Exists(target)?Safety.FileHash(target):null;
     // Files still in their original state, or whose content matches neither hash (for example,
     // edited by the user), are left alone.
     if(current==jf.sha256)continue;if(current!=jf.appliedSha256)continue;
     // Only a backup whose hash matches the recorded original is restored; files the update
     // created are deleted.
     if(jf.existed){if(!File.Exists(backup)||Safety.FileHash(backup)!=jf.sha256)throw new IOException("Recovery backup mismatch");Safety.WriteAtomic(target,File.ReadAllBytes(backup));}
     else if(File.Exists(target))File.Delete(target);
    }
    // The rolled-back journal is marked completed with no build, so later runs skip it.
    j.completed=true;j.build=0;j.version=null;
    Safety.WriteAtomic(JournalPath,Encoding.UTF8.GetBytes(json.Serialize(j)));
   }
  }
 }
}
