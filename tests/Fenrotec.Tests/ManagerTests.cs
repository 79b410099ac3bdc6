/*
 * Drives OverSslClientManagerForm as a user would, against the portlist.config shipped with the
 * tests, whose lines Rules lists in order. Get reads the form's private fields by reflection. Each
 * change is preceded by setting focus, because the form loads a rule into its fields only while
 * the list is focused and writes the fields back only while a field is. Typing and pasting call
 * CustomTextBox's WndProc directly, so the character filter is tested without a keyboard. Later
 * tests cover New and Delete, saving, and the service menu against a registered fake service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Fenrotec.OverSsl;
using Xunit;

namespace Fenrotec.Tests
{
    public class ManagerTests
    {
        // The rules of the test's portlist.config, in sorted order.
        private static readonly string[] Rules =
        {
            "+odd, LP=70x",
            "+web, LI=127.0.0.1, LM=v4, LP=8080, RH=localhost, RI=127.0.0.1, RM=v4, RP=8443, RS=on",
            "-mail, LI=::1, LM=v6, LP=2525, RH=, RI=::1, RM=v6, RP=25, RS=off",
        };

        /// <summary>The form as Program makes it, shown so that focus can move between its controls.</summary>
        private static OverSslClientManagerForm Open()
        {
            OverSslClientManagerForm form = new OverSslClientManagerForm();
            form.Show();
            // DoEvents lets the newly shown form handle its pending messages before the test acts
            // on it.
            Application.DoEvents();
            return form;
        }

        private static T Get<T>(Form form, string field)
        {
            // Only private instance fields are found. For an unknown name GetField returns null,
            // and the GetValue call then throws NullReferenceException.
            return (T)typeof(OverSslClientManagerForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static ListBox List(Form form)
        {
            return Get<ListBox>(form, "listBox");
        }

        /// <summary>Chooses a rule as a user does: the list has the focus.</summary>
        private static void Choose(Form form, int index)
        {
            // Focus comes first. As FocusGuards shows, setting SelectedIndex loads the rule into
            // the fields only while the list holds the focus.
            List(form).Focus();
            List(form).SelectedIndex = index;
        }

        /// <summary>Types into a field as a user does: the field has the focus.</summary>
        private static void Edit(Form form, string field, string text)
        {
            Control c = Get<Control>(form, field);
            c.Focus();
            c.Text = text;
        }

        private static void Open(ToolStripMenuItem menu)
        {
            // Opening and closing the drop-down runs whatever the form does as the menu opens. The
            // tests rely on this to refresh the items' Enabled state before they check it.
            menu.ShowDropDown();
            menu.HideDropDown();
        }

        private static void Send(Control box, int msg, char c = '\0')
        {
            // The character travels in WParam; '\0' is passed for messages that carry none.
            object[] args = { Message.Create(box.Handle, msg, (IntPtr)c, IntPtr.Zero) };
            // WndProc is protected, so it is called by reflection and runs synchronously on the
            // test thread.
            typeof(CustomTextBox).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, args);
        }

        private static void Type(CustomTextBox box, string text)
        {
            foreach (char c in text)
            {
                // Each character goes in its own message, so the filter judges characters one at a
                // time.
                Send(box, 0x0102, c);
            }
        }

        // Mono's text box sends no WM_PASTE on Ctrl+V: the message is sent to the control's handler here.
        private static void Paste(CustomTextBox box, string text)
        {
            // The box reads whatever the clipboard holds when the paste message is handled.
            Clipboard.SetText(text);
            Send(box, 0x0302);
        }

        private static CustomTextBox Box(Form form, string field)
        {
            // Single throws unless the wrapper holds exactly one CustomTextBox.
            return Get<Control>(form, field).Controls.OfType<CustomTextBox>().Single();
        }

        [Fact]
        public void Open_ListsEveryRule()
        {
            using (Form form = Open())
            {
                // The list must show each rule line exactly and in this order.
                Assert.Equal(Rules, List(form).Items.Cast<string>());
            }
        }

        [Fact]
        public void ChoosingRule_FillsEveryField()
        {
            using (Form form = Open())
            {
                // Index 1 is +web, which sets every key, so each field has a value different from
                // its default.
                Choose(form, 1);
                Assert.True(Get<CheckBox>(form, "enableCheck").Checked);
                Assert.Equal("web", Get<LabeledCustomTextBox>(form, "tagName").Text);
                Assert.Equal("127.0.0.1", Get<IPAddressInput>(form, "localIPAddress").Text);
                Assert.Equal(8080, Get<PortInput>(form, "localPort").PortNumber);
                Assert.Equal("localhost", Get<LabeledCustomTextBox>(form, "remoteHostName").Text);
                Assert.Equal(8443, Get<PortInput>(form, "remotePort").PortNumber);
                Assert.True(Get<PortInput>(form, "remotePort").Ssl);

                // Switching to the disabled v6 rule shows that every field, modes and SSL
                // included, is overwritten rather than kept from +web.
                Choose(form, 2);
                Assert.False(Get<CheckBox>(form, "enableCheck").Checked);
                Assert.Equal("v6", Get<IPAddressInput>(form, "localIPAddress").IPMode);
                Assert.Equal("::1", Get<IPAddressInput>(form, "remoteIPAddress").Text);
                Assert.Equal("v6", Get<IPAddressInput>(form, "remoteIPAddress").IPMode);
                Assert.False(Get<PortInput>(form, "remotePort").Ssl);
            }
        }

        [Fact]
        public void RuleLineParse_FallsBackForMissingKeysAndUnreadablePorts()
        {
            using (Form form = Open())
            {
                // Loading +mail first fills the fields with v6 values, so the checks below prove
                // that +odd's missing keys reset those fields to defaults.
                Choose(form, 2);
                Choose(form, 0);
                Assert.Equal("odd", Get<LabeledCustomTextBox>(form, "tagName").Text);
                Assert.Equal("", Get<IPAddressInput>(form, "localIPAddress").Text);
                Assert.Equal("v4", Get<IPAddressInput>(form, "localIPAddress").IPMode);
                // LP=70x cannot be read as a number, so the port falls back to zero.
                Assert.Equal(0, Get<PortInput>(form, "localPort").PortNumber);
                Assert.Equal("", Get<IPAddressInput>(form, "remoteIPAddress").Text);
                Assert.Equal("v4", Get<IPAddressInput>(form, "remoteIPAddress").IPMode);
                Assert.False(Get<PortInput>(form, "remotePort").Ssl);
            }
        }

        [Fact]
        public void EditingField_RewritesChosenRuleOrAddsOne()
        {
            using (Form form = Open())
            {
                Choose(form, 1);
                Edit(form, "tagName", "site");
                // The chosen line is rebuilt from the fields with only the tag changed.
                Assert.Equal(Rules[1].Replace("+web", "+site"), List(form).Items[1]);
            }
            using (Form form = Open())
            {
                // With no rule chosen, the edit appends a rule at index 3 and selects it. Unset
                // fields are written with their defaults: v4, port 0, SSL off, and '-' because the
                // enable box is clear.
                Edit(form, "remoteHostName", "example");
                Assert.Equal(3, List(form).SelectedIndex);
                Assert.Equal("-, LI=, LM=v4, LP=0, RH=example, RI=, RM=v4, RP=0, RS=off", List(form).Items[3]);
            }
        }

        [Fact]
        public void NewAndDelete_AddAChosenEmptyRuleAndRemoveTheChosenOne()
        {
            using (Form form = Open())
            {
                ToolStripMenuItem delete = Get<ToolStripMenuItem>(form, "DeleteMenuItem");
                Open(Get<ToolStripMenuItem>(form, "EditMenuItem"));
                // Nothing is chosen when the form opens, so Delete starts disabled.
                Assert.False(delete.Enabled);

                // Unlike an edit, New adds a line whose values are all blank, and it selects that
                // line.
                Get<ToolStripMenuItem>(form, "NewMenuItem").PerformClick();
                Assert.Equal(3, List(form).SelectedIndex);
                Assert.Equal("-, LI=, LM=, LP=, RH=, RI=, RM=, RP=, RS=", List(form).Items[3]);

                Choose(form, 1);
                Open(Get<ToolStripMenuItem>(form, "EditMenuItem"));
                // Delete removes +web from index 1, and the fields are then emptied.
                delete.PerformClick();
                Assert.Equal(new[] { Rules[0], Rules[2], "-, LI=, LM=, LP=, RH=, RI=, RM=, RP=, RS=" }, List(form).Items.Cast<string>());
                Assert.Equal("", Get<LabeledCustomTextBox>(form, "tagName").Text);
            }
        }

        [Fact]
        public void Save_WritesSortedRulesAndClosesOrReportsFailure()
        {
            // The real config next to the test binary is kept in saved and written back, both
            // after the forced failure and in the finally block.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portlist.config");
            string saved = File.ReadAllText(file);
            using (Form form = Open())
            {
                // A folder in the file's place makes the save fail.
                File.Delete(file);
                Directory.CreateDirectory(file);
                Get<ToolStripMenuItem>(form, "SaveMenuItem").PerformClick();
                // The file is restored before the asserts run, so a failing assert cannot leave
                // the folder in its place.
                Directory.Delete(file);
                File.WriteAllText(file, saved);
                Assert.Equal("設定保存中に例外が発生しました。", Get<ToolStripStatusLabel>(form, "statusLabel").Text);
                // A failed save shows its message in the status bar and leaves the form open.
                Assert.True(form.Visible);

                Choose(form, 2);
                Choose(form, 2);
                // Renaming +mail to +post gives one changed rule to look for in the written file.
                Edit(form, "tagName", "post");
                Get<ToolStripMenuItem>(form, "SaveMenuItem").PerformClick();
                // A successful save closes the shown form, and closing disposes it.
                Assert.True(form.IsDisposed);
            }
            try
            {
                string written = File.ReadAllText(file);
                for (int i = 0; i < Rules.Length; i++)
                {
                    string rule = i == 2 ? Rules[2].Replace("-mail", "-post") : Rules[i];
                    // Each rule is written as an add element keyed "setting" plus its index, in
                    // sorted order, so setting i must hold Rules[i].
                    Assert.Contains("<add key=\"setting" + i + "\" value=\"" + rule + "\" />", written);
                }
            }
            finally
            {
                File.WriteAllText(file, saved);
            }
        }

        [Fact]
        public void TextBoxes_KeepOutForbiddenCharactersTypedOrPasted()
        {
            using (Form form = Open())
            {
                CustomTextBox tag = Box(form, "tagName"), host = Box(form, "remoteHostName");
                // The tag drops ',' and '=' ("a,b=c" becomes "abc"). The host name drops ':', '/'
                // and ',' whether typed or pasted, so "x:y" followed by "/z,w" gives "xyzw".
                Type(tag, "a,b=c");
                Type(host, "x:y");
                Paste(host, "/z,w");
                Assert.Equal("abc", tag.Text);
                Assert.Equal("xyzw", host.Text);
            }
        }

        [Fact]
        public void CharacterFilter_KeepsAllowsOrAntiAllowsReplacesSelectionAndHoldsMaxLength()
        {
            using (Form form = Open())
            {
                IPAddressInput address = Get<IPAddressInput>(form, "localIPAddress");
                CustomTextBox box = Box(form, "localIPAddress");
                // In v4 only DEC and '.' are kept, so "1a.2:3" loses 'a' and ':' and becomes
                // "1.23".
                Paste(box, "1a.2:3");
                Assert.Equal("1.23", box.Text);

                // Switching to v6 changes the filter but leaves the existing "1.23" as it is. The
                // selection covers ".2", which the pasted "fe:8" (with 'g' dropped) replaces,
                // giving "1" + "fe:8" + "3" = "1fe:83".
                address.IPMode = "v6";
                box.Select(1, 2);
                Paste(box, "fe:8g");
                Assert.Equal("1fe:83", box.Text);

                // The caret sits after six characters and MaxLength is 7, so "4" fits and "5" is
                // refused.
                box.MaxLength = 7;
                box.Select(6, 0);
                Type(box, "45");
                Assert.Equal("1fe:834", box.Text);
            }
        }

        [Fact]
        public void FocusGuards_ListLoadsFieldsOnlyWhenFocusedAndFieldsWriteOnlyWhenNot()
        {
            using (Form form = Open())
            {
                // While a field holds the focus, setting SelectedIndex loads nothing, so tagName
                // stays empty.
                Get<Control>(form, "tagName").Focus();
                List(form).SelectedIndex = 1;
                Assert.Equal("", Get<LabeledCustomTextBox>(form, "tagName").Text);

                // Loading a rule that lacks keys leaves its line as it is.
                Choose(form, 0);
                Assert.Equal("odd", Get<LabeledCustomTextBox>(form, "tagName").Text);
                Assert.Equal(Rules, List(form).Items.Cast<string>());
            }
        }

        [Fact]
        public void ServiceMenu_EnablesByStatusAndStartsOrStopsThroughTheController()
        {
            // The log is created before the form, so it can be waited on for entries the service
            // writes during the test.
            EventLogFolder log = new EventLogFolder();
            using (Form form = Open())
            {
                ToolStripMenuItem menu = Get<ToolStripMenuItem>(form, "ServiceMenuItem");
                ToolStripMenuItem start = Get<ToolStripMenuItem>(form, "StartMenuItem"), stop = Get<ToolStripMenuItem>(form, "StopMenuItem");
                ToolStripStatusLabel status = Get<ToolStripStatusLabel>(form, "statusLabel");

                // Not installed: the menu opens with neither item enabled, and the status bar says why.
                Open(menu);
                Assert.False(start.Enabled);
                Assert.False(stop.Enabled);
                Assert.Equal("サービス状態取得時に例外が発生しました。", status.Text);

                // While this block runs the service is registered and stopped, so Start is enabled
                // and Stop is not.
                using (Registration registration = new Registration(new Fenrotec.OverSsl.Installer(), "OverSsl.exe"))
                {
                    Open(menu);
                    Assert.True(start.Enabled);
                    Assert.False(stop.Enabled);
                    start.PerformClick();
                    // The start is refused for expiry. Its lock file must be gone before
                    // FakeRunning starts the fake process.
                    Assert.NotNull(log.Wait("期限切れです。"));
                    Assert.True(Net.Until(() => !File.Exists("/tmp/OverSsl.exe.lock")));

                    // The status read as the menu opened is stale by the click: the failed start shows in the status bar.
                    Open(menu);
                    // The service turns running only after the menu read it as stopped. Start is
                    // therefore still enabled, and the click fails.
                    Process running = registration.FakeRunning();
                    start.PerformClick();
                    Assert.Equal("サービス開始時に例外が発生しました。", status.Text);

                    Open(menu);
                    Assert.False(start.Enabled);
                    Assert.True(stop.Enabled);
                    // Stop goes through the controller and must end the fake process within five
                    // seconds.
                    stop.PerformClick();
                    Assert.True(running.WaitForExit(5000));
                }
            }
        }
    }
}
