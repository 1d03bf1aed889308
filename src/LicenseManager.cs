/*
 * Keeps the process's activation state, backed by two copies of a license file: one next to the
 * executable and one in the user's local application data folder. CheckActivation checks both
 * copies against the machine id and a keyed hash. If a valid copy exists, it restores the other
 * copy from it. Otherwise it opens a modal dialog where the user can submit a key or request
 * activation by machine id alone. Both dialog paths post to a server and, on a success reply,
 * write both files and apply the returned expiry. ApplyLicense is the only place that sets the
 * three static fields the public getters report, and RefreshActivation repeats the server exchange
 * using the stored code.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Windows.Forms;
using System.Drawing;

namespace Licensing
{
    static class LicenseManager
    {
        internal const string ActivationFileName = "aktywacja.dat";

        internal const string SecretKey = "YOUR_SECRET_KEY_HERE";
        /// <summary>
        /// Must be a compile-time constant because it is used as the DefaultSettingValue attribute
        /// argument of AppSettings.ServerUrl.
        /// </summary>
        internal const string LicenseServerUrl = "https://licensing.example";

        /// <summary>
        /// Set only by ApplyLicense and cleared by ResetActivation; null until some license has
        /// been applied.
        /// </summary>
        private static string activationCode = null;
        /// <summary>
        /// Becomes true only when ApplyLicense accepts the expiry equal to Text281; a dated license
        /// leaves it false even though activation succeeds.
        /// </summary>
        private static bool isActivated = false;
        /// <summary>
        /// 9999 for the undated case, otherwise whole days from today to the expiry date, so 0 on
        /// the expiry day itself.
        /// </summary>
        private static int remainingDays = 0;      // Dni do wygaśnięcia

        /// <summary>
        /// These getters report only what the last successful ApplyLicense stored; they never read
        /// the files.
        /// </summary>
        public static string GetActivationCode() => activationCode;

        public static bool IsActivated() => isActivated;

        public static int GetRemainingDays() => remainingDays;

        // 1. Plik licencji w folderze programu
        private static string GetLocalLicensePath() => Path.Combine(Application.StartupPath, Resources.StringTable.Text268());

        // 2. Ukryta kopia pliku licencji w danych lokalnych użytkownika
        private static string GetHiddenLicensePath()
        {
            // The folder is created if absent on every call, so even a caller that only tests
            // File.Exists creates it.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.StringTable.Text12());
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return Path.Combine(folder, Resources.StringTable.Text269());
        }

        // 3. Unikalne ID komputera
        public static string GetMachineId()
        {
            // Any failure below, including a Substring on too short a result, returns the fixed
            // Text270 id, so every machine that takes that path gets the same id.
            try
            {
                // The root creation time of the drive holding the system directory is mixed in, so
                // the id depends on that drive as well as on the machine name.
                DriveInfo d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                string m = Environment.MachineName + Resources.StringTable.Text186() + d.RootDirectory.CreationTime.Ticks.ToString();
                using (var md5 = MD5.Create())
                {
                    // BitConverter.ToString gives hex pairs joined by hyphens; Text186 is replaced
                    // with Text10 and the first 16 characters are kept, upper-cased.
                    return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(m))).Replace(Resources.StringTable.Text186(), Resources.StringTable.Text10()).Substring(0, 16).ToUpper();
                }
            }
            catch { return Resources.StringTable.Text270(); }
        }

        /// <summary>
        /// Attributes are reset to Normal before each delete so a read-only flag cannot make
        /// File.Delete throw. An exception skips the remaining steps silently. Only activationCode
        /// is cleared; isActivated and remainingDays keep their values until ApplyLicense runs
        /// again. Rerunning CheckActivation then normally ends in the activation dialog.
        /// </summary>
        public static bool ResetActivation()
        {
            try {
                if (File.Exists(GetLocalLicensePath())) { File.SetAttributes(GetLocalLicensePath(), FileAttributes.Normal); File.Delete(GetLocalLicensePath()); }
                if (File.Exists(GetHiddenLicensePath())) { File.SetAttributes(GetHiddenLicensePath(), FileAttributes.Normal); File.Delete(GetHiddenLicensePath()); }
                activationCode = null;
            } catch { }
            return CheckActivation();
        }

        public static bool CheckActivation()
        {
            string machineId = GetMachineId();
            bool localValid = false, hiddenValid = false;

            // Weryfikacja obu plików
            if (File.Exists(GetLocalLicensePath()))
            {
                // Passing true silences the message boxes in VerifyLicenseFile and ApplyLicense,
                // so an expired or altered copy simply counts as invalid.
                localValid = VerifyLicenseFile(GetLocalLicensePath(), machineId, true);
            }
            if (File.Exists(GetHiddenLicensePath()))
            {
                // When both copies verify, ApplyLicense runs twice and the hidden copy's code and
                // expiry are the values left in the static fields.
                hiddenValid = VerifyLicenseFile(GetHiddenLicensePath(), machineId, true);
            }

            // Jeżeli przynajmniej jeden plik jest poprawny, odtwórz brakującą kopię
            if (localValid || hiddenValid)
            {
                // Overwrites an invalid local file from the valid hidden one; attributes are reset
                // first so an existing hidden or read-only file does not block the overwrite.
                // Exceptions from copying propagate to the caller.
                if (hiddenValid && !localValid) 
                {
                    if (File.Exists(GetLocalLicensePath())) File.SetAttributes(GetLocalLicensePath(), FileAttributes.Normal);
                    File.Copy(GetHiddenLicensePath(), GetLocalLicensePath(), true);
                    // SetAttributes replaces all attributes, leaving Hidden as the only one.
                    File.SetAttributes(GetLocalLicensePath(), FileAttributes.Hidden);
                }
                if (localValid && !hiddenValid) 
                { 
                    if (File.Exists(GetHiddenLicensePath())) File.SetAttributes(GetHiddenLicensePath(), FileAttributes.Normal);
                    File.Copy(GetLocalLicensePath(), GetHiddenLicensePath(), true); 
                    File.SetAttributes(GetHiddenLicensePath(), FileAttributes.Hidden); 
                }
                // True here means at least one copy passed the hash, machine-id and expiry checks
                // inside VerifyLicenseFile.
                return true;
            }

            // Ekran aktywacji
            return ShowActivationDialog(machineId);
        }

        /// <summary>
        /// Builds a fixed-size modal form in code. The local flag activated is set inside the click
        /// handlers and read after ShowDialog returns, so the result reflects whichever server
        /// exchange succeeded.
        /// </summary>
        private static bool ShowActivationDialog(string machineId)
        {
            bool activated = false;

            using (Form window = new Form()
            {
                Text = Resources.StringTable.Text271(),
                Size = new System.Drawing.Size(650, 640),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false
            })
            {
                Label l1 = new Label() { Text = Resources.StringTable.Text272(), Top = 10, Left = 15, AutoSize = true, Font = new Font(window.Font, FontStyle.Bold) };
                RichTextBox rt = new RichTextBox() { Top = 35, Left = 15, Width = 600, Height = 280, ReadOnly = true, BackColor = Color.White };
                rt.Text = Resources.StringTable.Text273();

                // The checkbox gates the input: tb, bp and ba all start disabled and only its
                // CheckedChanged handler can enable them.
                CheckBox ch = new CheckBox() { Text = Resources.StringTable.Text274(), Top = 330, Left = 15, Width = 600, Font = new Font(window.Font, FontStyle.Bold) };
                
                Label l2 = new Label() { Text = Resources.StringTable.Text275(), Top = 370, Left = 15, AutoSize = true };
                TextBox tb = new TextBox() { Top = 390, Left = 15, Width = 600, Enabled = false, Font = new Font(window.Font.FontFamily, 12) };

                // bp submits the typed key; ba requests activation with the machine id alone.
                Button bp = new Button() { Text = Resources.StringTable.Text276(), Top = 430, Left = 15, Width = 600, Height = 45, Enabled = false, Font = new Font(window.Font, FontStyle.Bold), BackColor = Color.FromArgb(52, 130, 219), ForeColor = Color.White };
                Button ba = new Button() { Text = Resources.StringTable.Text277(), Top = 490, Left = 15, Width = 600, Height = 45, Enabled = false, Font = new Font(window.Font, FontStyle.Bold), BackColor = Color.FromArgb(34, 197, 94), ForeColor = Color.White };
                ba.FlatAppearance.BorderSize = 0;
                ba.FlatStyle = FlatStyle.Flat;

                // Unchecking disables and greys the text box and both buttons. bp also needs more
                // than two characters: "AB" keeps it off, "ABC" enables it.
                ch.CheckedChanged += (s, e) => {
                    tb.Enabled = ch.Checked; ba.Enabled = ch.Checked;
                    ba.BackColor = ba.Enabled ? Color.FromArgb(34, 197, 94) : Color.LightGray;
                    bp.Enabled = ch.Checked && tb.Text.Length > 2;
                    bp.BackColor = bp.Enabled ? Color.FromArgb(52, 130, 219) : Color.LightGray;
                };
                // Re-evaluates the same rule on each edit. The length is of the untrimmed text, so
                // three spaces enable bp even though Trim later sends an empty key.
                tb.TextChanged += (s, e) => {
                    bp.Enabled = ch.Checked && tb.Text.Length > 2;
                    bp.BackColor = bp.Enabled ? Color.FromArgb(52, 130, 219) : Color.LightGray;
                };

                // Both buttons are disabled for the blocking request. DoEvents lets the new
                // caption paint before UploadString stalls the UI thread.
                bp.Click += (s, e) => {
                    string key = tb.Text.Trim();
                    bp.Text = Resources.StringTable.Text336(); bp.Enabled = false; ba.Enabled = false;
                    Application.DoEvents();
                    try
                    {
                        // Sets TLS 1.2 process-wide, replacing whatever protocol flags were set
                        // before.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.UserAgent] = Resources.StringTable.Text287();
                            wc.Headers[HttpRequestHeader.ContentType] = Resources.StringTable.Text288();
                            // The request body is the trimmed key and the machine id spliced
                            // between StringTable fragments.
                            string jsonBody = Resources.StringTable.Text289() + key + Resources.StringTable.Text290() + machineId + Resources.StringTable.Text291();
                            // Returns the response body as text. A non-success HTTP status throws
                            // WebException, which the catch below reports and then re-enables the
                            // buttons.
                            string r = wc.UploadString(Resources.StringTable.Text292(), Resources.StringTable.Text293(), jsonBody);

                            // A reply starting with Text294 is split on '|' and its second field
                            // is taken as the expiry. A success reply without '|' makes parts[1]
                            // throw and lands in the catch.
                            if (r.StartsWith(Resources.StringTable.Text294()))
                            {
                                string[] parts = r.Split('|');
                                string expiry = parts[1];
                                // Both copies are written before ApplyLicense judges the expiry,
                                // so a rejected expiry is still saved and is rejected again by
                                // CheckActivation on the next start.
                                WriteLicenseFile(key, machineId, expiry, GetLocalLicensePath());
                                WriteLicenseFile(key, machineId, expiry, GetHiddenLicensePath());
                                // The success message and Close run whatever ApplyLicense returns.
                                activated = ApplyLicense(expiry, key);
                                MessageBox.Show(Resources.StringTable.Text337(), Resources.StringTable.Text338(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                                window.Close();
                            }
                            else
                            {
                                // Any other reply is shown with Text340 removed, and both buttons
                                // are restored for another attempt.
                                string slug = r.Replace(Resources.StringTable.Text340(), Resources.StringTable.Text10());
                                MessageBox.Show(Resources.StringTable.Text339() + slug, Resources.StringTable.Text341(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                bp.Text = Resources.StringTable.Text276(); bp.Enabled = true; ba.Enabled = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(Resources.StringTable.Text342() + ex.Message);
                        bp.Text = Resources.StringTable.Text276(); bp.Enabled = true; ba.Enabled = true;
                    }
                };

                // Same exchange without a typed key: the body carries only the machine id, and
                // both files are written with the fixed Text345 code.
                ba.Click += (s, e) => {
                    ba.Text = Resources.StringTable.Text343(); ba.Enabled = false; bp.Enabled = false;
                    Application.DoEvents();
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.UserAgent] = Resources.StringTable.Text287();
                            wc.Headers[HttpRequestHeader.ContentType] = Resources.StringTable.Text288();
                            string jsonBody = Resources.StringTable.Text344() + machineId + Resources.StringTable.Text291();
                            string r = wc.UploadString(Resources.StringTable.Text292(), Resources.StringTable.Text293(), jsonBody);

                            if (r.StartsWith(Resources.StringTable.Text294()))
                            {
                                string[] parts = r.Split('|');
                                string expiry = parts[1];
                                string autoKey = Resources.StringTable.Text345();
                                WriteLicenseFile(autoKey, machineId, expiry, GetLocalLicensePath());
                                WriteLicenseFile(autoKey, machineId, expiry, GetHiddenLicensePath());
                                activated = ApplyLicense(expiry, autoKey);
                                MessageBox.Show(Resources.StringTable.Text346(), Resources.StringTable.Text347(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                                window.Close();
                            }
                            else
                            {
                                string slug = r.Replace(Resources.StringTable.Text340(), Resources.StringTable.Text10());
                                MessageBox.Show(Resources.StringTable.Text348() + slug, Resources.StringTable.Text349(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                // bp is re-enabled from the text length alone. The checkbox is
                                // still checked at this point because ba could only be clicked
                                // while it was.
                                ba.Text = Resources.StringTable.Text277(); ba.Enabled = true; bp.Enabled = (tb.Text.Length > 2);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(Resources.StringTable.Text342() + ex.Message);
                        ba.Text = Resources.StringTable.Text277(); ba.Enabled = true; bp.Enabled = (tb.Text.Length > 2);
                    }
                };

                window.Controls.Add(l1);
                window.Controls.Add(rt);
                window.Controls.Add(ch);
                window.Controls.Add(l2);
                window.Controls.Add(tb);
                window.Controls.Add(bp);
                window.Controls.Add(ba);
                // Blocks until the form closes, either from a successful handler or by the user;
                // closing any other way leaves activated false.
                window.ShowDialog();
            }
            return activated;
        }

        /// <summary>
        /// Expects the file to hold exactly four '|'-separated fields: code, machine id, expiry and
        /// tag. The tag must equal ComputeHash of the first three fields joined with Text278, and
        /// the stored id must equal the current one, before ApplyLicense judges the expiry.
        /// </summary>
        private static bool VerifyLicenseFile(string filePath, string machineId, bool silent = false)
        {
            try
            {
                string[] parts = File.ReadAllText(filePath, Encoding.UTF8).Trim().Split('|');
                if (parts.Length == 4)
                {
                    string code = parts[0];
                    string pcId = parts[1];
                    string expiry = parts[2];
                    string hash = parts[3];

                    if (hash == ComputeHash(code + Resources.StringTable.Text278() + pcId + Resources.StringTable.Text278() + expiry) && pcId == machineId)
                    {
                        return ApplyLicense(expiry, code, silent);
                    }
                }
            }
            catch { }
            // Reached for an unreadable file, a wrong field count, a tag mismatch or another
            // machine's id. A rejected expiry has already returned false above without this
            // message.
            if (!silent) MessageBox.Show(Resources.StringTable.Text279(), Resources.StringTable.Text280(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// Expiry is either the Text281 value, meaning no end date, or a date in the exact Text282
        /// format parsed with the current culture; anything else returns false and leaves the state
        /// untouched.
        /// </summary>
        private static bool ApplyLicense(string expiry, string code, bool silent = false)
        {
            if (expiry == Resources.StringTable.Text281())
            {
                isActivated = true;
                remainingDays = 9999;
                activationCode = code;
                return true;
            }
            else if (DateTime.TryParseExact(expiry, Resources.StringTable.Text282(), null, System.Globalization.DateTimeStyles.None, out DateTime expiryDate))
            {
                // Only dates are compared, so the license still works on its expiry day. An expiry
                // equal to today gives remainingDays 0, and one 15 days ahead gives 15.
                if (DateTime.Now.Date > expiryDate.Date)
                {
                    // An expired license warns unless silent and leaves the previous static state
                    // unchanged.
                    if (!silent) MessageBox.Show(Resources.StringTable.Text283() + expiry + Resources.StringTable.Text284(), Resources.StringTable.Text285(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                isActivated = false;
                remainingDays = (int)(expiryDate.Date - DateTime.Now.Date).TotalDays;
                activationCode = code;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes code, machine id, expiry and their ComputeHash tag joined with Text278, the
        /// layout VerifyLicenseFile checks. Attributes are reset first so an existing hidden file
        /// can be overwritten, then Hidden is OR-ed back. Every exception is swallowed, so callers
        /// cannot tell whether a copy was written.
        /// </summary>
        private static void WriteLicenseFile(string key, string machineId, string expDate, string fileName)
        {
            try
            {
                string combined = key + Resources.StringTable.Text278() + machineId + Resources.StringTable.Text278() + expDate;
                string h = ComputeHash(combined);
                if (File.Exists(fileName)) File.SetAttributes(fileName, FileAttributes.Normal);
                File.WriteAllText(fileName, combined + Resources.StringTable.Text278() + h, Encoding.UTF8);
                File.SetAttributes(fileName, File.GetAttributes(fileName) | FileAttributes.Hidden);
            }
            catch { }
        }

        /// <summary>
        /// HMAC-SHA256 keyed with the UTF-8 bytes of Text286. Each of the 32 digest bytes is
        /// formatted with Text335, and the joined string is cut to its first 32 characters;
        /// Substring throws if the formatted bytes give fewer.
        /// </summary>
        private static string ComputeHash(string input)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Resources.StringTable.Text286())))
            {
                byte[] bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
                return string.Concat(bytes.Select(it => it.ToString(Resources.StringTable.Text335()))).Substring(0, 32);
            }
        }

        /// <summary>
        /// Renews from the server without any UI. It uses the code held in memory, or failing that
        /// the first '|' field of the local file, and returns false if neither yields a value. On a
        /// success reply both files are rewritten and ApplyLicense runs silently. An exception or
        /// non-success reply returns false without writing.
        /// </summary>
        public static bool RefreshActivation()
        {
            string machineId = GetMachineId();
            string customerName = activationCode;

            if (string.IsNullOrEmpty(customerName) && File.Exists(GetLocalLicensePath()))
            {
                try
                {
                    string[] parts = File.ReadAllText(GetLocalLicensePath(), Encoding.UTF8).Trim().Split('|');
                    if (parts.Length >= 1)
                    {
                        customerName = parts[0];
                    }
                }
                catch { }
            }

            if (string.IsNullOrEmpty(customerName)) return false;
            
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = Resources.StringTable.Text287();
                    wc.Headers[HttpRequestHeader.ContentType] = Resources.StringTable.Text288();
                    string jsonBody = Resources.StringTable.Text289() + customerName + Resources.StringTable.Text290() + machineId + Resources.StringTable.Text291();
                    string r = wc.UploadString(Resources.StringTable.Text292(), Resources.StringTable.Text293(), jsonBody);

                    if (r.StartsWith(Resources.StringTable.Text294()))
                    {
                        string[] parts = r.Split('|');
                        string expiry = parts[1];
                        WriteLicenseFile(customerName, machineId, expiry, GetLocalLicensePath());
                        WriteLicenseFile(customerName, machineId, expiry, GetHiddenLicensePath());
                        return ApplyLicense(expiry, customerName, true);
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
