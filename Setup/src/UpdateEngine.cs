/*
 * Installs signed update packages into a root as journaled transactions. ReadManifest checks an
 * RSA SHA-256 signature over the raw manifest bytes, then validates each entry against the allowed
 * set, the pins and size limits. ApplyLocal requires a higher build than both the caller's and the
 * recorded release. It hashes payloads and current targets, stages copies in a per-transaction
 * folder, writes an incomplete journal, then replaces targets one by one. Recover runs first, on
 * any failure and after success: it records a completed release or rolls back an incomplete
 * journal.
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
    public sealed class UpdateEngine
    {
        /// <summary>
        /// Pins are core files that are verified but never updated; allowed lists the relative
        /// paths an update may write.
        /// </summary>
        private readonly string root, key; private readonly IDictionary<string,string> pins; private readonly HashSet<string> allowed;
        /// <summary>
        /// Called with the file index after each target is written.
        /// </summary>
        internal Action<int> AfterApply;
        private readonly JavaScriptSerializer json=new JavaScriptSerializer();
        public UpdateEngine(string root, IDictionary<string,string> pins, HashSet<string> allowed, string publicKey){ this.root=Path.GetFullPath(root); this.pins=pins; this.allowed=allowed; key=publicKey; }
        /// <summary>
        /// Resolved through Under on every access, so the reparse-point checks repeat each time.
        /// </summary>
        private string JournalPath { get { return Safety.Under(root, ".norneren/journal.json"); } }
        public ReleaseManifest ReadManifest(string package)
        {
            var bytes=File.ReadAllBytes(Safety.Under(package,"manifest.json")); if(bytes.Length>131072) throw new IOException("Manifest too large");
            var sig=File.ReadAllText(Safety.Under(package,"manifest.sig")); if(sig.Length>2048) throw new IOException("Signature too large");
            // The signature is checked against the exact bytes before any JSON is parsed;
            // PersistKeyInCsp false keeps the imported key out of the key container.
            using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);if(!rsa.VerifyData(bytes,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(sig))) throw new IOException("Подпись обновления неверна.");}
            var m=json.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(bytes));
            // A manifest needs 1 to 128 files, a build of at least 1 and a version.
            if(m==null||m.files==null||m.files.Length<1||m.files.Length>128||m.build<1||string.IsNullOrWhiteSpace(m.version)) throw new IOException("Invalid release manifest");
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
            foreach(var f in m.files)
            {
                // Paths must be allowed, unpinned and unique ignoring case.
                if(f==null||!allowed.Contains(f.path)||pins.ContainsKey(f.path)||!seen.Add(f.path)) throw new IOException("Update file is not NORNEREN-owned");
                // The results are discarded; these calls only throw on unsafe paths.
                Safety.Under(root,f.path); Safety.Under(package,f.blob);
                if(!Regex.IsMatch(f.blob,"^[A-Za-z0-9_-]+\\.bin$")||!Regex.IsMatch(f.sha256??"","^[a-f0-9]{64}$")||f.size<0||f.size>16777216) throw new IOException("Invalid payload descriptor");
                // Four 16 MiB files total exactly 67108864 and pass; one byte more fails.
                total+=f.size; if(total>67108864) throw new IOException("Update exceeds size limit");
            }
            return m;
        }
        public void ApplyLocal(string package,int currentBuild)
        {
            // Recover runs first so an interrupted earlier update is settled before the core
            // check.
            Recover(); Safety.VerifyCore(root,pins);
            var releaseFile=Safety.Under(root,".norneren/release.json");
            if(File.Exists(releaseFile))
            {
                var currentRelease=json.Deserialize<ReleaseManifest>(File.ReadAllText(releaseFile));
                // If the caller passes 5 and release.json says 7, a manifest with build 7 is
                // rejected and build 8 accepted.
                currentBuild=Math.Max(currentBuild,currentRelease.build);
            }
            var m=ReadManifest(package);
            if(m.build<=currentBuild) throw new IOException("Update downgrade or replay rejected");
            var id=Guid.NewGuid().ToString("N"); var tx=Safety.Under(root,".norneren/transactions/"+id);
            var rows=new List<JournalFile>();
            // Each payload must match its size and hash, and an existing target must match
            // fromSha256. A row records the prior hash (null when the target is absent) and the
            // new one.
            foreach(var f in m.files){var src=Safety.Under(package,f.blob);if(!File.Exists(src)||new FileInfo(src).Length!=f.size||Safety.FileHash(src)!=f.sha256)throw new IOException("Хеш обновления не совпадает.");var dest=Safety.Under(root,f.path);var existed=File.Exists(dest);var current=existed?Safety.FileHash(dest):null;if(existed&&(string.IsNullOrEmpty(f.fromSha256)||current!=f.fromSha256))throw new IOException("Файл изменён пользователем: "+f.path);rows.Add(new JournalFile{path=f.path,existed=existed,sha256=current,appliedSha256=f.sha256});}
            Directory.CreateDirectory(tx);
            // Copies are named by index so Recover finds each row's ".old" backup.
            for(int i=0;i<m.files.Length;i++){var f=m.files[i];File.Copy(Safety.Under(package,f.blob),Path.Combine(tx,i+".new"));if(rows[i].existed)File.Copy(Safety.Under(root,f.path),Path.Combine(tx,i+".old"));}
            var j=new Journal{id=id,build=m.build,version=m.version,files=rows.ToArray(),completed=false};
            // The journal is written with completed false before any target changes, so an
            // interruption leaves a rollback record.
            Safety.WriteAtomic(JournalPath,Encoding.UTF8.GetBytes(json.Serialize(j)));
            try
            {
                for(int i=0;i<m.files.Length;i++)
                {
                    var f=m.files[i];var dest=Safety.Under(root,f.path);var now=File.Exists(dest);
                    // Targets are rechecked just before writing against the state recorded during
                    // planning.
                    if(now!=rows[i].existed||(rows[i].existed&&Safety.FileHash(dest)!=rows[i].sha256))throw new IOException("File changed during update");
                    var data=File.ReadAllBytes(Path.Combine(tx,i+".new"));if(Safety.Hash(data)!=f.sha256)throw new IOException("Staged data changed");
                    Safety.WriteAtomic(dest,data); if(AfterApply!=null) AfterApply(i);
                }
                Safety.VerifyCore(root,pins);
                // Recover then writes release.json from the completed journal.
                j.completed=true; Safety.WriteAtomic(JournalPath,Encoding.UTF8.GetBytes(json.Serialize(j))); Recover();
            }
            catch { Recover(); throw; }
        }
        public void Recover()
        {
            // With no journal there is nothing to recover.
            if(!File.Exists(JournalPath)) return; var j=json.Deserialize<Journal>(File.ReadAllText(JournalPath));
            if(j==null||!Regex.IsMatch(j.id??"","^[a-f0-9]{32}$")||j.files==null||j.files.Length>128) throw new IOException("Invalid recovery journal");
            if(j.completed)
            {
                // Runs only while build and version are set; a rolled-back journal has them
                // cleared.
                if(j.build>0&&!string.IsNullOrWhiteSpace(j.version)) Safety.WriteAtomic(Safety.Under(root,".norneren/release.json"),Encoding.UTF8.GetBytes(json.Serialize(new{build=j.build,version=j.version})));
            }
            else
            {
                for(int i=0;i<j.files.Length;i++){
                    var row=j.files[i];if(!allowed.Contains(row.path)||pins.ContainsKey(row.path))throw new IOException("Invalid recovery target");
                    var dest=Safety.Under(root,row.path);var old=Safety.Under(root,".norneren/transactions/"+j.id+"/"+i+".old");
                    var now=File.Exists(dest)?Safety.FileHash(dest):null;
                    // Three cases per row: a prior hash (including null for an absent file) needs
                    // no action; the applied hash is restored from ".old" or the new file deleted;
                    // any other hash is left.
                    if(now==row.sha256){}
                    else if(now==row.appliedSha256){if(row.existed){if(!File.Exists(old)||Safety.FileHash(old)!=row.sha256)throw new IOException("Recovery backup mismatch");Safety.WriteAtomic(dest,File.ReadAllBytes(old));}else if(File.Exists(dest))File.Delete(dest);}
                    // Any third hash belongs to a newer write; leave it untouched.
                }
                // Clearing build and version makes later Recover calls skip the release write.
                j.completed=true;j.build=0;j.version=null;Safety.WriteAtomic(JournalPath,Encoding.UTF8.GetBytes(json.Serialize(j)));
            }
        }
    }
}
