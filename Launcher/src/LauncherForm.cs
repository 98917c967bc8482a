/*
 * Builds the launcher's fixed-size main window and runs its two button actions off the UI thread.
 * The constructor places labels, logo, buttons and links at absolute coordinates. The play and
 * update buttons both go through RunAction, which disables them, runs the chosen work on a pool
 * thread and writes the returned text or the error message into the shared status label. Icon and
 * logo load only if their files exist, so a missing asset leaves the default icon or an empty
 * picture box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelbeTec
{
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Starts with the installed version and afterwards holds each action's outcome or error
        /// text.
        /// </summary>
        private readonly Label status = new Label();
        private readonly Button play = new Button();
        private readonly Button update = new Button();

        public LauncherForm()
        {
            Text = "NORNEREN CS"; ClientSize = new Size(760, 470); MinimumSize = new Size(690, 450); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(10, 14, 20); ForeColor = Color.FromArgb(235, 239, 245); Font = new Font("Segoe UI", 10F);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            string iconPath = Path.Combine(Program.Root, "norneren/assets/norneren.ico");
            if (File.Exists(iconPath)) Icon = new Icon(iconPath);
            PictureBox logo = new PictureBox { Location = new Point(32, 30), Size = new Size(120, 120), SizeMode = PictureBoxSizeMode.Zoom };
            string logoPath = Path.Combine(Program.Root, "norneren/assets/logo.png");
            if (File.Exists(logoPath)) logo.Image = Image.FromFile(logoPath);
            Controls.Add(logo);
            Add("NORNEREN CS", 174, 36, 540, 56, 30, Color.White);
            Add("Серверы NORNEREN Monitor. Ваш следующий матч.", 176, 102, 530, 30, 11, Color.FromArgb(155, 168, 185));
            Panel divider = new Panel { Location = new Point(32, 174), Size = new Size(696, 1), BackColor = Color.FromArgb(41, 49, 64) };
            Controls.Add(divider);
            Add("ГОТОВ К ИГРЕ", 32, 200, 620, 23, 9, Color.FromArgb(255, 139, 36));
            Add("Counter-Strike 1.6", 32, 230, 620, 40, 22, Color.White);
            status.SetBounds(34, 278, 680, 46);
            status.ForeColor = Color.FromArgb(155, 168, 185);
            status.Text = "Версия " + Program.Version() + "  ·  Проверка файлов перед запуском";
            Controls.Add(status);
            Style(play, "Играть", 32, 340, 270, true);
            // PlayObserved can block until the game exits, so the buttons can stay disabled for
            // the whole match while the window itself stays responsive.
            play.Click += async (_, __) => await RunAction(delegate { Program.PlayObserved(); return "Игра запущена. Приятного матча!"; });
            Style(update, "Проверить обновления", 316, 340, 240, false);
            update.Click += async (_, __) => await RunAction(delegate {
                // Files are replaced in place, so the update is refused while this install's game
                // runs; the exception text becomes the status line.
                if (Program.Running()) throw new IOException("Закройте игру перед обновлением.");
                // Apply returns false when the remote build is not newer, so the message tells an
                // applied update from a current install; Version() is read after Apply to show the
                // new number.
                return UpdateTransport.Apply(new Uri(UpdateTransport.Channel), false) ? "Обновлено до " + Program.Version() : "Установлена актуальная версия.";
            });
            LinkLabel monitor = new LinkLabel { Text = "Серверы NORNEREN Monitor", Location = new Point(34, 421), AutoSize = true, LinkColor = Color.FromArgb(164, 176, 192), ActiveLinkColor = Color.FromArgb(255, 139, 36) };
            monitor.LinkClicked += delegate { System.Diagnostics.Process.Start("https://monitor.cs-updates.example/"); };
            Controls.Add(monitor);
            LinkLabel site = new LinkLabel { Text = "Сайт NORNEREN CS", Location = new Point(590, 421), AutoSize = true, LinkColor = Color.FromArgb(164, 176, 192), ActiveLinkColor = Color.FromArgb(255, 139, 36) };
            site.LinkClicked += delegate { System.Diagnostics.Process.Start("https://www.cs-updates.example/client/"); };
            Controls.Add(site);
        }
        private void Add(string text, int x, int y, int w, int h, int size, Color color) { Controls.Add(new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = new Font("Segoe UI", size, FontStyle.Bold), ForeColor = color }); }
        /// <summary>
        /// Both buttons are 51 pixels high; primary picks an orange fill with dark text, otherwise
        /// a dark fill with white text.
        /// </summary>
        private void Style(Button b, string text, int x, int y, int w, bool primary)
        { b.Text = text; b.SetBounds(x, y, w, 51); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(47, 59, 75); b.BackColor = primary ? Color.FromArgb(255, 126, 18) : Color.FromArgb(23, 31, 43); b.ForeColor = primary ? Color.FromArgb(16, 20, 26) : Color.White; b.Font = new Font("Segoe UI", 11F, FontStyle.Bold); Controls.Add(b); }
        private async Task RunAction(Func<string> action)
        {
            // Disabling both buttons first keeps a second action from starting while one is still
            // running.
            play.Enabled = update.Enabled = false;
            status.Text = "Проверяем файлы…";
            // The await resumes on the UI thread. A WebException, such as an aborted download, is
            // reported as an unavailable channel, other failures show their own message, and the
            // buttons are re-enabled in every case.
            try { status.Text = await Task.Run(action); }
            catch (WebException) { status.Text = "Канал обновлений пока недоступен. Можно играть в установленную версию."; }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { play.Enabled = update.Enabled = true; }
        }
    }
}
