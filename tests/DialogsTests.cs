/*
 * Checks Dialogs: which message boxes appear and what caption and text they carry, what each
 * method returns when PopupMessagesEnabled is off, and how GetDialogMessage hides Vmdb errors.
 * Boxes are opened on the Launcher's Windows Forms thread, where a BoxCloser closes each one and
 * records it as "caption: text".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using EvteTo.Vim.Client.Common.Util;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Utils;
using Xunit;

namespace EvteTo.Vim.Client.Tests
{
    public class DialogsTests
    {
        [Fact]
        public void BoxesShowTheirTextAndASilentExceptionNone()
        {
            List<string> boxes = new List<string>();
            // The boxes are modal, so they must run on the thread whose timer lets BoxCloser close
            // them.
            Launcher.OnUiThread(() =>
            {
                using (new BoxCloser(boxes.Add))
                {
                    Dialogs.ShowError("Disk full");
                    Dialogs.ShowWarning("Careful", "Warn", MessageBoxButtons.OK, MessageBoxDefaultButton.Button1);
                    Dialogs.ShowYesNoQs("Sure?", "Ask");
                    Dialogs.ShowMessage("Note", "Tell");
                    Dialogs.ShowException(new Exception("Broken"), "Oops");
                    // A SilentException shows no box, which is why the expected list holds five
                    // entries for six calls.
                    Dialogs.ShowException(new SilentException("Quiet"));
                }
            });
            Assert.Equal(new[] { "Error: Disk full", "Warn: Careful", "Ask: Sure?", "Tell: Note", "Oops: Broken" }, boxes);
        }

        [Fact]
        public void PopupsOffGiveTheResultThatCarriesOn()
        {
            // PopupMessagesEnabled is static, so the finally block turns it back on and later
            // tests still see boxes.
            Dialogs.PopupMessagesEnabled = false;
            try
            {
                MessageBoxButtons[] buttons = { MessageBoxButtons.OKCancel, MessageBoxButtons.YesNoCancel,
                                                MessageBoxButtons.AbortRetryIgnore, MessageBoxButtons.RetryCancel };
                // With no box shown, ShowWarning returns the answer that lets work go on for each
                // button set: OK, Yes, Ignore or Retry.
                Assert.Equal(new[] { DialogResult.OK, DialogResult.Yes, DialogResult.Ignore, DialogResult.Retry },
                             Array.ConvertAll(buttons, b => Dialogs.ShowWarning("t", "c", b, MessageBoxDefaultButton.Button1)));
                // Error, info and plain messages return None when no box is shown.
                Assert.Equal(new[] { DialogResult.None, DialogResult.None, DialogResult.None },
                             new[] { Dialogs.ShowError("t", "c"), Dialogs.ShowInfo("t"), Dialogs.ShowMessage("t", "c") });
            }
            finally
            {
                Dialogs.PopupMessagesEnabled = true;
            }
        }

        [Fact]
        public void VmdbErrorIsHiddenAndAssertedToTheLog()
        {
            // The log is opened first so that the assertion text is written to a file ReadLog can
            // read.
            Log.Init(Path.GetTempFileName(), Log.Enabled, true, false);
            new CommandLine().ParseCommandLine(new[] { "-a" });
            // A message containing "Vmdb error" is replaced with a generic text, while other
            // messages pass through unchanged.
            Assert.Equal("An unknown error occurred.", Dialogs.GetDialogMessage(new Exception("Vmdb error 7")));
            Assert.Equal("Other error", Dialogs.GetDialogMessage(new Exception("Other error")));
            // After -a is parsed, the hidden Vmdb message is expected to appear in the log as a
            // failed assertion.
            Assert.Contains("Assertion failed in VpxDebug: Vmdb error in client code: Vmdb error 7", Launcher.ReadLog());
        }
    }
}
