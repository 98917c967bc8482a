/*
 * Asks the user whether statistics may be sent, saves the answer through TelemetryStore and
 * returns whether sending is now enabled.
 */
using System.Windows.Forms;

namespace PelbeTec
{
    internal static class TelemetryConsent
    {
        /// <summary>
        /// The same text is used for the first prompt and for the edit prompt, which puts the
        /// current state in front of it.
        /// </summary>
        internal const string Description =
            "Помочь NORNEREN статистикой запусков?\n\n" +
            "При выборе «Да» отправляются случайный ID этой установки, ID игровой сессии, " +
            "версия сборки и события: первый запуск, запуск игры, подтверждение работы " +
            "игры раз в минуту и закрытие.\n\n" +
            "Ник, SteamID, HWID, MAC, имя Windows и пути файлов не передаются. IP не " +
            "сохраняется в базе статистики. Работа процесса не доказывает участие в матче.\n\n" +
            "Участие добровольное. «Нет» не мешает игре. Отключить можно ярлыком «Статистика " +
            "NornerenCS» или параметром --telemetry-settings.\n\nРазрешить отправку статистики?";

        /// <summary>
        /// Without edit, a saved decision is returned without asking. Load gives defaults on any
        /// error, so an unreadable file counts as undecided and prompts again. Button2 makes No the
        /// default, so pressing Enter declines. If saving fails, the result is false whatever was
        /// answered, and the stored choice is left unchanged.
        /// </summary>
        internal static bool Ensure(TelemetryStore store, bool edit)
        {
            TelemetryPreferences value = store.Load();
            if (value.decided && !edit)
                return value.enabled;
            string text = Description;
            if (edit)
                text = "Сейчас статистика " + (value.enabled ? "включена" : "выключена") + ". Выбор «Нет» отключает дальнейшую отправку.\n\n" + text;
            bool yes = MessageBox.Show(text, "NORNEREN CS · Статистика",
                MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            if (!store.Decision(yes))
            {
                MessageBox.Show("Не удалось сохранить настройку. Текущий выбор не изменён. Для немедленного прекращения отправки закройте NORNEREN CS. Новый наблюдатель статистики не запускается.",
                    "NORNEREN CS · Статистика", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            return yes;
        }
    }
}
