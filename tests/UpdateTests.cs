/*
 * Checks the update prompt shown when the main window appears and when asked. A StubServer reports
 * a chosen version, and the tests look for the reminder file that a No answer leaves in the data
 * folder.
 */
using System.IO;
using System.Windows.Forms;
using Licensing.Resources;
using Xunit;

public class UpdateTests
{
    static readonly string ReminderFile = Path.Combine(Ui.DataDirectory, StringTable.Text321());
    static readonly string AskTitle = StringTable.Text330();

    [Fact]
    public void NewerVersionAsksOnShowingAndNoKeepsQuietFor14Days()
    {
        try
        {
            using (var server = new StubServer("2.0.0"))
            {
                using (var ui = new Answerer(Answerer.Clicks("No")))
                using (Ui.ShowMainWindow())
                {
                    // The reminder file appearing shows that No was handled; its first line holds
                    // the declined version.
                    Assert.True(Ui.Pump(() => File.Exists(ReminderFile)));
                    Assert.StartsWith(AskTitle + "\n" + StringTable.Text327() + "2.0.0" + StringTable.Text328() + "notes", ui.Shown[0]);
                    Assert.Equal("2.0.0", File.ReadAllLines(ReminderFile)[0]);
                }
                using (var ui = new Answerer())
                using (Ui.ShowMainWindow())
                {
                    // Waiting for the second request proves the check ran before silence is
                    // asserted.
                    Assert.True(Ui.Pump(() => server.Requests == 2));
                    // Gives a prompt up to a second to appear; none should.
                    Ui.Pump(() => ui.Shown.Count > 0, 1000);
                    Assert.Empty(ui.Shown);
                }
            }
        }
        finally { Ui.Delete(ReminderFile); }
    }

    [Fact]
    public void SameVersionAndUnreachableServerAreReportedOnlyWhenAsked()
    {
        foreach (bool reachable in new[] { true, false })
        {
            // using accepts null, so the unreachable pass starts no server and ServerUrl points at
            // an unused port.
            using (reachable ? new StubServer("1.0.0") : null)
            using (var ui = new Answerer(Answerer.Clicks("OK")))
            using (var window = Ui.ShowMainWindow())
            {
                Ui.Pump(() => ui.Shown.Count > 0, 1500);
                Assert.Empty(ui.Shown);
                Answerer.Click(window, StringTable.Text351());
                Assert.True(Ui.Pump(() => ui.Shown.Count > 0));
                Assert.StartsWith(reachable ? StringTable.Text333() + "\n" + StringTable.Text332() : StringTable.Text28() + "\n" + StringTable.Text334(), ui.Shown[0]);
            }
        }
        // Neither pass answered a prompt with No, so no reminder may exist.
        Assert.False(File.Exists(ReminderFile));
    }

    [Fact]
    public void YesDownloadsTheUpdateAndReportsTheMissingUpdater()
    {
        string target = Path.Combine(Ui.DataDirectory, StringTable.Text317());
        try
        {
            using (new StubServer("2.0.0", new byte[] { 1, 2, 3, 4 }))
            using (var ui = new Answerer(Answerer.Clicks("Yes"), Answerer.Clicks("OK")))
            using (var window = Ui.ShowMainWindow())
            {
                // Yes leads to a download and then an error box, which is the second window
                // recorded.
                Assert.True(Ui.Pump(() => ui.Shown.Count == 2));
                Assert.Equal(StringTable.Text28() + "\n" + StringTable.Text319(), ui.Shown[1]);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(target));
                Assert.False(File.Exists(ReminderFile));
            }
        }
        finally { Ui.Delete(target); }
    }
}
