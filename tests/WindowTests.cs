/*
 * Exercises the main window itself: marking a file given at start, the toggle-driven folder scan,
 * the name editor behind the grid's context menu, and the settings dialog with its printer picker
 * and settings file. Answerer handles each dialog on the test thread, and created files are
 * deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Licensing.Resources;
using Xunit;

public class WindowTests
{
    [Fact]
    public void FileGivenOnTheCommandLineGetsItsMarksOrAMessage()
    {
        string good = MarksTests.MakePdf(Path.GetTempFileName(), 1189, 841), bad = Path.GetTempFileName();
        try
        {
            var before = File.ReadAllBytes(good);
            using (var ui = new Answerer(Answerer.Clicks("OK")))
            {
                // A good PDF is marked silently: after a one-second wait no box has appeared, and
                // the file's bytes have changed.
                using (Ui.ShowMainWindow(good)) Ui.Pump(() => ui.Shown.Count > 0, 1000);
                Assert.Empty(ui.Shown);
                Assert.NotEqual(before, File.ReadAllBytes(good));
                // The empty temp file cannot be marked, so the error box names its path.
                using (Ui.ShowMainWindow(bad)) Assert.True(Ui.Pump(() => ui.Shown.Count > 0));
                Assert.Equal(StringTable.Text28() + "\n" + StringTable.Text364() + bad, ui.Shown[0]);
            }
        }
        finally { Ui.Delete(good, bad); }
    }

    [Fact]
    public void ToggleScansTheDataFolderAndMarksMatchingFilesOnceUntilStopped()
    {
        // The files go in the data folder, which the scan uses while no watched folder is set;
        // only the first three match scan_*.pdf.
        string[] files = new[] { "scan_a.pdf", "scan_b.pdf", "scan_c.pdf", "other.pdf" }.Select(name => Path.Combine(Ui.DataDirectory, name)).ToArray();
        try
        {
            using (var window = Ui.ShowMainWindow())
            {
                var before = File.ReadAllBytes(MarksTests.MakePdf(files[0], 1189, 841));
                var unmarked = File.ReadAllBytes(MarksTests.MakePdf(files[3], 1189, 841));
                Ui.Find<DataGridView>(window).Rows.Add("", "", "scan_*.pdf");
                var toggle = Ui.Find<Button>(window, b => b.Text == StringTable.Text68());
                File.WriteAllText(files[1], "%PDF-1.4"); // still being copied when the scan starts

                // The click runs a pass at once: scan_a is marked before the next assertion, while
                // the stub scan_b fails and is left for a later tick.
                toggle.PerformClick();
                Assert.Equal(StringTable.Text300(), toggle.Text);
                var marked = File.ReadAllBytes(files[0]);
                Assert.NotEqual(before, marked);
                var added = File.ReadAllBytes(MarksTests.MakePdf(files[1], 1189, 841));
                // Waits for a tick to mark the finished scan_b. Meanwhile scan_a stays as it was
                // because it is already in markedFiles.
                Assert.True(Ui.Pump(() => !File.ReadAllBytes(files[1]).SequenceEqual(added)));
                Assert.Equal(marked, File.ReadAllBytes(files[0]));

                toggle.PerformClick();
                Assert.Equal(StringTable.Text68(), toggle.Text);
                var late = File.ReadAllBytes(MarksTests.MakePdf(files[2], 1189, 841));
                // 3.5 seconds outlasts the 3000 ms interval, so a timer still running would have
                // marked scan_c.
                Ui.Pump(() => false, 3500);
                Assert.Equal(late, File.ReadAllBytes(files[2]));
                Assert.Equal(unmarked, File.ReadAllBytes(files[3]));
            }
        }
        finally { Ui.Delete(files); }
    }

    [Fact]
    public void EditDialogSetsNameAndRuleAndRegistersTheNameOnce()
    {
        string shownName = null;
        // Each answer records the text the editor opened with, types a new name and presses OK.
        Action<Form> types(string name) => form => { var box = Ui.Find<TextBox>(form); shownName = box.Text; box.Text = name; Answerer.Click(form, StringTable.Text358()); };
        using (var window = Ui.ShowMainWindow())
        using (new Answerer(types(" RZUT "), types("Rzut"), types("  ")))
        {
            var grid = Ui.Find<DataGridView>(window);
            grid.Rows.Add("PW_", "", "*.pdf");
            grid.CurrentCell = grid.Rows[0].Cells[0];
            var menu = grid.ContextMenuStrip;

            // The fixed entry opens the editor. The typed name is stored trimmed and lower-cased,
            // the pattern is rebuilt from prefix, name and old extension, and the name is added to
            // the menu.
            menu.Items[0].PerformClick();
            Assert.Equal("rzut", grid.Rows[0].Cells[StringTable.Text8()].Value);
            Assert.Equal("PW_rzut*.pdf", grid.Rows[0].Cells[StringTable.Text20()].Value);

            // Entry 2 comes after the fixed entry and the separator and opens prefilled with the
            // registered name; typing Rzut stores rzut again and adds no entry.
            menu.Items[2].PerformClick();
            Assert.Equal("rzut", shownName);
            // A blank name leaves the row as it was.
            menu.Items[0].PerformClick();
            Assert.Equal("rzut", grid.Rows[0].Cells[StringTable.Text8()].Value);
            Assert.Equal("PW_rzut*.pdf", grid.Rows[0].Cells[StringTable.Text20()].Value);
            Assert.Equal(new[] { StringTable.Text359(), "-", "rzut" }, menu.Items.Cast<ToolStripItem>().Select(item => item is ToolStripSeparator ? "-" : item.Text));
        }
    }

    [Fact]
    public void PickerHidesUntickedPrinterAndSavedSettingsAreReadBack()
    {
        string settings = Path.Combine(Ui.DataDirectory, StringTable.Text350()), folder = Path.GetTempPath();
        var printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        Assert.True(printers.Count >= 2, "two CUPS printers are needed");
        string kept = printers[0], hidden = printers[1];
        List<ComboBox> combos(Form dialog) => dialog.Controls.OfType<ComboBox>().ToList();
        List<string> listed = null, shown = null;
        try
        {
            using (var window = Ui.ShowMainWindow())
            using (new FileStream(settings, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var ui = new Answerer(dialog => { Answerer.Click(dialog, StringTable.Text357()); dialog.Close(); }, Answerer.Clicks("OK")))
            {
                // The settings file is held open with FileShare.None, so saving fails; the first
                // recorded window is the settings dialog and the second is the error box.
                Answerer.Click(window, StringTable.Text353());
                Assert.StartsWith(StringTable.Text28() + "\n" + StringTable.Text365(), ui.Shown[1]);
            }

            using (var window = Ui.ShowMainWindow())
            using (new Answerer(dialog =>
                {
                    Answerer.Click(dialog, StringTable.Text356());
                    // Read after the picker has closed, so the hidden printer is already gone from
                    // both printer lists.
                    listed = combos(dialog).Take(2).SelectMany(box => box.Items.Cast<string>()).ToList();
                    combos(dialog)[0].Text = kept;
                    combos(dialog)[1].Text = kept;
                    combos(dialog)[2].Text = folder;
                    Answerer.Click(dialog, StringTable.Text357());
                }, picker =>
                {
                    var list = Ui.Find<CheckedListBox>(picker);
                    list.SetItemChecked(list.Items.IndexOf(hidden), false);
                    Answerer.Click(picker, StringTable.Text311());
                }))
                Answerer.Click(window, StringTable.Text353());

            var others = printers.Where(printer => printer != hidden).ToList();
            Assert.Equal(others.Concat(others), listed);
            // The file stores one line per key in a fixed order, with the excluded list last.
            Assert.Equal(new[] { StringTable.Text313() + kept, StringTable.Text314() + kept, StringTable.Text315() + folder, StringTable.Text316() + hidden }, File.ReadAllLines(settings));

            using (var window = Ui.ShowMainWindow())
            using (new Answerer(dialog => { shown = combos(dialog).Select(box => box.Text).Concat(combos(dialog)[0].Items.Cast<string>()).ToList(); dialog.Close(); }))
                Answerer.Click(window, StringTable.Text353());
            // A new window rereads the file: the saved values come back and the hidden printer
            // stays off the list.
            Assert.Equal(new[] { kept, kept, folder }.Concat(others), shown);
        }
        finally { Ui.Delete(settings); }
    }
}
