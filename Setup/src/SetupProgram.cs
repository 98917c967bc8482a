/*
 * Entry point of the installer: with no arguments it shows the setup window, and with
 * "--install-test <folder>" it installs without a window. Either way, the embedded file list and
 * zip payload are read and handed to InstallEngine.Install.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace PelbeTec {
 internal static class SetupProgram {
  /// <summary>
  /// Both resources must exist. The manifest is a JSON array of expected files, and both streams
  /// are disposed here.
  /// </summary>
  internal static void Install(string target,Action<int> progress){var asm=Assembly.GetExecutingAssembly();using(Stream m=asm.GetManifestResourceStream("FileManifest"),d=asm.GetManifestResourceStream("Payload")){if(m==null||d==null)throw new IOException("Installer payload unavailable");var files=new JavaScriptSerializer{MaxJsonLength=8*1024*1024}.Deserialize<InstalledFile[]>(new StreamReader(m).ReadToEnd());InstallEngine.Install(d,target,files,progress);}}
  internal static void Shortcut(string target){Shortcut(target,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));}
  /// <summary>
  /// An existing desktop link is copied into the target before being replaced, and the link path is
  /// written to norneren/shortcut.txt.
  /// </summary>
  internal static void Shortcut(string target,string desktop){string link=Path.Combine(desktop,"NornerenCS.lnk");if(File.Exists(link)){string old=Safety.Under(target,".norneren/previous-shortcut.lnk");Directory.CreateDirectory(Path.GetDirectoryName(old));File.Copy(link,old,false);}
   // The shortcut is created through the WScript.Shell COM object with late binding. It points at
   // the installed executable and uses the target as its working folder.
   dynamic sh=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic s=sh.CreateShortcut(link);s.TargetPath=Path.Combine(target,"NORNEREN CS.exe");s.Arguments="";s.WorkingDirectory=target;s.IconLocation=Path.Combine(target,"norneren/assets/norneren.ico");s.Description="NornerenCS";s.Save();File.WriteAllText(Path.Combine(target,"norneren/shortcut.txt"),link);}
  /// <summary>
  /// Any failure sets exit code 1. It is reported on standard error when arguments were given, and
  /// otherwise in a message box.
  /// </summary>
  [STAThread] static void Main(string[] args){try{if(args.Length==2&&args[0]=="--install-test"){Install(args[1],null);return;}if(args.Length!=0)throw new IOException("Unknown installer arguments");Application.EnableVisualStyles();Application.Run(new SetupForm());}catch(Exception ex){Environment.ExitCode=1;if(args.Length>0)Console.Error.WriteLine(ex.Message);else MessageBox.Show(ex.Message,"NORNEREN CS");}}
 }
}
