/*
 * Lets a support operator pick which pumps the local tank maintenance API treats as the reference
 * for its restart check, and store that choice on the target PC. Opening the dialog loads the
 * stored pump numbers with a GET request. The detect button posts a capture request, adds one
 * checkbox per detected pump and shows the returned screenshot. The save button posts the checked
 * numbers and closes the dialog. The three handlers share the checks list and the savedPumps
 * array, and the support window stays collapsed while the dialog is open.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// The method awaits nothing itself, so ShowDialog blocks it until the dialog closes and
        /// the returned task is already complete; only the event handlers run asynchronously.
        /// </summary>
        async Task StartTankPlaceReferenceSetup()
        {
            if (!supportMode) return;
            if (!HasTankMaintenanceApi())
            {
                ShowModernMessage("Tankplatz-Referenz", "Der lokale ZalmerexTankstellenService ist nicht eingerichtet oder die API-Adresse fehlt.", true);
                return;
            }

            // True only when this call did the collapsing, so the finally block undoes only a
            // change made here; a window that was already collapsed stays collapsed.
            bool collapsedForSetup = !supportCollapsed;
            if (collapsedForSetup) SetSupportCollapsed(true);
            try
            {
            using (Form dialog = ModernDialog("Tankplatz-Referenz", new Size(500, 565)))
            using (Button detect = ModernPrimaryButton("Tankplätze erkennen", 22, 138, 220))
            using (Button save = ModernSecondaryButton("Referenz speichern", 250, 138, 220))
            using (FlowLayoutPanel result = new FlowLayoutPanel { Location = new Point(22, 184), Size = new Size(448, 142), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(10) })
            using (PictureBox preview = new PictureBox { Location = new Point(22, 338), Size = new Size(448, 132), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White })
            using (Label storedReference = new Label { Location = new Point(22, 108), Size = new Size(450, 22), ForeColor = ModernMuted, Text = "Gespeichert: wird geladen ..." })
            {
                dialog.Text = "Tankplatz-Referenz";
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.ShowInTaskbar = false;
                dialog.TopMost = true;
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // Pins the dialog to the top right of the primary working area, e.g. a 1920 px
                // wide area and the 500 px dialog give x = 1920 - 500 - 28 = 1392.
                dialog.Location = new Point(area.Right - dialog.Width - 28, area.Top + 24);
                dialog.Controls.Add(ModernDialogTitle("Tankplätze für die Neustartprüfung"));
                dialog.Controls.Add(new Label { Text = "Der Support-Client ist eingeklappt, damit die Kacheln sichtbar bleiben. Klicke auf 'Tankplätze erkennen' und bestätige anschließend nur die Säulen, die künftig geprüft werden sollen. Grau und gesperrt sind zulässig; Gelb, Rot und Pink sperren einen Neustart.", Location = new Point(22, 58), Size = new Size(450, 48), ForeColor = ModernMuted });
                storedReference.Text = "Gespeichert: wird geladen ...";
                detect.Location = new Point(22, 138);
                save.Location = new Point(250, 138);
                // Save stays disabled until a detection has produced at least one checkbox, so no
                // selection can be saved before a capture.
                save.Enabled = false;
                dialog.Controls.Add(storedReference);
                dialog.Controls.Add(detect);
                dialog.Controls.Add(save);
                dialog.Controls.Add(result);
                dialog.Controls.Add(preview);
                dialog.Controls.Add(new Label { Text = "Das Referenzbild wird lokal am Ziel-PC gespeichert. Die Auswahl ist pro Tankstelle getrennt.", Location = new Point(22, 482), Size = new Size(450, 24), ForeColor = ModernMuted });

                // Both locals are captured by the handlers below; the Shown handler fills
                // savedPumps and the detect handler reads it to preselect boxes.
                List<CheckBox> checks = new List<CheckBox>();
                int[] savedPumps = new int[0];
                // The GET runs on a worker thread, and the code after the await resumes on the UI
                // thread, so the label can be set directly.
                dialog.Shown += async delegate(object s, EventArgs e)
                {
                    try
                    {
                        Dictionary<string, object> state = await Task.Run(delegate
                        {
                            return CallTankMaintenanceApiJson("/actions/tankplace-reference", null, "GET");
                        });
                        List<int> configuredPumps = new List<int>();
                        object configuredItem;
                        // Each entry is turned into a string and parsed, and entries that are not
                        // integers are dropped; e.g. ["3", 1, 3, "x"] gives 3, 1, 3 and then the
                        // sorted distinct array 1, 3.
                        if (state.TryGetValue("required_pumps", out configuredItem))
                        {
                            IEnumerable configuredIds = configuredItem as IEnumerable;
                            if (configuredIds != null)
                            {
                                foreach (object item in configuredIds)
                                {
                                    int number;
                                    if (int.TryParse(Convert.ToString(item), out number)) configuredPumps.Add(number);
                                }
                            }
                        }
                        savedPumps = configuredPumps.Distinct().OrderBy(delegate(int number) { return number; }).ToArray();
                        // The dialog may already be closed when the request returns, hence the
                        // IsDisposed check.
                        if (!storedReference.IsDisposed) storedReference.Text = savedPumps.Length == 0 ? "Gespeichert: noch keine Referenz." : "Gespeichert und geprüft: Säule " + string.Join(", ", savedPumps) + ".";
                    }
                    catch
                    {
                        // On any failure savedPumps stays empty, so a later detection preselects
                        // every pump.
                        if (!storedReference.IsDisposed) storedReference.Text = "Gespeicherte Referenz konnte nicht geladen werden.";
                    }
                };

                detect.Click += async delegate(object s, EventArgs e)
                {
                    // Both buttons are disabled and old checkboxes removed so a second capture
                    // cannot overlap this one and a stale selection cannot be saved.
                    detect.Enabled = false;
                    save.Enabled = false;
                    result.Controls.Clear();
                    checks.Clear();
                    try
                    {
                        Dictionary<string, object> data = await Task.Run(delegate
                        {
                            return CallTankMaintenanceApiJson("/actions/tankplace-reference/capture", null, "POST");
                        });
                        object detectedItem;
                        // A missing key or a value that is not a list aborts the detection, and
                        // the catch below shows the message.
                        if (!data.TryGetValue("detected_pumps", out detectedItem)) throw new InvalidOperationException("Der ZalmerexTankstellenService hat keine Tankplätze erkannt.");
                        IEnumerable detectedPumps = detectedItem as IEnumerable;
                        if (detectedPumps == null) throw new InvalidOperationException("Die Antwort mit den Tankplätzen ist ungültig.");
                        foreach (object item in detectedPumps)
                        {
                            Dictionary<string, object> pump = item as Dictionary<string, object>;
                            int number;
                            // Entries that are not objects or lack an integer number are skipped
                            // rather than treated as errors.
                            if (pump == null || !int.TryParse(Get(pump, "number"), out number)) continue;
                            string label = NormalizeTankServiceText(Get(pump, "state"));
                            // With no saved reference every detected pump is checked; otherwise
                            // only saved ones, e.g. saved 1, 3 and detected 1, 2, 3 checks 1 and
                            // 3. The states gelb, rot and pink are drawn in red, matching the note
                            // that they block a restart.
                            CheckBox check = new CheckBox { Text = "Säule " + number + " - erkannt: " + label, Tag = number, Checked = savedPumps.Length == 0 || savedPumps.Contains(number), AutoSize = true, ForeColor = label == "gelb" || label == "rot" || label == "pink" ? Color.FromArgb(180, 55, 55) : ModernDark };
                            checks.Add(check);
                            result.Controls.Add(check);
                        }
                        // If every entry was skipped, save stays disabled.
                        if (checks.Count == 0) throw new InvalidOperationException("Keine bestätigbare Tankplatz-Kachel erkannt.");
                        string image = Get(data, "image_base64");
                        if (!string.IsNullOrWhiteSpace(image))
                        {
                            // Bad base64 or image data throws into the catch after the checkboxes
                            // are already added but before save is enabled.
                            byte[] bytes = Convert.FromBase64String(image);
                            using (MemoryStream stream = new MemoryStream(bytes))
                            using (Image original = Image.FromStream(stream))
                            {
                                Image previous = preview.Image;
                                // The image is copied into a new Bitmap because Image.FromStream
                                // needs its stream for the image's lifetime and this stream is
                                // disposed at the end of the using block; the old preview is
                                // disposed only after it has been replaced.
                                preview.Image = new Bitmap(original);
                                if (previous != null) previous.Dispose();
                            }
                        }
                        save.Enabled = true;
                    }
                    catch (Exception ex)
                    {
                        ShowModernMessage("Tankplatz-Referenz", ex.Message, true);
                    }
                    finally
                    {
                        // Detect is re-enabled after success or failure, unless the dialog has
                        // closed in the meantime.
                        if (!detect.IsDisposed) detect.Enabled = true;
                    }
                };

                save.Click += async delegate(object s, EventArgs e)
                {
                    // Tag holds the pump number set during detection.
                    int[] selected = checks.Where(delegate(CheckBox check) { return check.Checked; }).Select(delegate(CheckBox check) { return (int)check.Tag; }).ToArray();
                    if (selected.Length == 0)
                    {
                        ShowModernMessage("Tankplatz-Referenz", "Bitte mindestens eine Säule auswählen.", true);
                        return;
                    }
                    // Disabled during the request so a second click cannot post twice.
                    save.Enabled = false;
                    try
                    {
                        // The returned dictionary is not used; the catch below handles any
                        // exception the call raises.
                        await Task.Run(delegate
                        {
                            return CallTankMaintenanceApiJson("/actions/tankplace-reference", new Dictionary<string, object> { { "required_pumps", selected } }, "POST");
                        });
                        ShowSupportActivity("Tankplatz-Referenz gespeichert: Säule " + string.Join(", ", selected) + ".");
                        // The close is posted with BeginInvoke so it runs after this handler
                        // returns; BeginInvoke needs a window handle, hence IsHandleCreated.
                        // Setting DialogResult to OK ends ShowDialog.
                        if (!dialog.IsDisposed && dialog.IsHandleCreated) dialog.BeginInvoke(new Action(delegate
                        {
                            if (dialog.IsDisposed) return;
                            dialog.Hide();
                            dialog.DialogResult = DialogResult.OK;
                            dialog.Close();
                        }));
                    }
                    catch (Exception ex)
                    {
                        ShowModernMessage("Tankplatz-Referenz", ex.Message, true);
                        // Save is re-enabled only on failure, so the same selection can be
                        // retried.
                        if (!save.IsDisposed) save.Enabled = true;
                    }
                };
                dialog.ShowDialog();
                // The picture box does not dispose its Image, so the last preview is released here
                // once the dialog has closed.
                if (preview.Image != null) preview.Image.Dispose();
            }
            }
            finally
            {
                // The form itself may have been disposed while the dialog was open, so it is only
                // expanded again if it still exists.
                if (collapsedForSetup && !IsDisposed) SetSupportCollapsed(false);
            }
        }
    }
}
