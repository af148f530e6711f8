/*
 * Static wrappers around MessageBox for errors, warnings, information and yes/no questions. Most
 * of them check PopupMessagesEnabled and return a fixed DialogResult instead of showing anything,
 * but ShowError(string), ShowException(Exception) and ShowYesNoQs always show a box. The exception
 * overloads first trace the exception to the log. They then either skip SilentException or, in the
 * overload with a caption, pass the message through GetDialogMessage.
 */
using System;
using System.Windows.Forms;
using EvteTo.Vim.Client.Common.Localization;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.Exceptions;

namespace EvteTo.Vim.Client.Common.Util
{
    public class Dialogs
    {
        /// <summary>
        /// A mutable process-wide switch; only the overloads that check it are silenced when it is
        /// false.
        /// </summary>
        public static bool PopupMessagesEnabled = true;

        public static DialogResult ShowError(string text)
        {
            // Shows the box even when PopupMessagesEnabled is false.
            return MessageBox.Show(text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult ShowWarning(string text,
                                               string caption,
                                               MessageBoxButtons btns,
                                               MessageBoxDefaultButton defaultBtn)
        {

            // When silenced, it returns the answer a user taking the go-ahead choice would give:
            // OK for OK and OKCancel, Yes for YesNo and YesNoCancel, Ignore for AbortRetryIgnore,
            // and Retry for RetryCancel.
            if (!Dialogs.PopupMessagesEnabled)
            {
                if (btns == MessageBoxButtons.OK || btns == MessageBoxButtons.OKCancel)
                {
                    return DialogResult.OK;
                }
                else if (btns == MessageBoxButtons.YesNo || btns == MessageBoxButtons.YesNoCancel)
                {
                    return DialogResult.Yes;
                }
                else if (btns == MessageBoxButtons.AbortRetryIgnore)
                {
                    return DialogResult.Ignore;
                }
                else if (btns == MessageBoxButtons.RetryCancel)
                {
                    return DialogResult.Retry;
                }
                else
                {
                    return DialogResult.None;
                }

            }
            return MessageBox.Show(text, caption, btns, MessageBoxIcon.Warning, defaultBtn);
        }

        public static void ShowException(Exception e)
        {
            // The exception is traced before the SilentException check, so silent exceptions are
            // still logged.
            Log.Trace(e, "ShowExcp");

            if (e is SilentException)
                return;

            // Shows the raw message through the ungated overload, without GetDialogMessage
            // filtering.
            ShowError(e.Message);
        }

        public static DialogResult ShowError(string text, string caption)
        {
            // Returns None when silenced, so a caller can tell a suppressed box from one the user
            // closed with OK.
            if (!Dialogs.PopupMessagesEnabled)
            {
                return DialogResult.None;
            }
            return MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult ShowException(Exception e, string caption)
        {
            Log.Trace(e, "ShowExcp");

            string text = GetDialogMessage(e);

            return ShowError(text, caption);
        }

        /// <summary>
        /// Convert exception message to appropriate format for display in a 
        /// dialog box, particlarly handling known problems we don't want to
        /// see.
        /// </summary>
        /// <param name="e">Exception</param>
        /// <returns>string of error message</returns>
        public static string GetDialogMessage(Exception e)
        {
            // A null exception fails here.
            string text = e.Message;

            // Messages starting with "Vmdb error" raise a debug assert and are replaced by a fixed
            // message in the current locale rather than shown raw.
            if (text.StartsWith("Vmdb error"))
            {
                VpxDebug.Assert(false, "Vmdb error in client code: " +
                text + "\n" + e.StackTrace);
                // The lookup uses the I18N culture rather than the thread's culture.
                text = Strings.ResourceManager.GetString("Common.Util.Unknown", I18N.GetLocale());

            }
            return text;
        }

        public static DialogResult ShowInfo(String text)
        {
            return ShowInfo(text, "vSphere Client");
        }

        public static DialogResult ShowInfo(String text, String caption)
        {
            if (!Dialogs.PopupMessagesEnabled)
            {
                return DialogResult.None;
            }
            const MessageBoxButtons BUTTON = MessageBoxButtons.OK;
            const MessageBoxIcon ICON = MessageBoxIcon.Information;

            return MessageBox.Show(text, caption, BUTTON, ICON);
        }

        public static DialogResult ShowMessage(string text, string caption)
        {
            if (!Dialogs.PopupMessagesEnabled)
            {
                return DialogResult.None;
            }
            return MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult ShowYesNoQs(string text, string caption)
        {
            // Button2 is No, so pressing Enter declines. This overload is not silenced by
            // PopupMessagesEnabled.
            return MessageBox.Show(text, caption
                , MessageBoxButtons.YesNo
                , MessageBoxIcon.Question
                , MessageBoxDefaultButton.Button2);
        }
    }
}
