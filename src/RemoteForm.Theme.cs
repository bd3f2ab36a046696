/*
 * Defines the form's look and the technician toolbar: fixed colours and fonts, helpers that style
 * and custom-paint buttons and menu items, the branded toolbar with its drop-down menus, status
 * panels filled with fixed rows, PNG loading and scaling, and a fade animation for toolbar menus.
 * CreateBrandedToolbar builds the toolbar controls, wires their clicks to handlers such as those
 * in the toolbar actions file, builds the status menu and the connection menu that hosts
 * BuildTechnicianConnectionTab, and keeps the results in fields used elsewhere. A toolbar menu is
 * found again only through its Tag pointing at its anchor button, so ShowTechnicianToolbarMenu and
 * AnimateTechnicianToolbarMenu act only on menus tagged that way. technicianMenuAnimating blocks a
 * second fade-out while a fade's completion callback runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        private void ApplyBranding()
        {
            // Sets the texts of the customer start page and hides the customer-name box.
            Text = Branding.AppTitle + " Fernwartung";
            welcomeText.Text = "Schnelle Fernwartung für JaldeLia";
            subtitleText.Text = "PIN oder Support-Code eingeben und Verbindung starten.";
            statusText.Text = "Bereit. Danach einfach PIN oder Support-Code eingeben.";
            agreementText.Text = "Bitte bestätigen Sie, dass Sie mit dem Technikerzugriff einverstanden sind.";
            joinButton.Text = "Zur Fernverbindung";
            pinText.PlaceholderText = "9-stellige PIN oder Support-Code";
            customerName.Visible = false;
            // The footer shows the branding support note and the product version.
            footerText.Text = Branding.SupportNote + " · Version " + ProductVersion;
        }

        /// <summary>
        /// Several of these named colours share one value. Orange, Yellow, Accent and Violet are
        /// the same orange; Primary equals Blue; Surface, Dark and Ink are the same navy.
        /// </summary>
        private static Color SurfaceColor { get { return Color.FromArgb(8,32,56); } }
        private static Color PanelColor { get { return Color.FromArgb(14,44,70); } }
        private static Color PanelColor2 { get { return Color.FromArgb(16,52,80); } }
        private static Color CreamColor { get { return Color.FromArgb(238,244,248); } }
        private static Color OrangeColor { get { return Color.FromArgb(253,166,27); } }
        private static Color GreenColor { get { return Color.FromArgb(46,139,40); } }
        private static Color YellowColor { get { return Color.FromArgb(253,166,27); } }
        private static Color BlueColor { get { return Color.FromArgb(38,143,196); } }
        private static Color PrimaryColor { get { return Color.FromArgb(38,143,196); } }
        private static Color AccentColor { get { return Color.FromArgb(253,166,27); } }
        private static Color DarkColor { get { return Color.FromArgb(8,32,56); } }
        private static Color MutedColor { get { return Color.FromArgb(154,174,192); } }
        private static Color InputColor { get { return Color.FromArgb(238,244,248); } }
        private static Color BorderColor { get { return Color.FromArgb(25,72,106); } }
        private static Color VioletColor { get { return Color.FromArgb(253,166,27); } }
        private static Color PinkColor { get { return Color.FromArgb(46,139,40); } }
        private static Color InkColor { get { return Color.FromArgb(8,32,56); } }
        private static Color WindowColor { get { return Color.FromArgb(247,249,252); } }
        private static Color DangerColor { get { return Color.FromArgb(203,53,60); } }

        /// <summary>
        /// Sizes are in pixels, not points. GDI+ substitutes another family when a requested font
        /// is not installed, so checking font.Name tells whether the variable display face exists;
        /// otherwise Segoe UI is used.
        /// </summary>
        private static Font UiFont(float size, FontStyle style)
        {
            Font font = new Font("Segoe UI Variable Display", size, style, GraphicsUnit.Pixel);
            if (font.Name == "Segoe UI Variable Display") return font;
            return new Font("Segoe UI", size, style, GraphicsUnit.Pixel);
        }
        private static Font Body(float size) { return UiFont(size, FontStyle.Regular); }
        /// <summary>
        /// Uses the regular style as well, so Heading differs from Body only by the size callers
        /// pass.
        /// </summary>
        private static Font Heading(float size) { return UiFont(size, FontStyle.Regular); }

        private void StyleMenu(MenuStrip menu)
        {
            // Menus are drawn with the professional renderer and the custom colour table, on an
            // orange background with navy text.
            menu.Renderer = new ToolStripProfessionalRenderer(new ZalmerexMenuColors());
            menu.BackColor = Color.FromArgb(253, 166, 27);
            menu.ForeColor = DarkColor;
            menu.Font = Body(9.5f);
            menu.Padding = new Padding(10, 8, 10, 8);
            menu.GripStyle = ToolStripGripStyle.Hidden;
        }

        /// <summary>
        /// A fixed 210 x 42 label that does not auto-size, so longer text is cut off.
        /// </summary>
        private static Control FormatTextComment(string text)
        {
            return new Label { Text = text, ForeColor = Color.FromArgb(85,85,92), Font = Body(8.6f), AutoSize = false, Width = 210, Height = 42 };
        }

        /// <summary>
        /// Builds the technician toolbar. It assigns many form fields as it goes, so other code
        /// that uses those fields depends on this method having run.
        /// </summary>
        private Panel CreateBrandedToolbar(string role)
        {
            Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = DarkColor };

            BrandLogoBox = new PictureBox { Left = 14, Top = 9, Width = 58, Height = 30, BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom };

            roleBadge = new Panel { Left = 90, Top = 13, Width = 142, Height = 23, BackColor = Color.FromArgb(253,166,27) };
            // Paints an 8 px navy dot at (8,7), to the left of the role label, which starts at x =
            // 24.
            roleBadge.Paint += delegate (object sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush dot = new SolidBrush(Color.FromArgb(8,32,56))) e.Graphics.FillEllipse(dot, 8, 7, 8, 8);
            };
            roleBadge.Controls.Add(new Label { Text = role, ForeColor = CreamColor, Font = Heading(9.6f), AutoSize = false, Left = 24, Top = 2, Width = 112, Height = 19, TextAlign = ContentAlignment.MiddleLeft });

            // Hidden at first. Hovering it starts the moving gradient and opens the technician
            // status menu.
            technicianToolbarProduct = new Label { Left = 784, Top = 18, Width = 132, Height = 24, ForeColor = CreamColor, Font = Heading(13.2f), Text = "JaldeLia", TextAlign = ContentAlignment.MiddleLeft, Visible = false };
            technicianToolbarMenu = new ContextMenuStrip { ShowImageMargin = false, Font = Body(9.1f), BackColor = CreamColor, ForeColor = NavyColor };
            technicianToolbarMenu.Renderer = new ToolStripProfessionalRenderer(new ZalmerexMenuColors());
            technicianToolbarMenu.ShowCheckMargin = true;
            // Each 40 ms tick moves the gradient 6 px, builds a new image and disposes the old
            // one. The timer stops itself once the label is gone or MouseLeave has removed the
            // image, so leaving the label ends the animation.
            technicianAuroraTimer.Tick += delegate
            {
                technicianAuroraX += 6;
                if (technicianToolbarProduct == null || technicianToolbarProduct.IsDisposed || technicianToolbarProduct.BackgroundImage == null) { technicianAuroraTimer.Enabled = false; return; }
                // The gradient tile is half the label width, but at least 60 px, and the offset
                // wraps every four tile widths. For a 132 px label the tile is 66 px, and dx
                // cycles through 0 to 263.
                int width = Math.Max(60, technicianToolbarProduct.Width / 2);
                int dx = technicianAuroraX % Math.Max(1, width * 4);
                Image previous = technicianToolbarProduct.BackgroundImage;
                technicianToolbarProduct.BackgroundImage = BrandGradient.Gradient(width, technicianToolbarProduct.Height, dx, -25, -125, -width * 2, -25, 0, width * 2, -25, 0.50f);
                previous.Dispose();
            };

            // Sets the accent text colour, draws the first gradient frame as a tiled background,
            // starts the timer and opens the status menu.
            technicianToolbarProduct.MouseEnter += delegate
            {
                technicianToolbarProduct.ForeColor = AccentColor;
                int width = Math.Max(60, technicianToolbarProduct.Width / 2);
                int dx = technicianAuroraX % Math.Max(1, width * 4);
                technicianToolbarProduct.BackgroundImage = BrandGradient.Gradient(width, technicianToolbarProduct.Height, dx, -25, -125, -width * 2, -25, 0, width * 2, -25, 0.50f);
                technicianToolbarProduct.BackgroundImageLayout = ImageLayout.Tile;
                technicianAuroraTimer.Enabled = true;
                ShowTechnicianStatusMenu();
            };
            technicianToolbarProduct.MouseLeave += delegate
            {
                technicianToolbarProduct.ForeColor = CreamColor;
                // Clearing BackgroundImage is what makes the next timer tick disable the timer.
                Image hoverImage = technicianToolbarProduct.BackgroundImage;
                technicianToolbarProduct.BackgroundImage = null;
                if (hoverImage != null) hoverImage.Dispose();
            };

            Panel activeBadge = new Panel { Left = 232, Top = 14, Width = 270, Height = 23, BackColor = Color.FromArgb(253,166,27) };
            activeBadge.Paint += delegate (object sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush dot = new SolidBrush(Color.FromArgb(8,32,56))) e.Graphics.FillEllipse(dot, 8, 7, 8, 8);
            };
            // Other methods rewrite this state text, such as AssignTechnicianMouseKeyboardLevel
            // and the wallpaper handlers.
            technicianToolbarState = new Label { Text = "● Aktiv · Fernwartung wird angezeigt", ForeColor = CreamColor, Font = Heading(8.4f), AutoSize = false, Left = 24, Top = 2, Width = 242, Height = 19, TextAlign = ContentAlignment.MiddleLeft };
            activeBadge.Controls.Add(technicianToolbarState);
            technicianActiveBadge = activeBadge;
            technicianActiveBadge.Visible = false;

            // StableToolbarButton also attaches the custom gradient painter, with its role fixed
            // from this text. Later theme calls do not change what that painter draws.
            Button startScreenshotButton = StableToolbarButton("Kundenansicht Status-Menü und Bild-im-Bild-Bereich anzeigen", AccentColor, 482, 34);
            startScreenshotButton.Click += TechnicianShowClientScreenshot_Click;
            Button liveVideoButton = StableToolbarButton("Technikerlink für Video senden", BlueColor, 560, 116);
            liveVideoButton.Visible = false;
            liveVideoButton.Enabled = false;
            liveVideoButton.Image = LoadBestPngFrom("03-Techniker", "Live-Video-Start.png", "btnLiveVideoIdle.png", 18, 10);
            liveVideoButton.Text = ""; liveVideoButton.TextAlign = ContentAlignment.MiddleCenter;
            // Triggers the same CaptureAndSend as the screenshot button.
            liveVideoButton.Click += TechnicianSendClientScreenshot_Click;
            StyleRoundedButton(liveVideoButton, BlueColor, 8);
            SetButtonTheme(liveVideoButton, "Standard");
            liveVideoButton.Visible = false;
            Button wallpaperButton = StableToolbarButton("Blendet den Windows-Desktop-Hintergrund auf dem Client aus", Color.FromArgb(253,166,27), 338, 113);
            wallpaperButton.Enabled = false;
            wallpaperButton.Visible = false;
            wallpaperButton.Text = "";
            wallpaperButton.Image = LoadBestPngFrom("03-Techniker", "Desktop.png", "btnToggleDesktopIdle.png", 16, 10);
            wallpaperButton.TextAlign = ContentAlignment.MiddleCenter;
            wallpaperButton.Font = Heading(8.7f);
            StyleRoundedButton(wallpaperButton, Color.FromArgb(253,166,27), 8);
            SetButtonTheme(wallpaperButton, "Violett");
            wallpaperButton.Visible = false;
            // Toggles the check state and then calls the wallpaper handler directly with this
            // button as sender.
            wallpaperButton.Click += delegate
            {
                technicianHideWallpaper.Checked = !technicianHideWallpaper.Checked;
                TechnicianHideWallpaper_CheckedChanged(wallpaperButton, EventArgs.Empty);
            };
            technicianToolbarWallpaper = wallpaperButton;
            Button clientControlButton = StableToolbarButton("Startet in neuem Fenster Steuerung beim Client", Color.FromArgb(253,166,27), 482, 138);
            clientControlButton.Enabled = false;
            clientControlButton.Visible = false;
            clientControlButton.Text = "";
            clientControlButton.Image = LoadBestPngFrom("03-Techniker", "MausTastatur-Start.png", "btnMouseKeyboardIdle.png", 16, 10);
            clientControlButton.TextAlign = ContentAlignment.MiddleCenter;
            clientControlButton.Font = Heading(8.7f);
            StyleRoundedButton(clientControlButton, Color.FromArgb(253,166,27), 8);
            SetButtonTheme(clientControlButton, "Violett");
            clientControlButton.Visible = false;
            // With this field null, TechnicianToolbarMenuFor never returns a menu for the mouse
            // and keyboard button.
            technicianMouseKeyboardMenu = null;
            // Works only for a connected technician who is not the host. It flashes the pressed
            // shade, asks for confirmation, and goes on only on Yes, first enabling input control
            // and then bringing the session window forward.
            clientControlButton.Click += delegate
            {
                if (!connected || isHost) return;
                SetQuickButtonDown(clientControlButton);
                // The using block disposes the dialog as soon as the answer is read.
                using (BrandConfirmForm confirm = new BrandConfirmForm { Text = "Maus- & Tastatursteuerung", Owner = this })
                {
                    confirm.Prepare("Maus- & Tastatursteuerung zum Client starten", "Bestätigen Sie nur, wenn Maus- & Tastatursteuerung ausdrücklich benötigt wird. Das Fenster steuert direkt den aktuellen Kundenmonitor.");
                    if (confirm.ShowDialog(this) != DialogResult.Yes) return;
                }
                AssignTechnicianMouseKeyboardLevel(1);
                OpenTechnicianMouseKeyboardWindow();
            };
            technicianMouseKeyboardButton = clientControlButton;
            Button qualityButton = StableToolbarButton("Bildqualität der Techniksicht", Color.FromArgb(253,166,27), 619, 72);
            qualityButton.Visible = false;
            StyleRoundedButton(qualityButton, Color.FromArgb(253,166,27), 8);
            ApplyAnimatedGradientTheme(qualityButton, "Violett");
            qualityButton.Visible = false;
            qualityButton.Click += delegate
            {
                if (!connected || isHost) return;
                // When the click arrives while the cursor is outside the button, for example from
                // the keyboard, only the pressed shade is shown and no menu opens.
                if (!qualityButton.ClientRectangle.Contains(qualityButton.PointToClient(Cursor.Position)))
                {
                    SetQuickButtonDown(qualityButton);
                    return;
                }
                // The quality menu is built on the first real click and reused afterwards.
                if (technicianQualityMenu == null)
                {
                    technicianQualityMenu = new ContextMenuStrip { ShowImageMargin = false, Font = Body(9.3f), BackColor = CreamColor, ForeColor = DarkColor };
                    technicianQualityMenu.Renderer = new ToolStripProfessionalRenderer(new ZalmerexMenuColors());
                    // Each item passes a mode string and a preset index: "speed" with 0,
                    // "balanced" with 1, "quality" with 3.
                    technicianQualityMenu.Items.Add("Geschwindigkeit", null, async delegate { await SetTechnicianQualityMode("speed", 0); });
                    technicianQualityMenu.Items.Add("Adaptiv", null, async delegate { await SetTechnicianQualityMode("balanced", 1); });
                    technicianQualityMenu.Items.Add("Schrift & Grafik", null, async delegate { await SetTechnicianQualityMode("quality", 3); });
                    technicianQualityMenu.Closed += delegate
                    {
                        try
                        {
                            // Exceptions are swallowed, which also covers BeginInvoke failing once
                            // the form's handle is gone.
                            if (!Bounds.Contains(Cursor.Position))
                                BeginInvoke(new Action(delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Maximized : WindowState; }));
                        }
                        catch { }
                    };
                    // Starts a fade-out that looks up the menu through its Tag. The fade skips its
                    // callback if the menu is already hidden. If the callback runs, the nested
                    // Close raises Closing again, which returns at once because
                    // technicianMenuAnimating is set.
                    technicianQualityMenu.Closing += delegate { AnimateTechnicianToolbarMenu(qualityButton, false, delegate { technicianQualityMenu.Close(ToolStripDropDownCloseReason.ItemClicked); }); };
                }
                // The check marks are refreshed on every open, so they follow changes made
                // elsewhere.
                UpdateTechnicianQualityMenuChecks();
                // Links the menu to this button; TechnicianToolbarMenuFor finds menus only by this
                // Tag.
                technicianQualityMenu.Tag = qualityButton;
                // Either item may be null; ShowTechnicianToolbarMenu selects an item only when it
                // is non-null and in the menu.
                ToolStripItem anchor = technicianQualityButtonItem != null ? technicianQualityButtonItem : technicianActionsItem;
                // Opens 6 px below the button's bottom edge.
                ShowTechnicianToolbarMenu(qualityButton, anchor, 0, qualityButton.Height + 6);
            };
            technicianQualityButton = qualityButton;
            // ToolbarAction only creates the item; it is placed into technicianActionsMenu below.
            ToolStripButton actionsButton = (ToolStripButton)ToolbarAction(technicianToolbarMenu, "Aktionen", "59536", false, async delegate { await CaptureAndSend(); });
            technicianToolbarMenu.Items.Remove(actionsButton);
            technicianActionsMenu = new ContextMenuStrip { ShowImageMargin = false, Font = Body(9.1f), BackColor = CreamColor, ForeColor = DarkColor };
            technicianActionsMenu.Renderer = new ToolStripProfessionalRenderer(new ZalmerexMenuColors());
            technicianActionsMenu.Items.Add(actionsButton);
            technicianActionsMenu.Closed += delegate
            {
                try
                {
                    if (!Bounds.Contains(Cursor.Position))
                        BeginInvoke(new Action(delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Maximized : WindowState; }));
                }
                catch { }
            };
            technicianActionsMenu.Closing += delegate { AnimateTechnicianToolbarMenu(liveVideoButton, false, delegate { technicianActionsMenu.Close(ToolStripDropDownCloseReason.ItemClicked); }); };
            // The action passed here completes at once. The actual work comes from the extra Click
            // handler, which calls TechnicianRefreshScreen_Click, while the item's own handler
            // closes its owner menu.
            ToolStripButton retransmitButton = (ToolStripButton)ToolbarAction(technicianToolbarMenu, "Erneute Übertragung der SupportAgent-Sitzung erzwingen", "59510", false, delegate { return Task.FromResult(0); });
            retransmitButton.Click += delegate { TechnicianRefreshScreen_Click(technicianRetransmitLinkButton, EventArgs.Empty); };
            technicianRetransmitLinkButton = retransmitButton;
            technicianToolbarMenu.Items.Remove(retransmitButton);
            technicianActionsMenu.Items.Add(retransmitButton);
            technicianActionsMenu.Items.Add("-");
            technicianActionsMenu.Items.Add(actionsButton);
            technicianActionsButton = technicianActionsMenu;
            technicianStatusMenu = BuildTechnicianStatusMenu();
            // BuildTechnicianConnectionTab already sets this field itself; assigning the returned
            // control here keeps the same object.
            tabTechnicianConnections = BuildTechnicianConnectionTab();
            // A large 1120 x 680 drop-down that hosts the whole log tab control through a
            // ToolStripControlHost.
            technicianConnectionMenu = new ContextMenuStrip { Width = 1120, Height = 680, Padding = new Padding(14), ShowImageMargin = false, BackColor = WindowColor, ForeColor = InkColor, Font = Body(9.2f) };
            technicianConnectionMenu.Renderer = new ToolStripProfessionalRenderer(new ZalmerexMenuColors());
            tabTechnicianConnections.Dock = DockStyle.Fill;
            technicianConnectionMenu.Items.Add(new ToolStripControlHost(tabTechnicianConnections));
            // The logs button is styled here but not put into the toolbar's control list below.
            Button technicianLogsButton = StableToolbarButton("Lokale Verbindungsprotokolle öffnen", Color.FromArgb(253,166,27), 338, 48);
            technicianConnectionMenu.Closing += delegate { AnimateTechnicianToolbarMenu(technicianLogsButton, false, delegate { technicianConnectionMenu.Close(ToolStripDropDownCloseReason.ItemClicked); }); };
            technicianLogsButton.Text = "";
            technicianLogsButton.Image = LoadToolbarArtImage("SystemDiagnose.png", 17, 10);
            technicianLogsButton.TextAlign = ContentAlignment.MiddleCenter;
            technicianLogsButton.Font = Heading(8.7f);
            StyleRoundedButton(technicianLogsButton, Color.FromArgb(253,166,27), 8);
            SetButtonTheme(technicianLogsButton, "Violett");
            technicianLogsButton.Visible = false;
            Button quitButton = StableToolbarButton("Sitzung beenden", OrangeColor, 722, 43);
            quitButton.Text = "Beenden";
            quitButton.Image = LoadToolbarArtImage("Sitzung-beenden.png", 15, 12);
            quitButton.TextAlign = ContentAlignment.MiddleCenter;
            ApplyAnimatedGradientTheme(quitButton, "Info");
            // Shows the menu right-aligned under the product label, at x = label width minus menu
            // width but not below 0, and hides it again at once.
            technicianToolbarMenu.Show(technicianToolbarProduct, Math.Max(0, technicianToolbarProduct.Width - technicianToolbarMenu.Width), 28);
            technicianToolbarMenu.Hide();

            technicianModeMenu = null;
            // A plain placeholder button that is added to the toolbar so the field is never null.
            technicianModeButton = new Button();

            toolbar.Controls.AddRange(new Control[] { BrandLogoBox, roleBadge, technicianToolbarProduct, activeBadge, startScreenshotButton, qualityButton, liveVideoButton, wallpaperButton, clientControlButton, technicianModeButton });
            return toolbar;
        }

        private Label ToolbarLabel(string text)
        {
            return new Label { Text = text, Font = Heading(15f), ForeColor = DarkColor, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Pulses the text colour while the mouse is over the label. Leaving the label stops the
        /// timer and restores the accent colour, and disposing the label disposes the timer.
        /// </summary>
        private Label ToolbarProductTitle()
        {
            Label label = new Label { Text = Branding.Product, Font = Heading(15f), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill, BackColor = Color.Transparent, ForeColor = AccentColor };
            int phase = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 28 };
            timer.Tick += delegate
            {
                // The phase advances 7 per 28 ms tick and wraps at 200. shine rises from 0 to 1
                // and falls back, so green runs from 75 to 175; phase 140 gives shine 0.6 and
                // green 135.
                phase = (phase + 7) % 200;
                float shine = phase <= 100 ? phase / 100f : (200 - phase) / 100f;
                label.ForeColor = Color.FromArgb(221, 75 + (int)Math.Round(100 * shine), 28);
            };
            label.MouseEnter += delegate { timer.Enabled = true; };
            label.MouseLeave += delegate { timer.Enabled = false; label.ForeColor = AccentColor; };
            label.Disposed += delegate { timer.Dispose(); };
            // Only the timer from the latest call is kept in this field.
            technicianToolbarProductTimer = timer;
            return label;
        }

        /// <summary>
        /// Creates a hidden button of the given width. StyleButton then calls ApplyFlatButtonStyle,
        /// which changes the initial height of 40 to 54.
        /// </summary>
        private Button StableToolbarButton(string text, Color color, int width, int padding)
        {
            Button button = new Button { Text = text, Width = width, Height = 40, Margin = new Padding(0, 8, 0, 8), Visible = false };
            StyleButton(button, color);
            button.Visible = false;
            ApplyAnimatedGradientTheme(button, text, false);
            return button;
        }

        private void SetButtonTheme(Button button, string role)
        {
            // "Violett" is treated as "Standard". The chosen role is stored in Tag, which
            // StyleRoundedButton reads for the text colour.
            string themeRole = role == "Violett" ? "Standard" : role;
            button.BackColor = ButtonColor(themeRole);
            button.ForeColor = ButtonTextColor(themeRole);
            button.Tag = themeRole;
        }

        /// <summary>
        /// Attaches a Paint handler that clears the button and redraws it as a rounded vertical
        /// gradient with a light border, centred text and a centred image. Repaints on mouse enter
        /// and leave switch between the normal and hover colours.
        /// </summary>
        private void ApplyAnimatedGradientTheme(Button button, string label, bool registerLifetime = true)
        {
            SetButtonTheme(button, label);
            // SetButtonTheme has just put the label into Tag, so role is normally the label
            // itself. A blank label or "Datei" falls back to "Standard". The role is fixed when
            // the handler is attached; later SetButtonTheme calls change Tag and BackColor but not
            // the colours this handler paints.
            string role = (button.Tag ?? label ?? "").ToString();
            if (string.IsNullOrWhiteSpace(role) || role == "Datei") role = "Standard";
            Color normal = ButtonColor(role);
            Color hover = ButtonHoverColor(role);
            Color textColor = ButtonTextColor(role);
            int width = Math.Max(70, button.Width);
            int dx = Math.Abs(Path.GetFileName(button.Name ?? role).GetStableHashCode() % (width * 4));
            button.Paint += delegate (object sender, PaintEventArgs e)
            {
                Color currentNormal = ButtonColor(role);
                Color currentHover = ButtonHoverColor(role);
                Color topColor = button.ClientRectangle.Contains(button.PointToClient(Cursor.Position)) ? currentHover : currentNormal;
                // The bottom colour is 72 % of each channel of the top colour; for example, orange
                // (253,166,27) darkens to (182,119,19).
                Color bottomColor = Color.FromArgb(Math.Max(0, (int)(topColor.R * 0.72f)), Math.Max(0, (int)(topColor.G * 0.72f)), Math.Max(0, (int)(topColor.B * 0.72f)));
                Rectangle rect = new Rectangle(0, 0, Math.Max(1, button.Width - 1), Math.Max(1, button.Height - 1));
                // The corner radius is a third of the height, kept between 10 and 22. A 54 px
                // button has a 53 px rect, which gives 17.
                int radius = Math.Max(10, Math.Min(22, rect.Height / 3));
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Clears to the parent's background, or navy when there is no parent, so the area
                // outside the rounded corners matches what is behind the button.
                e.Graphics.Clear(button.Parent != null ? button.Parent.BackColor : Color.FromArgb(8,32,56));
                using (GraphicsPath path = new GraphicsPath())
                using (LinearGradientBrush brush = new LinearGradientBrush(rect, topColor, bottomColor, LinearGradientMode.Vertical))
                using (Pen border = new Pen(ColorTranslator.FromHtml("#9CB9CC"), 1f))
                {
                        path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
                        path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
                        path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                        path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                        path.CloseFigure();
                        e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(border, path);
                }
                // The text area starts at a third of the width, but at least 78 px, and ends 76 px
                // before the right edge. A 482 px button gets text centred between x = 160 and x =
                // 406.
                Rectangle textRect = new Rectangle(Math.Min(Math.Max(78, button.Width / 3), button.Width - 1), 0, Math.Max(0, button.Width - Math.Min(Math.Max(78, button.Width / 3), button.Width - 1) - 76), button.Height);
                TextRenderer.DrawText(e.Graphics, button.Text, button.Font, textRect, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                dx = (dx + 7) % (width * 4);
                if (button.Image != null)
                {
                    // The image is centred on the whole button, at least 3 px from the left edge.
                    int imageX = Math.Max(3, (button.Width - button.Image.Width) / 2);
                    e.Graphics.DrawImageUnscaled(button.Image, imageX, (button.Height - button.Image.Height) / 2);
                }
            };
            button.MouseEnter += delegate { if (button.Visible && button.Enabled) button.Invalidate(); };
            button.MouseLeave += delegate { if (button.Visible) button.Invalidate(); };
            // The hand cursor shows only while the button is enabled.
            button.EnabledChanged += delegate { button.Cursor = button.Enabled ? Cursors.Hand : Cursors.Default; };
        }

        private static Color ButtonColor(string role)
        {
            // The three quality roles get blues, "Kunde" and "Erfolg" get green, and every other
            // role, including "Standard", gets orange.
            switch (role) { case "Adaptiv": return Color.FromArgb(65,159,211); case "Schrift & Grafik": return Color.FromArgb(37,123,168); case "Geschwindigkeit": return Color.FromArgb(16,58,92); case "Kunde": case "Erfolg": return Color.FromArgb(46,139,40); case "Info": case "Warnung": return Color.FromArgb(253,166,27); default: return Color.FromArgb(253,166,27); }
        }

        private static Color ButtonHoverColor(string role)
        {
            switch (role) { case "Adaptiv": return Color.FromArgb(92,178,226); case "Schrift & Grafik": return Color.FromArgb(52,145,190); case "Geschwindigkeit": return Color.FromArgb(42,102,136); case "Kunde": case "Erfolg": return Color.FromArgb(43,160,127); case "Info": case "Warnung": return Color.FromArgb(255,194,70); default: return Color.FromArgb(254,181,59); }
        }

        private static Color ButtonTextColor(string role)
        {
            // Light text is used on the three quality roles and on "Info" and "Warnung"; navy text
            // on all others.
            return (role == "Geschwindigkeit" || role == "Adaptiv" || role == "Schrift & Grafik" || role == "Info" || role == "Warnung") ? ColorTranslator.FromHtml("#F7FBFE") : ColorTranslator.FromHtml("#082038");
        }

        /// <summary>
        /// Creates a custom-painted menu item that runs action on click and then closes its owner
        /// drop-down. The menu argument does not add the item anywhere; callers place it
        /// themselves.
        /// </summary>
        private ToolStripItem ToolbarAction(ContextMenuStrip menu, string text, string iconCode, bool setupItem, Func<Task> action)
        {
            AvoidFocus item = new AvoidFocus { Text = "  " + text, Width = 156, Height = 43, Tag = setupItem };
            item.Padding = new Padding(12, 0, 8, 0);
            item.AutoSize = false;
            item.Margin = new Padding(2, 6, 2, 6);
            item.ImageAlign = ContentAlignment.MiddleLeft;
            item.TextAlign = ContentAlignment.MiddleLeft;
            item.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            // The icon name is the text with spaces and slashes removed. "Aktionen", for example,
            // loads Aktionen.png from the 03-Techniker folder.
            item.Image = LoadToolbarArtImage(text.Replace(" ", "").Replace("/", ""), 17, 10);
            item.Font = Body(9.1f);
            item.BackColor = PanelColor2;
            item.ForeColor = InkColor;
            item.Paint += delegate (object sender, PaintEventArgs e)
            {
                bool hovered = item.Selected || item.Pressed;
                // Fills a blue gradient while the item is selected or pressed, and an orange one
                // otherwise.
                using (LinearGradientBrush brush = new LinearGradientBrush(e.ClipRectangle, hovered ? Color.FromArgb(38,134,198) : Color.FromArgb(253,184,62), hovered ? Color.FromArgb(16,58,92) : Color.FromArgb(241,157,12), LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(brush, e.ClipRectangle);
                if (item.Image != null) e.Graphics.DrawImageUnscaled(item.Image, 10, (e.ClipRectangle.Height - item.Image.Height) / 2);
                // Text is drawn from x = 32, to the right of the icon, with the two leading spaces
                // of Text trimmed off.
                TextRenderer.DrawText(e.Graphics, item.Text.TrimStart(), item.Font, new Rectangle(32, 0, Math.Max(0, e.ClipRectangle.Width - 42), e.ClipRectangle.Height), hovered ? Color.White : Color.FromArgb(8,32,56), TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            };
            bool performed = false;
            Func<Task> performOnce = async delegate
            {
                // Clicks that arrive while the action is still running do nothing, and setup items
                // never run it. The action is started on a thread-pool thread through Task.Run.
                if (performed || setupItem) return;
                performed = true;
                try { await Task.Run(action); }
                finally { performed = false; }
            };
            item.Click += async delegate
            {
                await performOnce();
                ToolStripDropDown owner = item.Owner as ToolStripDropDown;
                if (owner != null) owner.Close();
            };
            item.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Enter and Space act like a click.
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) item.PerformClick();
            };
            return item;
        }

        /// <summary>
        /// Wraps the fixed status panel in a 460 x 560 drop-down.
        /// </summary>
        private ContextMenuStrip BuildStatusMenu(string title)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Renderer = new ToolStripProfessionalRenderer(new ZalmerexMenuColors());
            ToolStripControlHost host = new ToolStripControlHost(BuildStatusMenuPanel());
            host.BackColor = ColorTranslator.FromHtml("#F7F9FC");
            host.Size = new Size(460, 560);
            menu.BackColor = host.BackColor;
            menu.Padding = new Padding(0);
            menu.ShowImageMargin = false;
            menu.Width = 460;
            menu.Height = 560;
            menu.Items.Add(host);
            return menu;
        }

        private ContextMenuStrip BuildTechnicianStatusMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Renderer = new ToolStripProfessionalRenderer(new ZalmerexMenuColors());
            Panel restPanel = BuildStatusMenuPanel();
            restPanel.Dock = DockStyle.Top;
            Panel details = BuildTechnicianClientDetailsPanel();
            details.Dock = DockStyle.Top;
            // The details panel is added after the status panel. WinForms docks in reverse
            // z-order, so details ends up on top, and the host height is the sum of both panels.
            Panel content = new Panel { BackColor = PanelColor, Width = 460, Height = details.Height + restPanel.Height };
            content.Controls.Add(restPanel);
            content.Controls.Add(details);
            ToolStripControlHost host = new ToolStripControlHost(content);
            host.BackColor = PanelColor;
            host.Size = new Size(460, content.Height);
            menu.BackColor = PanelColor;
            menu.Padding = new Padding(0);
            menu.Width = 460;
            menu.Height = content.Height;
            menu.ShowImageMargin = false;
            menu.Items.Add(host);
            return menu;
        }

        /// <summary>
        /// Builds the connection details panel. Its value labels start as "---" and are later
        /// filled by caption through technicianDetailFields.
        /// </summary>
        private Panel BuildTechnicianClientDetailsPanel()
        {
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 468, BackColor = SurfaceColor, Tag = "technicianClientDetails" };

            Panel header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = SurfaceColor };
            header.Controls.Add(new Label { Left = 24, Top = 13, Width = 315, Height = 20, ForeColor = AccentColor, Font = Heading(9.2f), Text = "VERBINDUNG", TextAlign = ContentAlignment.MiddleLeft });
            technicianDetailStatusLabel = new Label { Left = 332, Top = 13, Width = 94, Height = 20, ForeColor = DarkColor, BackColor = AccentColor, Font = Heading(8.4f), Text = "OFFEN", TextAlign = ContentAlignment.MiddleCenter };
            header.Controls.Add(technicianDetailStatusLabel);
            technicianDetailAliasLabel = new Label { Left = 22, Top = 39, Width = 404, Height = 22, ForeColor = CreamColor, Font = Heading(12.6f), Text = "Techniker-Demo-Client", AutoEllipsis = true };
            header.Controls.Add(technicianDetailAliasLabel);
            panel.Controls.Add(header);
            // Cleared first, so building the panel again replaces the old labels instead of
            // keeping stale ones.
            technicianDetailFields.Clear();
            string[] labels = new string[] { "IP-ADRESSE", "KUNDEN-ID", "CLIENT WINDOWS", "ANWENDUNG", "TICKET", "SITZUNGSTYP", "AUSGEWÄHLTER TECHNIKER", "UNTERNEHMEN", "SITZUNGSSTART", "TECHNISCHER STATUS" };
            int top = 96;
            // Rows start at y = 96 and are 42 px apart, with a divider 8 px above every row except
            // the first.
            for (int y = top, row = 0; row < labels.Length; y += 42, row++)
            {
                if (row > 0) panel.Controls.Add(new Panel { Left = 24, Top = y - 8, Width = 412, Height = 1, BackColor = PanelColor2 });
                panel.Controls.Add(new Label { Left = 24, Top = y, Width = 155, Height = 18, ForeColor = MutedColor, BackColor = SurfaceColor, Font = Body(7.8f), Text = labels[row], TextAlign = ContentAlignment.MiddleLeft });
                Label value = new Label { Left = 184, Top = y - 1, Width = 252, Height = 23, ForeColor = CreamColor, BackColor = SurfaceColor, Font = Body(8.8f), Text = "---", AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
                // Stored under the caption text, for example "TICKET", and looked up without
                // regard to case.
                technicianDetailFields[labels[row]] = value;
                panel.Controls.Add(value);
            }
            panel.Controls.Add(new Panel { Left = 24, Top = 412, Width = 412, Height = 1, BackColor = PanelColor2 });
            panel.Controls.Add(new Label { Left = 24, Top = 429, Width = 145, Height = 18, ForeColor = MutedColor, Font = Body(7.8f), Text = "BILD ÜBERTAGEN", TextAlign = ContentAlignment.MiddleLeft });
            technicianDetailImageLabel = new Label { Left = 184, Top = 424, Width = 252, Height = 28, ForeColor = CreamColor, Font = Heading(11.5f), Text = "0 Bilder", TextAlign = ContentAlignment.MiddleLeft };
            panel.Controls.Add(technicianDetailImageLabel);
            return panel;
        }

        /// <summary>
        /// Builds a panel with 32 rows from three parallel arrays, indexed by row. The arrays must
        /// keep the same length, because the loop runs over icons.Length and indexes all three. The
        /// values are fixed texts, not data read from the system.
        /// </summary>
        private Panel BuildStatusMenuPanel()
        {
            int width = 460;
            int height = 560;
            Panel panel = new Panel { Width = width, Height = height, BackColor = PanelColor2 };

            string[] icons = new string[] { "TeamView.png", "Selbstheilung.png", "Updatediagnose.png", "Update.png", "Software.png", "System.png", "Hardware.png", "Hardware.png", "System.png", "System.png", "System.png", "Hardware.png", "Hardware.png", "Hardware.png", "WLAN.png", "WLAN.png", "Software.png", "EDR.png", "EDR.png", "Firewall.png", "Antivirus.png", "Antivirus.png", "Antivirus.png", "Antivirus.png", "SCCM.png", "Netzwerk.png", "Netzwerk.png", "OptimaleVerbindung.png", "Temp.png", "Windows.png", "Office.png", "Chrome.png" };
            string[] titles = new string[] { "Kunden-ID", "Selbstheilung", "Updatediagnose", "Update", "Software", "Betriebssystem", "Computer", "Manufacturer", "Lizenz", "Aktivierung", "Programme", "Modell", "Seriennummer", "CPU", "WiFi", "WiFi", "Windows Update", "EDR", "EDR", "Fire", "Antiviren-Programm", "Aktiv/Inaktiv", "Antivirus SW", "Antivirus DE", "SCCM Client", "IP-Adresse", "RAM", "Letzter Kontakt", "Temporäre Dateien", "Windows Version", "Office", "Chrome" };
            string[] values = new string[] { "hallo", "Bereit", "prüfen", "Windows Update automatische Updates aktiviert", "installiert", "Win11", "Unbekannt", "Unbekannt", "Windows 11 Pro | Lizenz: erkannt", "aktiviert", "0", "Unbekannt", "Unbekannt", "Unbekannt", "verbunden", "Aktiv", "Enabled", "Setup Complete", "Unbekannt", "aktiviert", "kein EDR", "inaktiv", "Defender", "vorhanden", "Installiert", "10.2.0.161", "Unbekannt", "nein", "32,8 MB", "Windows 11 25H2", "Office 21,2.26021.10000", "Chrome 147.0.7727.118" };

            int top = 34;
            // Rows start at y = 34 and are 41 px apart.
            for (int row = 0; row < icons.Length; top += 41, row++)
            {
                if (row > 0) panel.Controls.Add(new Panel { Left = 24, Top = top - 7, Width = width - 48, Height = 1, BackColor = PanelColor });
                PictureBox icon = new PictureBox { Left = 24, Top = top + 2, Width = 24, Height = 24, BackColor = PanelColor2, SizeMode = PictureBoxSizeMode.Zoom };
                icon.Image = HeroIconImage(icons[row], 24, 24);
                panel.Controls.Add(icon);
                panel.Controls.Add(new Label { Left = 64, Top = top, Width = 172, Height = 28, ForeColor = MutedColor, Font = Body(8.6f), Text = titles[row], TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true });
                Label value = new Label { Left = 240, Top = top, Width = 196, Height = 28, ForeColor = CreamColor, Font = Body(8.6f), Text = values[row], TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
                // The "Selbstheilung" value, row 1, is drawn in orange.
                if (row == 1) value.ForeColor = Color.FromArgb(253, 166, 27);
                // These rows replace their array values; row 10, for example, shows "installiert"
                // instead of "0".
                if (row == 10) value.Text = "installiert"; if (row == 11) value.Text = "aktiviert"; if (row == 12) value.Text = "aktiviert"; if (row == 15) value.Text = "Enabled"; if (row == 16) value.Text = "Setup Complete"; if (row == 17) value.Text = "Unbekannt";
                panel.Controls.Add(value);
            }
            return panel;
        }

        /// <summary>
        /// The checks stop a second Show or Close while the menu is already in that state. Both
        /// status menus open 40 px below the role badge.
        /// </summary>
        private void ShowStatusMenu() { if (statusMenu != null && !statusMenu.Visible) statusMenu.Show(roleBadge, 0, 40); }
        private void HideStatusMenu() { if (statusMenu != null && statusMenu.Visible) statusMenu.Close(); }
        private void ShowTechnicianStatusMenu() { if (technicianStatusMenu != null && !technicianStatusMenu.Visible) technicianStatusMenu.Show(roleBadge, 0, 40); }
        private void HideTechnicianStatusMenu() { if (technicianStatusMenu != null && technicianStatusMenu.Visible) technicianStatusMenu.Close(); }

        private void StyleButton(Button button, Color color)
        {
            // DangerColor maps to the green "Kunde" role, the toolbar orange to "Info", and any
            // other colour to "Standard".
            SetButtonTheme(button, color == DangerColor ? "Kunde" : color == Color.FromArgb(253,166,27) ? "Info" : "Standard");
            ApplyFlatButtonStyle(button);
        }

        private void ApplyFlatButtonStyle(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.Font = Body(11.6f);
            button.Height = 54;
            button.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Clips the control to a rounded rectangle through its Region, built from the current
        /// size, so later resizes keep the old shape. Controls of 4 px or less in width or height
        /// are left alone, and any drawing error is ignored.
        /// </summary>
        private void ZalmerexApplyRoundedShape(Control control, int radius)
        {
            try
            {
                if (control.Width <= 4 || control.Height <= 4) return;
                System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
                path.AddArc(control.Width - radius * 2 - 1, 0, radius * 2, radius * 2, 270, 90);
                path.AddArc(control.Width - radius * 2 - 1, control.Height - radius * 2 - 1, radius * 2, radius * 2, 0, 90);
                path.AddArc(0, control.Height - radius * 2 - 1, radius * 2, radius * 2, 90, 90);
                path.CloseFigure();
                control.Region = new Region(path);
            }
            catch { }
        }

        private void StyleRoundedButton(Button button, Color color, int radius)
        {
            button.BackColor = color;
            button.ForeColor = ButtonTextColor(button.Tag as string ?? "");
            ZalmerexApplyRoundedShape(button, radius);
            // Overrides the ForeColor set above: white on DangerColor, navy on every other colour.
            button.ForeColor = color == DangerColor ? Color.White : Color.FromArgb(8,32,56);
            button.Cursor = Cursors.Hand;
        }

        private void PillLabel(Panel badge, string text, Color color)
        {
            // The width grows with the text length, 9 px per character plus 18, but is at least
            // 54. "Aktiv" gives 63 px, and the badge is resized to fit.
            Label label = new Label
            {
                Text = text,
                Font = Heading(10f),
                ForeColor = Color.FromArgb(8,32,56),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Width = Math.Max(54, text.Length * 9 + 18),
                Height = 26,
                BackColor = color
            };

            ZalmerexApplyRoundedShape(label, 13);
            badge.ClientSize = new Size(label.Width, label.Height);
            badge.Controls.Add(label);
        }

        // Kunden-Startseite dieser Oberfläche (ApplyBranding).
        private Label welcomeText = new Label();
        private Label subtitleText = new Label();
        private Label statusText = new Label();
        private Label agreementText = new Label();
        private Label footerText = new Label();
        private Button joinButton = new Button();
        private PlaceholderTextBox pinText = new PlaceholderTextBox();
        private TextBox customerName = new TextBox();

        // Markenleiste der Technikersicht (CreateBrandedToolbar) und ihre Menüs.
        private PictureBox BrandLogoBox;
        /// <summary>
        /// The anchor under which both status menus open.
        /// </summary>
        private Panel roleBadge;
        private Label technicianToolbarProduct;
        private System.Windows.Forms.Timer technicianToolbarProductTimer;
        /// <summary>
        /// Grows by 6 on every aurora tick; the modulo where it is used keeps the gradient offset
        /// in range.
        /// </summary>
        private int technicianAuroraX;
        private System.Windows.Forms.Timer technicianAuroraTimer = new System.Windows.Forms.Timer { Interval = 40 };
        private Panel technicianActiveBadge;
        private ContextMenuStrip technicianToolbarMenu;
        private ContextMenuStrip technicianActionsMenu;
        /// <summary>
        /// After CreateBrandedToolbar this holds the same menu object as technicianActionsMenu.
        /// </summary>
        private ContextMenuStrip technicianActionsButton;
        private ToolStripItem technicianActionsItem;
        private ToolStripItem technicianRetransmitLinkButton;
        private ContextMenuStrip technicianQualityMenu;
        private Button technicianQualityButton;
        private ToolStripItem technicianQualityButtonItem;
        private ContextMenuStrip technicianMouseKeyboardMenu;
        private Button technicianMouseKeyboardButton;
        private ContextMenuStrip technicianModeMenu;
        private Button technicianModeButton;
        private ContextMenuStrip technicianStatusMenu;
        private ContextMenuStrip statusMenu;
        private ContextMenuStrip technicianConnectionMenu;
        private TabControl tabTechnicianConnections;
        private Label technicianDetailStatusLabel;
        private Label technicianDetailAliasLabel;
        private Label technicianDetailImageLabel;
        /// <summary>
        /// Maps the captions from BuildTechnicianClientDetailsPanel to their value labels, ignoring
        /// case.
        /// </summary>
        private Dictionary<string, Label> technicianDetailFields = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True only while a fade's completion callback runs; AnimateTechnicianToolbarMenu ignores
        /// fade-out requests during that time.
        /// </summary>
        private bool technicianMenuAnimating;

        // Bilder der Oberfläche liegen als PNG neben dem Programm (z. B. "03-Techniker\Desktop.png")
        // oder als eingebettete Ressource. Fehlt eine Datei, bleibt die Schaltfläche ohne Bild.
        private static Image LoadBestPngFrom(string folder, string file, string fallbackFile, int size, int pad)
        {
            // Tries the main name first, then the fallback. For each name it looks for a file
            // under the program folder, then for a manifest resource named folder plus "." plus
            // file name, such as "03-Techniker.Desktop.png". Errors for one name only move on to
            // the next.
            foreach (string name in new string[] { file, fallbackFile })
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Appends ".png" unless the name already ends with it, in any letter case.
                string fileName = name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? name : name + ".png";
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder ?? "", fileName);
                    if (File.Exists(path))
                        using (Image source = Image.FromFile(path)) return ScaleArtImage(source, size, pad);
                    string resource = string.IsNullOrWhiteSpace(folder) ? fileName : folder + "." + fileName;
                    using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                        if (stream != null)
                            using (Image source = Image.FromStream(stream)) return ScaleArtImage(source, size, pad);
                }
                catch { }
            }
            return null;
        }

        private static Image LoadToolbarArtImage(string name, int size, int pad)
        {
            return LoadBestPngFrom("03-Techniker", name, null, size, pad);
        }

        private static Image HeroIconImage(string file, int width, int height)
        {
            // Loads from the program folder itself, as a square of the smaller requested side,
            // with no margin.
            return LoadBestPngFrom("", file, null, Math.Min(width, height), 0);
        }

        // Skaliert ein Bild auf size x size Pixel; pad ist der freie Rand in Prozent.
        private static Image ScaleArtImage(Image source, int size, int pad)
        {
            int edge = Math.Max(1, size);
            // pad is clamped to 0..45, and edge * pad / 50 is taken off the edge, which leaves
            // roughly pad percent free on each side. For size 17 and pad 10, 3.4 rounds to 3 and
            // the inner box is 14 px.
            int inner = Math.Max(1, edge - (int)Math.Round(edge * Math.Max(0, Math.Min(45, pad)) / 50f));
            // Scales to fit the inner box while keeping the aspect ratio, then centres the image
            // on a new transparent edge x edge bitmap.
            float scale = Math.Min(inner / (float)Math.Max(1, source.Width), inner / (float)Math.Max(1, source.Height));
            int w = Math.Max(1, (int)Math.Round(source.Width * scale)), h = Math.Max(1, (int)Math.Round(source.Height * scale));
            Bitmap result = new Bitmap(edge, edge);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawImage(source, new Rectangle((edge - w) / 2, (edge - h) / 2, w, h));
            }
            return result;
        }

        private void SetQuickButtonDown(Button button)
        {
            // Draws a translucent navy shade straight onto the button. A one-shot 140 ms timer
            // then stops, disposes itself and invalidates the button, and the repaint removes the
            // shade.
            if (button == null || button.IsDisposed || !button.IsHandleCreated) return;
            using (Graphics g = button.CreateGraphics())
            using (SolidBrush shade = new SolidBrush(Color.FromArgb(70, 8, 32, 56)))
                g.FillRectangle(shade, button.ClientRectangle);
            System.Windows.Forms.Timer release = new System.Windows.Forms.Timer { Interval = 140 };
            release.Tick += delegate { release.Stop(); release.Dispose(); if (!button.IsDisposed) button.Invalidate(); };
            release.Start();
        }

        private void AssignTechnicianMouseKeyboardLevel(int level)
        {
            // Does nothing in support mode or on the host. A positive level installs the keyboard
            // hook; zero or less removes it.
            if (supportMode || isHost) return;
            if (level > 0)
            {
                InstallTechnicianKeyboardHook();
                technicianToolbarState.Text = "● Maus- & Tastatursteuerung aktiv";
            }
            else
            {
                RemoveTechnicianKeyboardHook(true);
                technicianToolbarState.Text = "● Nur Ansicht · Maus & Tastatur bleiben lokal";
            }
            // The tooltip follows the level.
            if (technicianMouseKeyboardButton != null) technicianToolbarHints.SetToolTip(technicianMouseKeyboardButton, level > 0 ? "Maus- & Tastatursteuerung ist aktiv" : "Startet in neuem Fenster Steuerung beim Client");
        }

        private void OpenTechnicianMouseKeyboardWindow()
        {
            // Opens the session window when none exists yet, restores it from minimized, brings it
            // forward and focuses the screen control.
            if (technicianSessionWindow == null) OpenTechnicianSessionWindow();
            Form window = technicianSessionWindow;
            if (window == null || window.IsDisposed) return;
            if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
            window.Activate();
            window.BringToFront();
            if (!screen.IsDisposed) screen.Focus();
        }

        private ContextMenuStrip TechnicianToolbarMenuFor(Button anchor)
        {
            // Returns the first live menu in this order whose Tag is the same button object. Null
            // or disposed menus are skipped, and when no Tag matches the result is null.
            foreach (ContextMenuStrip menu in new ContextMenuStrip[] { technicianQualityMenu, technicianActionsMenu, technicianConnectionMenu, technicianMouseKeyboardMenu, technicianModeMenu, technicianToolbarMenu })
                if (menu != null && !menu.IsDisposed && ReferenceEquals(menu.Tag, anchor)) return menu;
            return null;
        }

        private void ShowTechnicianToolbarMenu(Button anchor, ToolStripItem item, int x, int y)
        {
            ContextMenuStrip menu = TechnicianToolbarMenuFor(anchor);
            if (menu == null || anchor == null || anchor.IsDisposed) return;
            // Starts fully transparent and fades in, selecting item only when it belongs to this
            // menu.
            menu.Opacity = 0;
            menu.Show(anchor, x, y);
            if (item != null && menu.Items.Contains(item)) item.Select();
            AnimateTechnicianToolbarMenu(anchor, true, delegate { });
        }

        // Blendet das zur Schaltfläche gehörende Aufklappmenü weich ein oder aus und ruft danach done auf.
        private void AnimateTechnicianToolbarMenu(Button anchor, bool show, Action done)
        {
            // Fade-out requests are ignored while a completion callback runs, so a Close called
            // inside that callback does not start another fade.
            if (!show && technicianMenuAnimating) return;
            ContextMenuStrip menu = TechnicianToolbarMenuFor(anchor);
            int step = 0;
            // Six 15 ms ticks step the opacity by a sixth each; at step 3 a fade-in stands at 0.5.
            System.Windows.Forms.Timer fade = new System.Windows.Forms.Timer { Interval = 15 };
            fade.Tick += delegate
            {
                step++;
                if (menu != null && !menu.IsDisposed && menu.Visible) menu.Opacity = show ? Math.Min(1.0, step / 6.0) : Math.Max(0.0, 1.0 - step / 6.0);
                if (step < 6) return;
                fade.Stop();
                fade.Dispose();
                // Full opacity is restored at the end of either direction.
                if (menu != null && !menu.IsDisposed) menu.Opacity = 1.0;
                if (anchor != null && !anchor.IsDisposed) anchor.Invalidate();
                // A fade-out skips the callback when the menu is already hidden or disposed; a
                // fade-in always runs it.
                if (!show && menu != null && (menu.IsDisposed || !menu.Visible)) return;
                technicianMenuAnimating = true;
                try { done(); }
                finally { technicianMenuAnimating = false; }
            };
            fade.Start();
        }
    }
}
