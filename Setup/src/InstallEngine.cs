/*
 * Installs a product from a zip stream into a new empty folder and later removes it using a JSON
 * record kept under the root. Install checks the root and every zip entry against the expected
 * list before writing anything, then extracts and hash-checks each file and writes the record
 * last. Uninstall rereads that record through ValidateInstallation before it deletes anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
namespace PelbeTec {
 public sealed class InstalledFile{public string path;public string sha256;public long size;}
 public sealed class InstallRecord{public string product;public string root;public InstalledFile[] files;}
 public static class InstallEngine {
  /// <summary>
  /// Rejects a resolved root shorter than 8 characters, a drive root, the Windows folder or the
  /// user profile, comparing without regard to case; for example "C:\" trims to "C:" and fails,
  /// while "C:\Games" passes.
  /// </summary>
  public static void ValidateRoot(string root){string full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);if(!(full.Length>=8&&!String.Equals(full,Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)&&!String.Equals(full,Environment.GetFolderPath(Environment.SpecialFolder.Windows),StringComparison.OrdinalIgnoreCase)&&!String.Equals(full,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),StringComparison.OrdinalIgnoreCase)))throw new IOException("Выберите отдельную папку NORNEREN CS.");Safety.Under(full,"norneren/installed.json");}
  public static void Install(Stream zipStream,string root,InstalledFile[] expected,Action<int> progress){root=Path.GetFullPath(root);ValidateRoot(root);if(Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any())throw new IOException("Папка не пуста. Выберите новую папку — существующие файлы не будут перезаписаны.");
   // Keys ignore case, so two expected paths that differ only in case make Add throw before any
   // file is written.
   var map=new Dictionary<string,InstalledFile>(StringComparer.OrdinalIgnoreCase);foreach(var f in expected){Safety.Under(root,f.path);map.Add(f.path,f);}
   // The whole archive is checked before any write. Entry count and names must match the expected
   // list exactly, and each size must match its entry. No entry may exceed 512 MiB. Entries marked
   // as reparse points, or carrying the Unix symlink mode 0xA000 in the high attribute bits, are
   // refused.
   var created=new List<string>();using(var zip=new ZipArchive(zipStream,ZipArchiveMode.Read,true)){if(zip.Entries.Count!=expected.Length)throw new IOException("Неверное число файлов установщика.");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in zip.Entries){Safety.Under(root,entry.FullName);if(!seen.Add(entry.FullName)||!map.ContainsKey(entry.FullName)||entry.Length!=map[entry.FullName].size||entry.Length>512L*1024*1024||(entry.ExternalAttributes&(int)FileAttributes.ReparsePoint)!=0||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new IOException("Неверный файл установщика.");}
   // CreateNew never replaces an existing file. The target is recorded before copying, so a partly
   // written file is also removed on failure. Progress is a whole percent; the 3rd of 8 files
   // reports 37.
   Directory.CreateDirectory(root);try{int done=0;foreach(var entry in zip.Entries){string target=Safety.Under(root,entry.FullName);Directory.CreateDirectory(Path.GetDirectoryName(target));using(Stream input=entry.Open(),output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){created.Add(target);input.CopyTo(output);}if(Safety.FileHash(target)!=map[entry.FullName].sha256)throw new IOException("Ошибка проверки: "+entry.FullName);if(progress!=null)progress(++done*100/expected.Length);}
    var record=new InstallRecord{product="NORNEREN CS",root=root,files=expected};Safety.WriteAtomic(Safety.Under(root,"norneren/installed.json"),Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=8*1024*1024}.Serialize(record)));
   }catch{foreach(string path in created)if(File.Exists(path))File.Delete(path);throw;}}}
  public static InstallRecord ValidateInstallation(string root){root=Path.GetFullPath(root);ValidateRoot(root);string record=Safety.Under(root,"norneren/installed.json");if(!File.Exists(record)||new FileInfo(record).Length>8*1024*1024)throw new IOException("Не найдена запись установки NORNEREN CS.");var inst=new JavaScriptSerializer{MaxJsonLength=8*1024*1024}.Deserialize<InstallRecord>(File.ReadAllText(record));if(inst.product!="NORNEREN CS"||!String.Equals(Path.GetFullPath(inst.root),root,StringComparison.OrdinalIgnoreCase)||inst.files==null)throw new IOException("Неверная запись установки.");foreach(var f in inst.files)Safety.Under(root,f.path);return inst;}
  /// <summary>
  /// Only files whose hash still matches the record are deleted. Changed files are kept and counted
  /// in the return value, and missing ones are skipped.
  /// </summary>
  public static int Uninstall(string root){root=Path.GetFullPath(root);var inst=ValidateInstallation(root);string record=Safety.Under(root,"norneren/installed.json");int preserved=0;foreach(var f in inst.files){string path=Safety.Under(root,f.path);if(!File.Exists(path))continue;if(Safety.FileHash(path)==f.sha256)File.Delete(path);else preserved++;}File.Delete(record);var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in inst.files){string dir=Path.GetDirectoryName(Safety.Under(root,f.path));while(dir.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){directories.Add(dir);dir=Path.GetDirectoryName(dir);}}
   // Longest paths come first, so children are emptied before their parents; the root itself is
   // never collected.
   foreach(string dir in directories.OrderByDescending(p=>p.Length))if(Directory.Exists(dir)&&!Directory.EnumerateFileSystemEntries(dir).Any())Directory.Delete(dir);return preserved;}
 }
}
