/*
 * Builds the fixed-size installer window, with a destination box that defaults to a per-user
 * folder, a browse button, shortcut and launch options, a progress bar, and one button that first
 * installs and then closes. Installation runs off the UI thread through SetupProgram.Install.
 * After that, the optional desktop shortcut is made and the installed executable is started.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace PelbeTec {
 internal sealed class SetupForm : Form {
  /// <summary>
  /// Set once installation succeeds; the same button then closes the form instead of installing
  /// again.
  /// </summary>
  bool installed=false;
  TextBox destination=new TextBox();Button install=new Button();ProgressBar progress=new ProgressBar();Label status=new Label();CheckBox shortcut=new CheckBox(),launch=new CheckBox();
  public SetupForm(){Text="Установка NornerenCS";ClientSize=new Size(660,475);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(12,17,25);ForeColor=Color.White;Font=new Font("Segoe UI",10);
   Controls.Add(new Label{Text="NornerenCS",Font=new Font("Segoe UI",28,FontStyle.Bold),Location=new Point(28,26),Size=new Size(600,60),ForeColor=Color.FromArgb(255,137,32)});
   Controls.Add(new Label{Text="Ваш клиент. Серверы NORNEREN Monitor.\nВерсия 1.0.2 · установщик r5 · GSClient",Location=new Point(30,98),Size=new Size(590,48),ForeColor=Color.FromArgb(168,181,199)});
   // Default target is per-user: LocalApplicationData\Programs\NornerenCS.
   Controls.Add(new Label{Text="Папка установки",Location=new Point(30,166),AutoSize=true});destination.SetBounds(30,194,486,30);destination.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","NornerenCS");Controls.Add(destination);
   // Replaces the text only when the dialog is confirmed; the chosen folder is still checked later
   // by the install engine.
   var browse=new Button{Text="Обзор…",Location=new Point(529,192),Size=new Size(102,32)};browse.Click+=delegate{using(var dialog=new FolderBrowserDialog{Description="Выберите новую пустую папку NORNEREN CS"}){if(dialog.ShowDialog()==DialogResult.OK)destination.Text=dialog.SelectedPath;}};Controls.Add(browse);
   shortcut.Text="Создать ярлык на рабочем столе";shortcut.Checked=true;shortcut.SetBounds(30,238,400,24);Controls.Add(shortcut);
   launch.Text="Запустить после установки";launch.Checked=true;launch.SetBounds(30,265,400,24);Controls.Add(launch);
   Controls.Add(new Label{Text="Статистика запусков добровольная: выбор «Да» / «Нет» при первом запуске.\nНастройки: зажмите Shift и откройте единственный ярлык NornerenCS.\nОписание: norneren/СТАТИСТИКА.txt. Отказ не мешает игре.",Location=new Point(30,296),Size=new Size(600,60),ForeColor=Color.FromArgb(168,181,199)});
   progress.SetBounds(30,366,600,12);Controls.Add(progress);status.SetBounds(30,395,395,62);status.Text="Существующие файлы не перезаписываются.";status.ForeColor=Color.FromArgb(168,181,199);Controls.Add(status);
   install.Text="Установить";install.SetBounds(448,400,182,48);install.BackColor=Color.FromArgb(255,126,18);install.ForeColor=Color.FromArgb(12,17,25);install.FlatStyle=FlatStyle.Flat;Controls.Add(install);
   // The path is read once, before the inputs are disabled. Progress reports arrive on a worker
   // thread, so each one is posted to the UI thread with BeginInvoke. After the await the code is
   // back on the UI thread, where the shortcut and launch run. Any exception shows its message in
   // the status label and re-enables the inputs, so another folder can be tried.
   install.Click+=async delegate{if(installed){Close();return;}var path=destination.Text;install.Enabled=destination.Enabled=browse.Enabled=false;status.Text="Устанавливаем и проверяем файлы…";try{await System.Threading.Tasks.Task.Run(()=>SetupProgram.Install(path,p=>BeginInvoke(new Action(()=>progress.Value=p))));if(shortcut.Checked)SetupProgram.Shortcut(path);status.Text="NornerenCS установлен.";installed=true;install.Text="Готово";install.Enabled=true;if(launch.Checked){var start=new System.Diagnostics.ProcessStartInfo(Path.Combine(path,"NORNEREN CS.exe"));start.WorkingDirectory=path;System.Diagnostics.Process.Start(start);}}catch(Exception ex){status.Text=ex.Message;install.Enabled=destination.Enabled=browse.Enabled=true;}};}
 }
}
