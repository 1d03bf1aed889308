/*
 * Drives LicenseManager's activation gate, refresh and reset through their windows. An Answerer on
 * the test thread records each window's caption and message and answers it, and a local StubServer
 * answers the server calls. Both licence-file copies, one beside the program and one in the data
 * folder, are checked and removed afterwards.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Licensing;
using Licensing.Resources;
using Xunit;

public class LicenceTests
{
    /// <summary>
    /// Three cases share one assertion: no files, an unparsable line, and a well-formed line for
    /// this machine whose last field is a fixed hex string. Each must open only the activation
    /// window and return false once that window is closed.
    /// </summary>
    [Fact]
    public void GateWithNoOrDamagedFileOpensActivationAndReportsNoLicence()
    {
        try
        {
            foreach (string content in new[] { null, "damaged", "CODE|" + LicenseManager.GetMachineId() + "|2099-01-01|0123456789abcdef0123456789abcdef" })
            {
                // null writes nothing, so the first pass runs with no licence file at all.
                if (content != null) { File.WriteAllText(Ui.LocalLicense, content); File.WriteAllText(Ui.HiddenLicense, content); }
                using (var ui = new Answerer(Answerer.Closes))
                {
                    Assert.False(LicenseManager.CheckActivation());
                    Assert.Equal(new[] { StringTable.Text271() }, ui.Shown);
                }
            }
        }
        finally { Ui.Delete(Ui.LocalLicense, Ui.HiddenLicense); }
    }

    [Fact]
    public void ActivationKeyAndTrialAreRefusedAndShownAndWriteNothing()
    {
        // Both flags start at the opposite of what is asserted, so a window callback that never
        // ran fails the test.
        bool keyEnabledWithTwoCharacters = true, keyEnabledWithKey = false;
        using (var server = new StubServer("1.0.0"))
        using (var ui = new Answerer(window =>
            {
                Ui.Find<CheckBox>(window).Checked = true;
                var key = Ui.Find<TextBox>(window);
                key.Text = "ab";
                keyEnabledWithTwoCharacters = Ui.Find<Button>(window, b => b.Text == StringTable.Text276()).Enabled;
                key.Text = "ABCD-1234";
                keyEnabledWithKey = Ui.Find<Button>(window, b => b.Text == StringTable.Text276()).Enabled;
                Answerer.Click(window, StringTable.Text276());
                Answerer.Click(window, StringTable.Text277());
                window.Close();
            }, Answerer.Clicks("OK"), Answerer.Clicks("OK")))
        {
            Assert.False(LicenseManager.CheckActivation());
            Assert.False(keyEnabledWithTwoCharacters);
            Assert.True(keyEnabledWithKey);
            // One request per click, the key and the trial; each is refused and answered with OK.
            Assert.Equal(2, server.Requests);
            Assert.Equal(new[] { StringTable.Text271(), StringTable.Text341() + "\n" + StringTable.Text339() + "key-refused", StringTable.Text349() + "\n" + StringTable.Text348() + "trial-refused" }, ui.Shown);
            Assert.False(File.Exists(Ui.LocalLicense) || File.Exists(Ui.HiddenLicense));
        }
    }

    [Fact]
    public void RefreshAsksOnlyWithStoredCodeAndResetDeletesBothCopies()
    {
        using (var server = new StubServer("1.0.0"))
        {
            try
            {
                // With no stored code, refresh returns false without contacting the server.
                Assert.False(LicenseManager.RefreshActivation());
                Assert.Equal(0, server.Requests);

                File.WriteAllText(Ui.LocalLicense, "CODE|x|y|z");
                File.WriteAllText(Ui.HiddenLicense, "CODE|x|y|z");
                Assert.False(LicenseManager.RefreshActivation());
                Assert.Equal(1, server.Requests);
                // A refused refresh leaves the stored line untouched.
                Assert.Equal("CODE|x|y|z", File.ReadAllText(Ui.LocalLicense));

                using (var ui = new Answerer(Answerer.Closes))
                {
                    Assert.False(LicenseManager.ResetActivation());
                    Assert.Equal(new[] { StringTable.Text271() }, ui.Shown);
                }
                Assert.False(File.Exists(Ui.LocalLicense) || File.Exists(Ui.HiddenLicense));
            }
            finally { Ui.Delete(Ui.LocalLicense, Ui.HiddenLicense); }
        }
    }

    [Fact]
    public void StatusDialogFromMainWindowShowsStatusRefreshesAndResets()
    {
        using (var window = Ui.ShowMainWindow())
        {
            Answerer.Click(window, StringTable.Text352());
            var dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == StringTable.Text352());
            // Created after the status dialog opened, so that dialog is already in its seen set;
            // only the message boxes and the reopened activation window are recorded.
            var ui = new Answerer(Answerer.Clicks("OK"), Answerer.Clicks("Yes"), Answerer.Closes);
            Assert.Equal(StringTable.Text303() + StringTable.Text221() + string.Format(StringTable.Text301(), 0), Ui.Find<Label>(dialog).Text);

            Answerer.Click(dialog, StringTable.Text297());
            Assert.Equal(StringTable.Text307() + "\n" + StringTable.Text306(), ui.Shown.Last());

            Answerer.Click(dialog, StringTable.Text355());
            Assert.Equal(new[] { StringTable.Text309() + "\n" + StringTable.Text308(), StringTable.Text271() }, ui.Shown.Skip(1));
            Assert.True(dialog.IsDisposed);
            ui.Dispose();
        }
    }
}
