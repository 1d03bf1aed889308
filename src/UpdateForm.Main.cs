/*
 * Builds the main window and runs its folder scan. The constructor makes sure the data folder
 * exists and reads the key-prefixed settings file. It then lays out a button row over a
 * three-column grid whose context menu opens a one-field name editor. Once the window is shown, it
 * marks a file passed at start and checks for updates. Each scan tick treats every row's third
 * cell as a file pattern. It searches the watched folder, or the data folder when that is unset or
 * missing, and remembers each file it handles so later ticks skip it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>
    /// The main window: a row of buttons above the grid of rules whose matching PDFs a scan of the
    /// watched folder gives their fold marks.
    /// </summary>
    public partial class UpdateForm : Form
    {
        /// <summary>
        /// Folder under the user's local application data that holds the settings file and serves
        /// as the scan's fallback folder.
        /// </summary>
        private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.StringTable.Text12());

        private readonly string settingsPath = Path.Combine(DataDirectory, Resources.StringTable.Text350());
        private string firstPrinter;
        private string secondPrinter;
        private string watchedFolder;
        private readonly List<string> excludedPrinters = new List<string>();

        private bool isRunning;
        private readonly Button toggleButton;
        private readonly DataGridView rulesGrid;
        private readonly Timer scanTimer = new Timer { Interval = 3000 };
        /// <summary>
        /// Full paths already handled by a scan. It is shared by all rows, so a file matching two
        /// patterns is marked only once. It survives StopScanning, so restarting the scan marks no
        /// file twice.
        /// </summary>
        private readonly HashSet<string> markedFiles = new HashSet<string>();
        /// <summary>
        /// The grid's context menu: the fixed edit entry first, then, after a single separator, one
        /// entry per name passed to RegisterName.
        /// </summary>
        private readonly ContextMenuStrip namesMenu = new ContextMenuStrip();
        private readonly MenuSeparatorHandler menuSeparator;

        private sealed partial class ToggleHandlers
        {
            public UpdateForm Owner;
        }

        public UpdateForm(string inputFile)
        {
            Text = Resources.StringTable.Text360();
            Size = new Size(760, 480);
            StartPosition = FormStartPosition.CenterScreen;
            // The folder must exist before ReloadSettings looks for the settings file in it;
            // CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(DataDirectory);
            ReloadSettings();

            var toggle = new ToggleHandlers { Owner = this };
            toggleButton = new Button { Text = Resources.StringTable.Text68(), AutoSize = true };
            toggleButton.Click += toggle.OnToggleClick;
            var updateButton = new Button { Text = Resources.StringTable.Text351(), AutoSize = true };
            updateButton.Click += toggle.OnCheckUpdatesClick;
            var licenseButton = new Button { Text = Resources.StringTable.Text352(), AutoSize = true };
            licenseButton.Click += (s, e) => ShowLicenseDialog();
            var settingsButton = new Button { Text = Resources.StringTable.Text353(), AutoSize = true };
            settingsButton.Click += (s, e) => ShowSettingsDialog();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            buttons.Controls.AddRange(new Control[] { toggleButton, updateButton, licenseButton, settingsButton });

            rulesGrid = new DataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ContextMenuStrip = namesMenu };
            // Each column uses one string as both name and header, and cells are later looked up
            // by it: a prefix, a name, and the file pattern that RunScan hands to
            // Directory.GetFiles.
            rulesGrid.Columns.Add(Resources.StringTable.Text6(), Resources.StringTable.Text6());
            rulesGrid.Columns.Add(Resources.StringTable.Text8(), Resources.StringTable.Text8());
            rulesGrid.Columns.Add(Resources.StringTable.Text20(), Resources.StringTable.Text20());
            rulesGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenEditDialog(e.RowIndex, rulesGrid.Rows[e.RowIndex].Cells[Resources.StringTable.Text8()].Value?.ToString()); };
            namesMenu.Items.Add(Resources.StringTable.Text359(), null, (s, e) => { if (rulesGrid.CurrentRow != null) OpenEditDialog(rulesGrid.CurrentRow.Index, rulesGrid.CurrentRow.Cells[Resources.StringTable.Text8()].Value?.ToString()); });
            menuSeparator = new MenuSeparatorHandler { Menu = namesMenu };

            // The grid is added before the button row because docking is laid out from the
            // last-added control. The Top-docked row therefore claims its strip first and the Fill
            // grid takes the rest; in the other order the grid would reach under the buttons.
            Controls.Add(rulesGrid);
            Controls.Add(buttons);
            scanTimer.Tick += RunScan;
            Shown += (s, e) =>
            {
                // A failed mark shows the message with the file's path appended. The update check
                // runs either way with false, which the update tests show keeps same-version or
                // unreachable results silent.
                if (!string.IsNullOrEmpty(inputFile) && !PdfCropMarks.AddMarksToPdf(inputFile)) MessageBox.Show(Resources.StringTable.Text364() + inputFile, Resources.StringTable.Text28(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                CheckForUpdates(false);
            };
        }

        /// <summary>
        /// Puts a wildcard after the name and keeps the old pattern's extension: prefix PW_, name
        /// rzut and rule *.pdf give PW_rzut*.pdf, and an empty rule gives PW_rzut*.
        /// </summary>
        private string ComposeRule(string prefix, string name, string rule) => prefix + name + '*' + Path.GetExtension(rule);

        /// <summary>
        /// Adds a menu entry for a name at most once, comparing case-sensitively against every
        /// item's text, the fixed entry included.
        /// </summary>
        private void RegisterName(string name)
        {
            foreach (ToolStripItem item in namesMenu.Items) if (item.Text == name) return;
            menuSeparator.AddSeparatorOnce();
            namesMenu.Items.Add(name, null, (s, e) => { if (rulesGrid.CurrentRow != null) OpenEditDialog(rulesGrid.CurrentRow.Index, name); });
        }

        private void OpenEditDialog(int rowIndex, string name)
        {
            // The grid's placeholder row for new entries cannot hold values, so a real row is
            // added and that index is edited instead.
            if (rulesGrid.Rows[rowIndex].IsNewRow) rowIndex = rulesGrid.Rows.Add();
            var handler = new EditRowHandler { Owner = this, RowIndex = rowIndex };
            using (var dialog = new Form { Text = Resources.StringTable.Text8(), ClientSize = new Size(300, 80), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false })
            {
                handler.EditDialog = dialog;
                handler.NameTextBox = new TextBox { Text = name, Left = 10, Top = 10, Width = 280 };
                var okButton = new Button { Text = Resources.StringTable.Text358(), Left = 210, Top = 45, Width = 80 };
                okButton.Click += handler.OnOkClick;
                dialog.AcceptButton = okButton;
                dialog.Controls.Add(handler.NameTextBox);
                dialog.Controls.Add(okButton);
                dialog.ShowDialog(this);
            }
        }

        private void RunScan(object sender, EventArgs e)
        {
            // Falls back to the data folder when no watched folder is set or it no longer exists.
            string folder = !string.IsNullOrEmpty(watchedFolder) && Directory.Exists(watchedFolder) ? watchedFolder : DataDirectory;
            foreach (DataGridViewRow row in rulesGrid.Rows)
            {
                string rule = row.Cells[Resources.StringTable.Text20()].Value?.ToString();
                if (string.IsNullOrEmpty(rule)) continue;
                // HashSet.Add returns false for a path already handled, so that path is skipped.
                // If marking fails, for example on a file still being written, the path is removed
                // again so the next tick retries it.
                foreach (string file in Directory.GetFiles(folder, rule))
                    if (markedFiles.Add(file) && !PdfCropMarks.AddMarksToPdf(file)) markedFiles.Remove(file);
            }
            scanTimer.Start();
        }

        /// <summary>
        /// Only stops the ticks; markedFiles and the grid are left as they are.
        /// </summary>
        private void StopScanning() => scanTimer.Stop();

        /// <summary>
        /// A missing file leaves every settings field unchanged. Each line is matched by its
        /// prefix, and the rest of the line becomes the value. Unmatched lines are ignored, and a
        /// later line with the same prefix wins.
        /// </summary>
        private void ReloadSettings()
        {
            if (!File.Exists(settingsPath)) return;
            foreach (string line in File.ReadAllLines(settingsPath))
            {
                if (line.StartsWith(Resources.StringTable.Text313())) firstPrinter = line.Substring(Resources.StringTable.Text313().Length);
                else if (line.StartsWith(Resources.StringTable.Text314())) secondPrinter = line.Substring(Resources.StringTable.Text314().Length);
                else if (line.StartsWith(Resources.StringTable.Text315())) watchedFolder = line.Substring(Resources.StringTable.Text315().Length);
                else if (line.StartsWith(Resources.StringTable.Text316()))
                {
                    excludedPrinters.Clear();
                    excludedPrinters.AddRange(line.Substring(Resources.StringTable.Text316().Length).Split(new[] { Resources.StringTable.Text278() }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
        }

        private List<string> GetAvailablePrinters() => PrinterSettings.InstalledPrinters.Cast<string>().Where(printer => !excludedPrinters.Contains(printer)).ToList();

        /// <summary>
        /// Opens the licence status window without blocking the main window; it is not disposed
        /// here. The label is filled before showing, and the same refresh is handed over as
        /// StatusChangedAction so the handlers can redraw it.
        /// </summary>
        private void ShowLicenseDialog()
        {
            var handlers = new LicenseDialogHandlers();
            var dialog = new Form { Text = Resources.StringTable.Text352(), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false };
            handlers.Dialog = dialog;
            handlers.StatusLabel = new Label { Left = 20, Top = 20, AutoSize = true, MaximumSize = new Size(445, 0) };
            handlers.RefreshButton = new Button { Text = Resources.StringTable.Text297(), Left = 20, Width = 445, Height = 35 };
            handlers.RefreshButton.Click += handlers.OnRefreshClick;
            handlers.CloseButton = new Button { Text = Resources.StringTable.Text354(), Left = 20, Width = 445, Height = 35 };
            handlers.CloseButton.Click += (s, e) => dialog.Close();
            handlers.ResetButton = new Button { Text = Resources.StringTable.Text355(), Left = 20, Width = 445, Height = 35 };
            handlers.ResetButton.Click += handlers.OnResetClick;
            handlers.StatusChangedAction = handlers.RefreshStatusText;
            handlers.RefreshStatusText();
            dialog.Controls.AddRange(new Control[] { handlers.StatusLabel, handlers.RefreshButton, handlers.CloseButton, handlers.ResetButton });
            // The buttons get no Top here, so their vertical placement is left to LayoutDialog,
            // which runs when the dialog loads.
            dialog.Load += handlers.LayoutDialog;
            dialog.Show(this);
        }

        private void ShowSettingsDialog()
        {
            var handler = new PrinterSettingsHandler { Owner = this };
            using (var dialog = new Form { Text = Resources.StringTable.Text353(), ClientSize = new Size(400, 200), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false })
            {
                handler.ParentDialog = dialog;
                handler.FirstComboBox = new ComboBox { Left = 150, Top = 15, Width = 235, DropDownStyle = ComboBoxStyle.DropDownList };
                handler.SecondComboBox = new ComboBox { Left = 150, Top = 50, Width = 235, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (string printer in GetAvailablePrinters()) { handler.FirstComboBox.Items.Add(printer); handler.SecondComboBox.Items.Add(printer); }
                // A saved printer is preselected only while it is still offered, so an excluded or
                // removed printer leaves the box empty.
                if (firstPrinter != null && handler.FirstComboBox.Items.Contains(firstPrinter)) handler.FirstComboBox.Text = firstPrinter;
                if (secondPrinter != null && handler.SecondComboBox.Items.Contains(secondPrinter)) handler.SecondComboBox.Text = secondPrinter;
                handler.FolderComboBox = new ComboBox { Left = 150, Top = 85, Width = 235, Text = watchedFolder };
                var printersButton = new Button { Text = Resources.StringTable.Text356(), Left = 15, Top = 150, Width = 180 };
                printersButton.Click += handler.OnPrintersClick;
                var saveButton = new Button { Text = Resources.StringTable.Text357(), Left = 205, Top = 150, Width = 180 };
                saveButton.Click += handler.OnSaveClick;
                dialog.Controls.AddRange(new Control[]
                {
                    new Label { Text = Resources.StringTable.Text361(), Left = 15, Top = 18, AutoSize = true }, handler.FirstComboBox,
                    new Label { Text = Resources.StringTable.Text362(), Left = 15, Top = 53, AutoSize = true }, handler.SecondComboBox,
                    new Label { Text = Resources.StringTable.Text363(), Left = 15, Top = 88, AutoSize = true }, handler.FolderComboBox,
                    printersButton, saveButton
                });
                dialog.ShowDialog(this);
            }
        }
    }
}
