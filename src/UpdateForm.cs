/*
 * Holds the event-handler objects and update routines for a form that runs scans, shows license
 * activation status, edits rule rows, and picks printers and a watched folder. Each nested handler
 * class carries the controls and owner form it works on as public fields, which must be set before
 * its methods are attached to events. Printer choices flow from the picker into the owner's
 * excluded set, then back into the two combo boxes, and on save into a settings file followed by a
 * reload. Update checks post to a server, compare the returned version with a built-in one, and
 * can download a file and start an updater before exiting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.IO;
using System.Drawing.Printing;

namespace Licensing
{
    public partial class UpdateForm : Form
    {
        private sealed partial class ToggleHandlers
        {
            /// <summary>
            /// Passing true makes a manual check show its result or error and skip the reminder
            /// delay that silent checks honour.
            /// </summary>
            internal void OnCheckUpdatesClick(object sender, EventArgs e) => Owner.CheckForUpdates(true);

            /// <summary>
            /// Flips the owner's running flag and sets the button text for the new state before
            /// acting, so the label always shows the state just entered; starting calls RunScan
            /// with null sender and arguments.
            /// </summary>
            internal void OnToggleClick(object sender, EventArgs e)
            {
                Owner.isRunning = !Owner.isRunning; Owner.toggleButton.Text = Owner.isRunning ? Resources.StringTable.Text300() : Resources.StringTable.Text68();
                if (Owner.isRunning) Owner.RunScan(null, null); else Owner.StopScanning();
            }
        }

        /// <summary>
        /// Used by the license dialog; every field must be assigned before the methods are wired
        /// up, and StatusChangedAction is invoked after a successful refresh or reset.
        /// </summary>
        private sealed class LicenseDialogHandlers
        {
            public Form Dialog;
            public Label StatusLabel;
            public Button RefreshButton;
            public Button CloseButton;
            public Button ResetButton;
            public Action StatusChangedAction;

            /// <summary>
            /// Activated licenses get one fixed text; otherwise the remaining day count is
            /// formatted into a template, and the activation code is placed between the leading
            /// text and that status.
            /// </summary>
            internal void RefreshStatusText()
            {
                string remaining = LicenseManager.IsActivated() ? Resources.StringTable.Text302() : string.Format(Resources.StringTable.Text301(), LicenseManager.GetRemainingDays());
                StatusLabel.Text = Resources.StringTable.Text303() + LicenseManager.GetActivationCode() + Resources.StringTable.Text221() + remaining;
            }

            /// <summary>
            /// Stacks the buttons below the label with a 25 pixel gap and then 10 pixel gaps, and
            /// sizes the dialog 485 wide and 20 below the reset button; with a label bottom of 100,
            /// refresh sits at 125 and close at 125 plus refresh height plus 10.
            /// </summary>
            internal void LayoutDialog(object sender, EventArgs e) { RefreshButton.Top = StatusLabel.Bottom + 25; CloseButton.Top = RefreshButton.Bottom + 10; ResetButton.Top = CloseButton.Bottom + 10; Dialog.ClientSize = new Size(485, ResetButton.Bottom + 20); }

            internal void OnRefreshClick(object sender, EventArgs e)
            {
                // The button is disabled and relabelled, and DoEvents lets that repaint show
                // before the blocking RefreshActivation call.
                RefreshButton.Enabled = false;
                RefreshButton.Text = Resources.StringTable.Text304();
                Application.DoEvents();
                if (LicenseManager.RefreshActivation())
                {
                    StatusChangedAction();
                    // Re-stacks the buttons after the status action runs, in case the label's size
                    // changed, using the same arithmetic as LayoutDialog.
                    RefreshButton.Top = StatusLabel.Bottom + 25; CloseButton.Top = RefreshButton.Bottom + 10; ResetButton.Top = CloseButton.Bottom + 10; Dialog.ClientSize = new Size(485, ResetButton.Bottom + 20);
                    MessageBox.Show(Resources.StringTable.Text305(), Resources.StringTable.Text202(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else { MessageBox.Show(Resources.StringTable.Text306(), Resources.StringTable.Text307(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
                // Restored in both outcomes so the button is usable again after success or
                // failure.
                RefreshButton.Text = Resources.StringTable.Text297(); RefreshButton.Enabled = true;
            }

            internal void OnResetClick(object sender, EventArgs e)
            {
                // Any answer other than Yes leaves the activation untouched.
                if (MessageBox.Show(Resources.StringTable.Text308(), Resources.StringTable.Text309(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The dialog is hidden during the reset; on success the status is refreshed and
                // the dialog reappears, on failure it closes.
                Dialog.Hide();
                if (LicenseManager.ResetActivation()) { StatusChangedAction(); Dialog.Show(); }
                else Dialog.Close();
            }
        }

        /// <summary>
        /// Edits one grid row, identified by RowIndex, from a modal dialog holding a single text
        /// box.
        /// </summary>
        private sealed class EditRowHandler
        {
            public UpdateForm Owner;
            public int RowIndex;
            public Form EditDialog;
            public TextBox NameTextBox;

            internal void OnOkClick(object sender, EventArgs e)
            {
                // Normalizes the entered name by trimming, lowercasing and replacing one substring
                // with another before it is stored.
                var name = NameTextBox.Text.Trim().ToLower().Replace(Resources.StringTable.Text174(), Resources.StringTable.Text10());
                // An empty result leaves the row unchanged, yet the dialog still closes with OK
                // below.
                if (!string.IsNullOrEmpty(name))
                {
                    Owner.RegisterName(name);
                    Owner.rulesGrid.Rows[RowIndex].Cells[Resources.StringTable.Text8()].Value = name;
                    // Prefix and rule cells fall back to fixed texts when null, then the rule cell
                    // is rebuilt by ComposeRule from prefix, new name and old rule.
                    var prefix = Owner.rulesGrid.Rows[RowIndex].Cells[Resources.StringTable.Text6()].Value?.ToString() ?? Resources.StringTable.Text10();
                    var rule = Owner.rulesGrid.Rows[RowIndex].Cells[Resources.StringTable.Text20()].Value?.ToString() ?? Resources.StringTable.Text21();
                    Owner.rulesGrid.Rows[RowIndex].Cells[Resources.StringTable.Text20()].Value = Owner.ComposeRule(prefix, name, rule);
                }
                // Setting DialogResult on a modal form closes it.
                EditDialog.DialogResult = DialogResult.OK;
            }
        }

        private sealed class PrinterSettingsHandler
        {
            public UpdateForm Owner;
            public Form ParentDialog;
            public ComboBox FirstComboBox;
            public ComboBox SecondComboBox;
            public ComboBox FolderComboBox;

            /// <summary>
            /// Opens a modal checklist of installed printers; the nested PrinterSelectionHandler is
            /// linked back to this handler so its OK button can reach the owner and both combo
            /// boxes.
            /// </summary>
            internal void OnPrintersClick(object sender, EventArgs e)
            {
                var selection = new PrinterSelectionHandler();
                selection.Parent = this;
                using (var picker = new Form { Text = Resources.StringTable.Text310(), Width = 350, Height = 400, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
                {
                    selection.PickerDialog = picker;
                    selection.PrinterList = new CheckedListBox { Left = 10, Top = 35, Width = 310, Height = 280, CheckOnClick = true };
                    // A printer is shown checked unless it is in the owner's excluded set, so
                    // checked means allowed.
                    foreach (string printer in PrinterSettings.InstalledPrinters) selection.PrinterList.Items.Add(printer, !Owner.excludedPrinters.Contains(printer));
                    Button okButton = new Button { Text = Resources.StringTable.Text311(), Left = 240, Top = 325, Width = 80 };
                    okButton.Click += selection.OnPickerOkClick;
                    picker.Controls.Add(new Label { Text = Resources.StringTable.Text312(), Left = 10, Top = 10, AutoSize = true }); picker.Controls.Add(selection.PrinterList); picker.Controls.Add(okButton);
                    // Modal relative to the settings dialog; the using block disposes the picker
                    // once it closes.
                    picker.ShowDialog(ParentDialog);
                }
            }

            /// <summary>
            /// Owner fields are updated first, then four lines are written, each a fixed prefix
            /// plus a value, with excluded printers joined by a separator; on a write failure the
            /// fields keep the new values but the dialog stays open.
            /// </summary>
            internal void OnSaveClick(object sender, EventArgs e)
            {
                Owner.firstPrinter = FirstComboBox.Text;
                Owner.secondPrinter = SecondComboBox.Text;
                Owner.watchedFolder = FolderComboBox.Text;
                try
                {
                    File.WriteAllLines(Owner.settingsPath, new[]
                    {
                        Resources.StringTable.Text313() + Owner.firstPrinter,
                        Resources.StringTable.Text314() + Owner.secondPrinter,
                        Resources.StringTable.Text315() + Owner.watchedFolder,
                        Resources.StringTable.Text316() + string.Join(Resources.StringTable.Text278(), Owner.excludedPrinters)
                    });
                    // Only after a successful write is the owner reloaded and the dialog closed
                    // with OK.
                    Owner.ReloadSettings();
                    ParentDialog.DialogResult = DialogResult.OK;
                    ParentDialog.Close();
                }
                catch (Exception ex) { MessageBox.Show(Resources.StringTable.Text365() + ex.Message, Resources.StringTable.Text28(), MessageBoxButtons.OK, MessageBoxIcon.Hand); }
            }
        }

        private sealed class PrinterSelectionHandler
        {
            public Form PickerDialog;
            public CheckedListBox PrinterList;
            public PrinterSettingsHandler Parent;

            internal void OnPickerOkClick(object sender, EventArgs e)
            {
                // Rebuilds the excluded set from scratch: every unchecked item is added, so
                // re-checking a printer removes it.
                Parent.Owner.excludedPrinters.Clear();
                for (int i = 0; i < PrinterList.Items.Count; i++) if (!PrinterList.GetItemChecked(i)) Parent.Owner.excludedPrinters.Add(PrinterList.Items[i].ToString());
                // Current selections are remembered, both lists repopulated from
                // GetAvailablePrinters, and each selection restored only if that printer is still
                // offered.
                string first = Parent.FirstComboBox.Text, second = Parent.SecondComboBox.Text;
                Parent.FirstComboBox.Items.Clear(); Parent.SecondComboBox.Items.Clear();
                foreach (string printer in Parent.Owner.GetAvailablePrinters()) { Parent.FirstComboBox.Items.Add(printer); Parent.SecondComboBox.Items.Add(printer); }
                if (Parent.FirstComboBox.Items.Contains(first)) Parent.FirstComboBox.Text = first;
                if (Parent.SecondComboBox.Items.Contains(second)) Parent.SecondComboBox.Text = second;
                PickerDialog.Close();
            }
        }

        /// <summary>
        /// Adds a separator at most once, and only when the menu already has items, so a separator
        /// never leads the menu.
        /// </summary>
        private sealed class MenuSeparatorHandler
        {
            public ContextMenuStrip Menu;
            public bool SeparatorAdded;

            internal void AddSeparatorOnce()
            {
                if (!SeparatorAdded && Menu.Items.Count > 0)
                {
                    Menu.Items.Add(new ToolStripSeparator());
                    SeparatorAdded = true;
                }
            }
        }

        private async Task DownloadUpdateAsync(string url)
        {
            // Creates the data directory if needed so the download target path is valid.
            if (!Directory.Exists(DataDirectory)) Directory.CreateDirectory(DataDirectory);
            string target = Path.Combine(DataDirectory, Resources.StringTable.Text317());
            // The wait cursor is reset in finally whether the download succeeds or fails.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // FileMode.Create overwrites any earlier download at the same path.
                using (var client = new HttpClient())
                using (var download = await client.GetStreamAsync(url))
                using (var fs = new FileStream(target, FileMode.Create))
                    await download.CopyToAsync(fs);
                string updater = Path.Combine(Application.StartupPath, Resources.StringTable.Text318());
                // When the updater exists it is started and the application exits; otherwise an
                // error is shown and the downloaded file stays.
                if (File.Exists(updater)) { Process.Start(updater); Application.Exit(); }
                else MessageBox.Show(Resources.StringTable.Text319(), Resources.StringTable.Text28(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            catch (Exception ex) { MessageBox.Show(Resources.StringTable.Text320() + ex.Message, Resources.StringTable.Text28(), MessageBoxButtons.OK, MessageBoxIcon.Hand); }
            finally { Cursor.Current = Cursors.Default; }
        }

        /// <summary>
        /// Being async void, all exceptions are caught here; with showResults false the check is
        /// silent except for an update prompt.
        /// </summary>
        private async void CheckForUpdates(bool showResults)
        {
            string reminderFile = Path.Combine(DataDirectory, Resources.StringTable.Text321());
            try
            {
                using (var client = new HttpClient())
                {
                    var content = new StringContent(Resources.StringTable.Text322(), Encoding.UTF8, Resources.StringTable.Text288());
                    var response = await client.PostAsync(Resources.StringTable.Text292(), content);
                    var body = await response.Content.ReadAsStringAsync();
                    using (JsonDocument json = JsonDocument.Parse(body))
                    {
                        // GetProperty throws when a key is missing, which lands in the catch
                        // below.
                        var latest = json.RootElement.GetProperty(Resources.StringTable.Text323()).GetString();
                        var url = json.RootElement.GetProperty(Resources.StringTable.Text324()).GetString();
                        var notes = json.RootElement.GetProperty(Resources.StringTable.Text325()).GetString();
                        var current = new Version(Resources.StringTable.Text326());
                        // Version compares component by component, so a latest of 1.10 beats a
                        // current 1.9; a malformed version string throws and is caught.
                        if (new Version(latest) > current && !string.IsNullOrWhiteSpace(url))
                        {
                            // Silent checks skip the prompt within 14 days of declining the same
                            // version: declined 10 days ago returns, 15 days ago prompts again,
                            // and a newer version prompts at once because the first line no longer
                            // matches.
                            if (!showResults && File.Exists(reminderFile))
                            {
                                var lines = File.ReadAllLines(reminderFile);
                                if (lines.Length >= 2 && lines[0] == latest && DateTime.TryParse(lines[1], out var remindedAt))
                                {
                                    if ((DateTime.Now - remindedAt).TotalDays < 14) return;
                                }
                            }
                            // Yes downloads; No records the version and current time, which the
                            // 14-day test above parses on later silent checks.
                            if (MessageBox.Show(Resources.StringTable.Text327() + latest + Resources.StringTable.Text328() + notes + Resources.StringTable.Text329(), Resources.StringTable.Text330(), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes) await DownloadUpdateAsync(url);
                            else File.WriteAllLines(reminderFile, new[] { latest, DateTime.Now.ToString(Resources.StringTable.Text331()) });
                        }
                        else if (showResults) MessageBox.Show(Resources.StringTable.Text332(), Resources.StringTable.Text333(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
            }
            catch (Exception ex) { if (showResults) MessageBox.Show(Resources.StringTable.Text334() + ex.Message + Resources.StringTable.Text214(), Resources.StringTable.Text28(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
        }
    }
}
