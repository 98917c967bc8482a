using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelbeTec.Tests
{
    public class LauncherTests
    {
        /// <summary>Shows a LauncherForm, clicks one of its buttons and pumps messages until the status settles.</summary>
        internal static string Click(string button)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var form = new LauncherForm())
                {
                    form.Show();
                    var status = (Label)Field(form, "status");
                    ((Button)Field(form, button)).PerformClick();
                    Stopwatch watch = Stopwatch.StartNew();
                    while ((status.Text == "Проверяем файлы…" || !((Button)Field(form, button)).Enabled) && watch.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(20); }
                    return status.Text;
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        static object Field(object owner, string name) { return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }

        [Fact]
        public void WindowUpdateReportsTheUnreachableChannel()
        {
            Assert.Equal("Канал обновлений пока недоступен. Можно играть в установленную версию.", Click("update"));
        }
    }
}
