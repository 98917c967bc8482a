/*
 * Plain data types for a release manifest of hashed files, and for a journal that records, for
 * each file, whether it existed and its hashes before and after applying.
 */
namespace PelbeTec {
 public sealed class ReleaseFile{public string path;public string blob;public string sha256;public string fromSha256;public long size;}
 public sealed class ReleaseManifest{public int build;public string version;public ReleaseFile[] files;}
 public sealed class JournalFile{public string path;public bool existed;public string sha256;public string appliedSha256;}
 public sealed class Journal{public string id;public int build;public string version;public JournalFile[] files;public bool completed;}
}
