/*
 * Runs a borderless launcher window that brings a local game install up to date and then starts
 * the game. On load, RunUpdate first compares the running launcher against launcher.json and may
 * start a downloaded replacement and exit. It then renders changelog.json and patches the install
 * from manifest.json: it hashes each file, downloads differing files in parallel with retries, and
 * deletes local files the manifest does not list. A graphics overlay edits the LauncherConfig held
 * in _config, which is loaded at construction and saved to launcher-config.json. When the game is
 * launched, ApplyRenderer extracts the matching wrapper zip and adjusts or removes ddraw.ini
 * first. Status, progress and play-button updates go through SetStatus, SetProgress and
 * EnablePlay, which marshal to the UI thread with Invoke.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HBLauncher
{
    public class MainForm : Form
    {
        /// <summary>
        /// Every remote URL is built by plain concatenation (BASE_URL + "manifest.json", BASE_URL +
        /// "files/..."), so the setting must end with a slash.
        /// </summary>
        private static readonly string BASE_URL    = ConfigurationManager.AppSettings["BaseUrl"];
        private static readonly string INSTALL_DIR = ConfigurationManager.AppSettings["InstallDir"];
        /// <summary>
        /// Path.Combine throws on a null first argument, so a missing InstallDir setting makes this
        /// type's static initialization fail before the form can be built.
        /// </summary>
        private static readonly string GAME_EXE    = Path.Combine(INSTALL_DIR, "HB Zendevel.exe");
        private static readonly string CONFIG_FILE = Path.Combine(INSTALL_DIR, "launcher-config.json");

        private static readonly Color BgColor      = Color.Black;
        private static readonly Color AccentRed    = Color.FromArgb(210, 45,  45);
        private static readonly Color AccentGreen  = Color.FromArgb(35,  170, 35);
        private static readonly Color AccentGold   = Color.FromArgb(212, 168, 48);
        private static readonly Color DimGray      = Color.FromArgb(90,  90,  90);
        private static readonly Color TrackColor   = Color.FromArgb(28,  28,  28);
        private static readonly Color PanelBg      = Color.FromArgb(230, 13, 13, 22);
        private static readonly Color TabActive    = Color.FromArgb(50,  50,  70);
        private static readonly Color TabInactive  = Color.FromArgb(25,  25,  35);

        private Label _lblStatus;
        private TransparentRichPanel _rtfChangelog;
        private Panel _progressTrack;
        private Panel _progressFill;
        private RoundButton _btnPlay;
        private PictureBox _btnConfig;
        private Panel _configPanel;
        private Panel _tabGraficos;
        private Panel _tabResolucion;
        private RoundButton _btnTabGraficos;
        private RoundButton _btnTabResolucion;
        private RadioButton _rdDefault;
        private RadioButton _rdDX9;
        private RadioButton _rdDX11;
        private RadioButton _rdOpenGL;
        private RadioButton _rd640;
        private RadioButton _rd800;
        private CheckBox _chkWindowed;
        private Label _lblResNote;

        /// <summary>
        /// One client is shared by the launcher check, the changelog, the manifest and all parallel
        /// file downloads; the ten-minute timeout applies to each request made through it.
        /// </summary>
        private HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        /// <summary>
        /// Never null after construction, because LoadConfig falls back to defaults;
        /// ApplyConfigToUI reads it, BtnGuardar_Click overwrites it and ApplyRenderer acts on it at
        /// launch.
        /// </summary>
        private LauncherConfig _config;

        // Alto de la barra de título personalizada.
        private const int TitleBarH     = 32;

        // Máximo de archivos bajándose en paralelo (cada descarga usa
        // 1 buffer de 80 KB).
        private const int MaxParallelDownloads = 6;

        // Reintentos por archivo. HttpClient no reintenta por defecto y un
        // parche kilométrico queda incompleto si el CDN corta una conexión.
        private const int MaxDownloadRetries = 3;

        /// <summary>
        /// Controls are built before the config is loaded; nothing in InitializeUI reads _config,
        /// which is only consulted when the overlay opens or the game is launched.
        /// </summary>
        public MainForm()
        {
            InitializeUI();
            _config = LoadConfig();
        }

        private void InitializeUI()
        {
            this.Text            = "Helbreath Zendevel";
            this.Size            = new Size(660, 647);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox     = false;
            this.StartPosition   = FormStartPosition.CenterScreen;
            this.BackColor       = BgColor;
            this.DoubleBuffered  = true;

            // The title bar's Paint handler draws this icon, so it must be set before the bar
            // first paints.
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            string bgPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "background.jpg");
            if (File.Exists(bgPath))
            {
                // The decoded image is copied into a new Bitmap so that the file stream and the
                // source image can both be disposed; GDI+ requires the stream behind
                // Image.FromStream to stay open for that image's lifetime.
                using (var fs = File.OpenRead(bgPath))
                using (var img = Image.FromStream(fs))
                {
                    this.BackgroundImage       = new Bitmap(img);
                    this.BackgroundImageLayout = ImageLayout.Stretch;
                }
            }

            var titleBar = BuildTitleBar();

            // Every vertical position below adds TitleBarH so the layout starts under the 32-pixel
            // custom title bar rather than at the top of the borderless window.
            var lblTitle = new Label
            {
                Text      = "Helbreath Zendevel",
                Font      = new Font("Georgia", 30f, FontStyle.Bold),
                ForeColor = AccentGold,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Location  = new Point(0, TitleBarH + 38),
                Size      = new Size(644, 62)
            };

            var lblBeta = new Label
            {
                Text      = "BETA",
                Font      = new Font("Consolas", 13f, FontStyle.Bold),
                ForeColor = AccentGold,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Location  = new Point(0, TitleBarH + 102),
                Size      = new Size(644, 24)
            };

            var lblNovHeader = new Label
            {
                Text      = "NOVEDADES",
                Font      = new Font("Consolas", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 200, 120),
                BackColor = Color.Transparent,
                Location  = new Point(20, TitleBarH + 162),
                Size      = new Size(604, 22)
            };

            // Holds the rendered changelog; RenderChangelog and ShowChangelogError both clear it
            // before writing.
            _rtfChangelog = new TransparentRichPanel
            {
                Location = new Point(20, TitleBarH + 186),
                Size     = new Size(604, 268)
            };

            _lblStatus = new Label
            {
                Text      = "Iniciando...",
                Font      = new Font("Consolas", 10f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Location  = new Point(20, TitleBarH + 478),
                Size      = new Size(604, 18)
            };

            // The track is 394 pixels wide; SetProgress maps 0–100 percent onto the fill's width
            // inside it.
            _progressTrack = new Panel
            {
                Location  = new Point(88, TitleBarH + 526),
                Size      = new Size(394, 10),
                BackColor = TrackColor
            };
            // The fill is a child of the track and starts at zero width, so the bar reads as empty
            // until the first progress update.
            _progressFill = new Panel
            {
                Location  = new Point(0, 0),
                Size      = new Size(0, 10),
                BackColor = AccentGreen
            };
            // Because the fill lives inside the track, its location is relative to the track and
            // it is clipped to the track's bounds.
            _progressTrack.Controls.Add(_progressFill);

            // The button starts disabled and red; EnablePlay turns it green and enables it after
            // patching succeeds, or after a failure if the game executable already exists.
            _btnPlay = new RoundButton
            {
                Text      = "JUGAR",
                Font      = new Font("Consolas", 12f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = AccentRed,
                Enabled   = false,
                Location  = new Point(494, TitleBarH + 508),
                Size      = new Size(130, 46),
                CornerRadius = 12
            };
            _btnPlay.Click += BtnPlay_Click;

            // Engranaje de configuración a la izquierda de JUGAR
            _btnConfig = new PictureBox
            {
                Location  = new Point(20, TitleBarH + 504),
                Size      = new Size(54, 54),
                SizeMode  = PictureBoxSizeMode.Normal,
                BackColor = Color.Transparent,
                Cursor    = Cursors.Hand
            };
            // When config_btn.jpg is missing, the PictureBox stays without an image but keeps its
            // click handler and tooltip.
            string cfgIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config_btn.jpg");
            if (File.Exists(cfgIconPath))
            {
                using (var fs = File.OpenRead(cfgIconPath))
                {
                    var src     = Image.FromStream(fs);
                    // The source is redrawn once at exactly 54×54 with bicubic interpolation,
                    // because a PictureBox in Normal mode would show the image at its own size and
                    // crop it.
                    var resized = new Bitmap(54, 54);
                    using (var g = Graphics.FromImage(resized))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode     = SmoothingMode.AntiAlias;
                        g.PixelOffsetMode   = PixelOffsetMode.HighQuality;
                        g.DrawImage(src, 0, 0, 54, 54);
                    }
                    _btnConfig.Image = resized;
                }
            }
            var cfgTip = new ToolTip { InitialDelay = 400, ShowAlways = true };
            cfgTip.SetToolTip(_btnConfig, "Configuración de gráficos");
            _btnConfig.Click += BtnConfig_Click;

            // Panel de configuración (overlay, se posiciona debajo de la barra de título)
            BuildConfigPanel();

            // Earlier entries sit in front in the z-order; _configPanel comes near the end, behind
            // the other controls, which is why BtnConfig_Click brings it to the front when showing
            // it.
            this.Controls.AddRange(new Control[]
            {
                lblTitle, lblBeta, lblNovHeader,
                _rtfChangelog,
                _lblStatus,
                _progressTrack,
                _btnPlay,
                _btnConfig,
                _configPanel,
                titleBar
            });
        }

        /// <summary>
        /// Builds the replacement for the native frame removed by FormBorderStyle.None: the icon,
        /// the caption, minimize and close buttons, and mouse dragging of the window.
        /// </summary>
        private Panel BuildTitleBar()
        {
            var bar = new Panel
            {
                Dock      = DockStyle.Top,
                Height    = TitleBarH,
                BackColor = Color.FromArgb(6, 9, 16),
            };

            // Ícono del EXE a la izquierda
            bar.Paint += (s, e) =>
            {
                // A 16×16 icon at y = 8 sits centered in the 32-pixel bar: (32 − 16) / 2 = 8.
                if (this.Icon != null)
                    e.Graphics.DrawIcon(this.Icon, new Rectangle(10, 8, 16, 16));
            };

            var lblBarTitle = new Label
            {
                Text      = "Helbreath Zendevel",
                Font      = new Font("Consolas", 9.5f, FontStyle.Bold),
                ForeColor = AccentGold,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Location  = new Point(34, 0),
                Size      = new Size(300, TitleBarH)
            };

            // Botón cerrar
            var btnClose = new Label
            {
                Text      = "✕",
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(190, 190, 190),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Size      = new Size(40, TitleBarH),
                Cursor    = Cursors.Hand
            };
            // The close button is placed from the fixed form width: 660 − 40 = 620, so it stays
            // flush with the right edge only while the form keeps that width.
            btnClose.Location = new Point(660 - btnClose.Width, 0);
            btnClose.MouseEnter += (s, e) => { btnClose.BackColor = Color.FromArgb(190, 40, 40); btnClose.ForeColor = Color.White; };
            btnClose.MouseLeave += (s, e) => { btnClose.BackColor = Color.Transparent; btnClose.ForeColor = Color.FromArgb(190, 190, 190); };
            btnClose.Click += (s, e) => this.Close();

            // Botón minimizar
            var btnMin = new Label
            {
                Text      = "—",
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(190, 190, 190),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Size      = new Size(40, TitleBarH),
                Cursor    = Cursors.Hand
            };
            // Minimize sits directly left of close: 620 − 40 = 580.
            btnMin.Location = new Point(btnClose.Left - btnMin.Width, 0);
            btnMin.MouseEnter += (s, e) => btnMin.BackColor = Color.FromArgb(40, 40, 55);
            btnMin.MouseLeave += (s, e) => btnMin.BackColor = Color.Transparent;
            btnMin.Click += (s, e) => this.WindowState = FormWindowState.Minimized;

            // Arrastre de ventana
            bool dragging = false;
            // Dragging stores the cursor and form positions at mouse-down and moves the form by
            // the total cursor offset since then, rather than adding per-move steps, so small
            // errors do not accumulate.
            Point dragCursorStart = Point.Empty;
            Point dragFormStart = Point.Empty;
            MouseEventHandler md = (s, e) => {
                dragging = true;
                dragCursorStart = Cursor.Position;
                dragFormStart   = this.Location;
            };
            MouseEventHandler mm = (s, e) => {
                if (!dragging) return;
                int dx = Cursor.Position.X - dragCursorStart.X;
                int dy = Cursor.Position.Y - dragCursorStart.Y;
                // For example, pressing at screen (500, 300) with the form at (100, 100) and then
                // moving to (530, 320) gives dx = 30, dy = 20 and places the form at (130, 120).
                this.Location = new Point(dragFormStart.X + dx, dragFormStart.Y + dy);
            };
            MouseEventHandler mu = (s, e) => dragging = false;
            bar.MouseDown += md; bar.MouseMove += mm; bar.MouseUp += mu;
            // The caption label covers most of the bar, so it needs the same handlers; the
            // minimize and close labels are not wired, so pressing them does not start a drag.
            lblBarTitle.MouseDown += md; lblBarTitle.MouseMove += mm; lblBarTitle.MouseUp += mu;

            bar.Controls.AddRange(new Control[] { lblBarTitle, btnMin, btnClose });
            return bar;
        }

        /// <summary>
        /// Builds the settings overlay: a 644×580 panel placed right under the title bar and hidden
        /// until the gear is clicked, holding two tab pages, tab buttons, a back button and a save
        /// button.
        /// </summary>
        private void BuildConfigPanel()
        {
            _configPanel = new Panel
            {
                Location  = new Point(0, TitleBarH),
                Size      = new Size(644, 580),
                BackColor = Color.Transparent,
                Visible   = false
            };
            // The panel's BackColor is Transparent, but its own Paint handler fills it with the
            // form background and a dark veil, so the page behind does not show through.
            _configPanel.Paint += ConfigPanel_Paint;

            // Botones de pestaña
            _btnTabGraficos = new RoundButton
            {
                Text         = "Gráficos",
                Font         = new Font("Consolas", 10f, FontStyle.Bold),
                ForeColor    = Color.White,
                BackColor    = TabActive,
                Location     = new Point(22, 20),
                Size         = new Size(140, 32),
                CornerRadius = 8
            };
            _btnTabGraficos.Click += (s, e) => ShowTab(graficos: true);

            _btnTabResolucion = new RoundButton
            {
                Text         = "Resolución",
                Font         = new Font("Consolas", 10f, FontStyle.Bold),
                ForeColor    = Color.FromArgb(180, 180, 180),
                BackColor    = TabInactive,
                Location     = new Point(168, 20),
                Size         = new Size(140, 32),
                CornerRadius = 8
            };
            _btnTabResolucion.Click += (s, e) => ShowTab(graficos: false);

            // Botón volver
            var btnBack = new RoundButton
            {
                Text         = "←",
                Font         = new Font("Consolas", 14f, FontStyle.Bold),
                ForeColor    = Color.FromArgb(180, 180, 180),
                BackColor    = Color.FromArgb(35, 35, 50),
                Location     = new Point(590, 16),
                Size         = new Size(32, 32),
                CornerRadius = 8
            };
            // Back only hides the overlay; unsaved choices stay in the controls until the next
            // open, when ApplyConfigToUI resets them from _config.
            btnBack.Click += (s, e) => { _configPanel.Visible = false; };

            // Pestaña Gráficos
            _tabGraficos = BuildTabGraficos();
            // Both tab pages share this location, overriding the one set in their builders, and
            // ShowTab switches between them by toggling Visible.
            _tabGraficos.Location = new Point(22, 62);

            // Pestaña Resolución
            _tabResolucion = BuildTabResolucion();
            _tabResolucion.Location = new Point(22, 62);

            // Botón guardar
            var btnGuardar = new RoundButton
            {
                Text         = "Guardar",
                Font         = new Font("Consolas", 11f, FontStyle.Bold),
                ForeColor    = Color.White,
                BackColor    = AccentGreen,
                Location     = new Point(22, 470),
                Size         = new Size(600, 38),
                CornerRadius = 10
            };
            btnGuardar.Click += BtnGuardar_Click;

            _configPanel.Controls.AddRange(new Control[]
            {
                _btnTabGraficos, _btnTabResolucion,
                btnBack,
                _tabGraficos, _tabResolucion,
                btnGuardar
            });
        }

        /// <summary>
        /// Creates one radio row per renderer from the tuple table; each radio keeps its key in
        /// Tag, which Renderer_CheckedChanged reads, and the key is also used to assign the
        /// matching field.
        /// </summary>
        private Panel BuildTabGraficos()
        {
            var p = new Panel
            {
                Location  = new Point(22, 112),
                Size      = new Size(600, 395),
                BackColor = Color.Transparent
            };

            var opciones = new[]
            {
                ("dx11",   "DX11  —  Por defecto",     "Recomendado para la mayoría de las PCs. Mejor rendimiento en Windows 10/11."),
                ("dx9",    "DX9   —  PC antigua con DX9","Para equipos viejos que no soportan DX11. Prueba esto si el juego no abre."),
                ("opengl", "OpenGL  —  Máx. compatibilidad","Para PCs muy antiguas o con placa Intel integrada. Funciona en casi todo."),
                ("default","Default  —  Wrapper genérico","Opción básica sin wrapper avanzado. Solo si las otras opciones fallan."),
            };

            // The fields are cleared first, so any key missing from the table leaves its field
            // null instead of pointing at a control from an earlier build.
            _rdDX11 = null; _rdDX9 = null; _rdOpenGL = null; _rdDefault = null;
            // Each row is 56 pixels tall: the radio at y, its description at y + 22 and a
            // separator at y + 44, so rows start at 10, 66, 122 and 178.
            int y = 10;
            foreach (var (key, label, desc) in opciones)
            {
                var rd = new RadioButton
                {
                    Text      = label,
                    Font      = new Font("Consolas", 10f, FontStyle.Bold),
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    Location  = new Point(10, y),
                    Size      = new Size(580, 22),
                    Tag       = key
                };
                // All four radios share panel p, so WinForms keeps them mutually exclusive;
                // checking one unchecks the others and raises CheckedChanged on both.
                rd.CheckedChanged += Renderer_CheckedChanged;

                var lblDesc = new Label
                {
                    Text      = desc,
                    Font      = new Font("Consolas", 8f),
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    Location  = new Point(28, y + 22),
                    Size      = new Size(560, 16)
                };

                var sep = new Panel
                {
                    Location  = new Point(10, y + 44),
                    Size      = new Size(580, 1),
                    BackColor = Color.FromArgb(50, 50, 65)
                };

                p.Controls.AddRange(new Control[] { rd, lblDesc, sep });

                if (key == "dx11")    _rdDX11   = rd;
                if (key == "dx9")     _rdDX9    = rd;
                if (key == "opengl")  _rdOpenGL = rd;
                if (key == "default") _rdDefault = rd;

                y += 56;
            }

            return p;
        }

        /// <summary>
        /// Builds the resolution page, hidden at first, with its choices disabled and greyed until
        /// UpdateResolutionState enables them for OpenGL.
        /// </summary>
        private Panel BuildTabResolucion()
        {
            var p = new Panel
            {
                Location  = new Point(22, 112),
                Size      = new Size(600, 395),
                BackColor = Color.Transparent,
                Visible   = false
            };

            var lblTitle = new Label
            {
                Text      = "Resolución de pantalla",
                Font      = new Font("Consolas", 10f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location  = new Point(10, 10),
                Size      = new Size(580, 22)
            };

            // _rd800 and _rd640 share panel p and are therefore mutually exclusive, while the
            // windowed checkbox is independent.
            _rd800 = new RadioButton
            {
                Text      = "800 × 600  —  Estándar",
                Font      = new Font("Consolas", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent,
                Location  = new Point(10, 46),
                Size      = new Size(580, 22),
                Enabled   = false
            };
            var lbl800 = new Label
            {
                Text      = "Resolución nativa del juego. Recomendada para la mayoría.",
                Font      = new Font("Consolas", 8f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location  = new Point(28, 68),
                Size      = new Size(560, 16)
            };
            var sep1 = new Panel
            {
                Location  = new Point(10, 90),
                Size      = new Size(580, 1),
                BackColor = Color.FromArgb(50, 50, 65)
            };

            _rd640 = new RadioButton
            {
                Text      = "640 × 480  —  PC muy antigua",
                Font      = new Font("Consolas", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent,
                Location  = new Point(10, 100),
                Size      = new Size(580, 22),
                Enabled   = false
            };
            var lbl640 = new Label
            {
                Text      = "Para monitores o placas que no soportan 800×600 correctamente.",
                Font      = new Font("Consolas", 8f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location  = new Point(28, 122),
                Size      = new Size(560, 16)
            };
            var sep2 = new Panel
            {
                Location  = new Point(10, 144),
                Size      = new Size(580, 1),
                BackColor = Color.FromArgb(50, 50, 65)
            };

            _chkWindowed = new CheckBox
            {
                Text      = "Modo ventana",
                Font      = new Font("Consolas", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent,
                Location  = new Point(10, 160),
                Size      = new Size(580, 22),
                Enabled   = false
            };
            var lblWin = new Label
            {
                Text      = "Ejecuta el juego en ventana en lugar de pantalla completa.",
                Font      = new Font("Consolas", 8f),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location  = new Point(28, 182),
                Size      = new Size(560, 16)
            };
            var sep3 = new Panel
            {
                Location  = new Point(10, 204),
                Size      = new Size(580, 1),
                BackColor = Color.FromArgb(50, 50, 65)
            };

            // Its color is switched by UpdateResolutionState: green when OpenGL is selected, amber
            // otherwise.
            _lblResNote = new Label
            {
                Text      = "⚠  Resolución y modo ventana solo aplican con el renderer OpenGL.",
                Font      = new Font("Consolas", 8f, FontStyle.Italic),
                ForeColor = Color.FromArgb(200, 160, 50),
                BackColor = Color.Transparent,
                Location  = new Point(10, 216),
                Size      = new Size(580, 16)
            };

            p.Controls.AddRange(new Control[]
            {
                lblTitle,
                _rd800, lbl800, sep1,
                _rd640, lbl640, sep2,
                _chkWindowed, lblWin, sep3,
                _lblResNote
            });

            return p;
        }

        /// <summary>
        /// Shows one page and restyles the tab buttons; on switching to the resolution page it
        /// re-derives whether those controls are enabled from the currently checked renderer radio.
        /// </summary>
        private void ShowTab(bool graficos)
        {
            _tabGraficos.Visible   = graficos;
            _tabResolucion.Visible = !graficos;
            // A missing OpenGL radio counts as not selected, so the resolution controls stay
            // disabled.
            if (!graficos) UpdateResolutionState(_rdOpenGL?.Checked ?? false);
            _btnTabGraficos.BackColor     = graficos ? TabActive : TabInactive;
            _btnTabGraficos.ForeColor     = graficos ? Color.White : Color.FromArgb(180, 180, 180);
            _btnTabResolucion.BackColor   = !graficos ? TabActive : TabInactive;
            _btnTabResolucion.ForeColor   = !graficos ? Color.White : Color.FromArgb(180, 180, 180);
            // Forces both tab buttons to repaint with their new colors.
            _btnTabGraficos.Invalidate();
            _btnTabResolucion.Invalidate();
        }

        /// <summary>
        /// WinForms raises CheckedChanged for the radio losing the check as well as the one gaining
        /// it.
        /// </summary>
        private void Renderer_CheckedChanged(object sender, EventArgs e)
        {
            var rd = sender as RadioButton;
            // Returning for the radio that was unchecked means the enable state is updated once,
            // from the newly checked radio.
            if (rd == null || !rd.Checked) return;
            UpdateResolutionState((string)rd.Tag == "opengl");
        }

        /// <summary>
        /// Enables and colors the resolution controls only for OpenGL, because the rest of the
        /// launcher applies resolution and window mode only through the OpenGL ddraw.ini.
        /// </summary>
        private void UpdateResolutionState(bool openGLSelected)
        {
            // The resolution controls are created after the graphics tab, so any call made before
            // they exist returns without doing anything.
            if (_rd800 == null) return;
            var on  = Color.White;
            var off = Color.FromArgb(80, 80, 80);
            _rd800.Enabled       = openGLSelected;
            _rd640.Enabled       = openGLSelected;
            _chkWindowed.Enabled = openGLSelected;
            _rd800.ForeColor       = openGLSelected ? on  : off;
            _rd640.ForeColor       = openGLSelected ? on  : off;
            _chkWindowed.ForeColor = openGLSelected ? on  : off;
            if (_lblResNote != null)
                _lblResNote.ForeColor = openGLSelected
                    ? Color.FromArgb(80, 200, 120)
                    : Color.FromArgb(200, 160, 50);
        }

        /// <summary>
        /// Paints the overlay's background: the form's stretched background image scaled to the
        /// panel size, or a flat dark fill when no image was loaded, and then a translucent dark
        /// layer on top.
        /// </summary>
        private void ConfigPanel_Paint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;

            // Copiar el background del form escalado al tamaño del panel
            if (this.BackgroundImage != null && this.BackgroundImageLayout == ImageLayout.Stretch)
            {
                g.DrawImage(this.BackgroundImage, new Rectangle(0, 0, _configPanel.Width, _configPanel.Height));
            }
            else
            {
                // Also covers a background image loaded with a layout other than Stretch.
                g.Clear(Color.FromArgb(13, 13, 22));
            }

            // Velo oscuro encima
            using (var brush = new SolidBrush(Color.FromArgb(210, 10, 10, 20)))
                g.FillRectangle(brush, 0, 0, _configPanel.Width, _configPanel.Height);

        }

        /// <summary>
        /// Refreshes the controls from the saved config on every click, so edits made before
        /// leaving with Back are discarded; a second click on the gear hides the overlay again.
        /// </summary>
        private void BtnConfig_Click(object sender, EventArgs e)
        {
            ApplyConfigToUI();
            _configPanel.Visible = !_configPanel.Visible;
            // Needed because the panel was added behind the main controls in the z-order.
            if (_configPanel.Visible) _configPanel.BringToFront();
        }

        /// <summary>
        /// Maps _config onto the controls: an unknown or null renderer selects DX11, and any width
        /// other than 640 selects 800×600; a config with width 0, for example, shows 800.
        /// </summary>
        private void ApplyConfigToUI()
        {
            switch (_config.renderer)
            {
                case "dx9":     _rdDX9.Checked    = true; break;
                case "opengl":  _rdOpenGL.Checked = true; break;
                case "default": _rdDefault.Checked = true; break;
                default:        _rdDX11.Checked    = true; break;
            }
            _rd800.Checked       = _config.width != 640;
            _rd640.Checked       = _config.width == 640;
            _chkWindowed.Checked = _config.windowed;
            // Checking a radio only raises CheckedChanged if its state changes, so when the saved
            // renderer's radio was already checked no event fires; this explicit call keeps the
            // resolution controls in step either way.
            UpdateResolutionState(_config.renderer == "opengl");
        }

        /// <summary>
        /// Reads the controls back into _config, writes it to disk, hides the overlay and reports
        /// the saved choice in the status line.
        /// </summary>
        private void BtnGuardar_Click(object sender, EventArgs e)
        {
            // DX11 is the fallback when no radio reads as checked; because the radios are mutually
            // exclusive, at most one of the following assignments applies.
            string renderer = "dx11";
            if (_rdDX9.Checked)    renderer = "dx9";
            if (_rdOpenGL.Checked) renderer = "opengl";
            if (_rdDefault.Checked) renderer = "default";

            _config.renderer = renderer;
            // Height follows width: 640 gives 480, anything else gives 800×600. These values are
            // stored even when the resolution controls are disabled for a non-OpenGL renderer.
            _config.width    = _rd640.Checked ? 640 : 800;
            _config.height   = _rd640.Checked ? 480 : 600;
            _config.windowed = _chkWindowed.Checked;

            SaveConfig(_config);
            _configPanel.Visible = false;

            // Turns the renderer key back into the display name shown in the status text.
            string rendName = renderer == "opengl" ? "OpenGL"
                            : renderer == "dx11"   ? "DX11"
                            : renderer == "dx9"    ? "DX9"
                            : "Default";
            SetStatus($"Configuración guardada — Gráficos: {rendName}  |  {_config.width}×{_config.height}" +
                      (_config.windowed ? "  |  Ventana" : ""));
        }

        /// <summary>
        /// base.OnLoad runs first so Load event subscribers still run; RunUpdate catches its own
        /// exceptions, which keeps errors out of this async void method.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            await RunUpdate();
        }


        /// <summary>
        /// Runs the update sequence in a fixed order, with the launcher check first, then the
        /// changelog, then the game files. Changelog failures are absorbed inside LoadChangelog,
        /// while patching failures reach the catch below.
        /// </summary>
        private async Task RunUpdate()
        {
            try
            {
                SetStatus("Verificando launcher...");
                // CheckSelfUpdate swallows every exception, so being offline only skips the
                // launcher check.
                await CheckSelfUpdate();

                await LoadChangelog();

                SetStatus("Verificando archivos del juego...");
                await PatchGame();

                SetStatus("Todo al dia. Listo para jugar.");
                EnablePlay();
            }
            catch (Exception ex)
            {
                LogError("RunUpdate", ex);
                SetStatus("Error: " + ex.Message);
                // After a failed update, play is still offered as long as the game executable
                // exists, even if the install may be partly out of date.
                if (File.Exists(GAME_EXE)) EnablePlay();
            }
        }

        /// <summary>
        /// Appends a timestamped entry with the full exception text to launcher-error.log in the
        /// install directory; any error while writing the log is swallowed so it cannot replace the
        /// exception being reported.
        /// </summary>
        private static void LogError(string context, Exception ex)
        {
            try
            {
                string logPath = Path.Combine(INSTALL_DIR, "launcher-error.log");
                File.AppendAllText(logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}:\n{ex}\n\n");
            }
            catch { }
        }

        /// <summary>
        /// Downloads and deserializes the changelog; a network error, a parse error, a null result
        /// or an empty list all end in ShowChangelogError.
        /// </summary>
        private async Task LoadChangelog()
        {
            try
            {
                string text = await _http.GetStringAsync(BASE_URL + "changelog.json");
                var list    = new JavaScriptSerializer().Deserialize<List<ChangelogEntry>>(text);
                if (list == null || list.Count == 0) { ShowChangelogError(); return; }

                // The continuation usually resumes on the UI thread, because the call chain starts
                // in OnLoad; when it does not, rendering is marshalled over with Invoke.
                if (this.InvokeRequired)
                    this.Invoke(new Action<List<ChangelogEntry>>(RenderChangelog), list);
                else
                    RenderChangelog(list);
            }
            catch
            {
                ShowChangelogError();
            }
        }

        /// <summary>
        /// The incoming list is copied before it is reversed, so the caller's list keeps its order.
        /// Each entry becomes a green header line followed by white bullet lines.
        /// </summary>
        private void RenderChangelog(List<ChangelogEntry> entries)
        {
            // Invertir: el json está del más viejo al más nuevo, pero el usuario
            // quiere ver primero la versión más reciente.
            entries = new List<ChangelogEntry>(entries);
            entries.Reverse();

            // Clears earlier content, so a repeated render replaces the changelog instead of
            // appending to it.
            _rtfChangelog.Clear();
            bool first = true;
            foreach (var e in entries)
            {
                if (!first) AppendText("\n", Color.White, false);
                first = false;

                string dateStr = "[" + e.date + "]" +
                                 (string.IsNullOrEmpty(e.version) ? "" : " v" + e.version);
                AppendText(dateStr + "\n", Color.FromArgb(80, 200, 120), true);

                foreach (var change in e.changes)
                    AppendText("  • " + change + "\n", Color.White, false);
            }
        }

        /// <summary>
        /// Splits the text on newlines and passes each non-empty piece to AppendLine as a separate
        /// call; empty pieces, such as the one after a trailing newline, are dropped.
        /// </summary>
        private void AppendText(string text, Color color, bool bold)
        {
            // Dividir por \n para que AppendLine agregue correctamente
            foreach (var line in text.Split('\n'))
                if (line.Length > 0)
                    _rtfChangelog.AppendLine(line, color, bold);
        }

        /// <summary>
        /// Re-invokes itself on the UI thread when called from elsewhere, then replaces the panel
        /// content with a grey message.
        /// </summary>
        private void ShowChangelogError()
        {
            if (this.InvokeRequired) { this.Invoke(new Action(ShowChangelogError)); return; }
            _rtfChangelog.Clear();
            _rtfChangelog.AppendLine("No se pudo cargar el historial de cambios.", DimGray, false);
        }


        /// <summary>
        /// Compares the hash published in launcher.json with the MD5 of the running executable,
        /// ignoring case. On a difference it downloads the new launcher to the temp folder, checks
        /// that file against the same hash, and if it matches starts it with the current process id
        /// and the quoted path of this executable after --apply-update, then exits.
        /// </summary>
        private async Task CheckSelfUpdate()
        {
            try
            {
                string json       = await _http.GetStringAsync(BASE_URL + "launcher.json");
                var    info       = new JavaScriptSerializer().Deserialize<LauncherInfo>(json);
                // Deserializing a missing or empty launcher.json gives no object; the null access
                // that follows throws into the catch below, so the launcher carries on with its
                // current copy.
                string localHash  = GetMD5(Application.ExecutablePath);

                if (!string.Equals(info.hash, localHash, StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus("Actualizando launcher...");
                    // The same fixed temp file name is reused, and FileMode.Create overwrites any
                    // copy left by an earlier run.
                    string tmp      = Path.Combine(Path.GetTempPath(), "HBLauncher_new.exe");
                    string selfPath = Application.ExecutablePath;

                    using (var response = await _http.GetAsync(info.url))
                    using (var fs       = new FileStream(tmp, FileMode.Create))
                        await response.EnsureSuccessStatusCode().Content.CopyToAsync(fs);
                    if (!string.Equals(info.hash, GetMD5(tmp), StringComparison.OrdinalIgnoreCase))
                        return; // descarga incompleta o distinta de launcher.json: no se ejecuta

                    // The process id and the quoted current path go to the new executable as
                    // arguments; UseShellExecute = false starts it directly rather than through
                    // the shell.
                    int currentPid = Process.GetCurrentProcess().Id;
                    Process.Start(new ProcessStartInfo(tmp, $"--apply-update {currentPid} \"{selfPath}\"")
                    {
                        UseShellExecute = false
                    });
                    Application.Exit();
                }
            }
            catch { /* sin conexión — seguimos normalmente */ }
        }

        /// <summary>
        /// Fetches the manifest, marks each file that is missing or whose MD5 differs, downloads
        /// those, then removes orphans and fills the progress bar. Exceptions from the manifest
        /// fetch or from the downloads propagate to RunUpdate.
        /// </summary>
        private async Task PatchGame()
        {
            string json     = await _http.GetStringAsync(BASE_URL + "manifest.json");
            var    manifest = new JavaScriptSerializer().Deserialize<Manifest>(json);

            // Ensures the install directory exists before any hashing, downloading or
            // Directory.GetFiles call in the cleanup.
            Directory.CreateDirectory(INSTALL_DIR);

            var toDownload = new List<FileEntry>();
            foreach (var file in manifest.files)
            {
                string localPath = Path.Combine(INSTALL_DIR, file.path);
                // A missing file is queued without hashing.
                if (!File.Exists(localPath))
                {
                    toDownload.Add(file);
                    continue;
                }
                try
                {
                    if (!string.Equals(GetMD5(localPath), file.hash, StringComparison.OrdinalIgnoreCase))
                        toDownload.Add(file);
                }
                catch (Exception ex)
                {
                    // A file that cannot be hashed, for example because it is locked, is logged
                    // and left as it is rather than downloaded again.
                    LogError($"GetMD5 skip: {file.path}", ex);
                }
            }

            // When nothing differs, no download runs and the progress timer never starts.
            if (toDownload.Count > 0)
                await DownloadFilesParallel(toDownload);

            SetStatus("Verificando archivos huérfanos...");
            // Runs only after all downloads succeed; a download failure throws before this line,
            // so orphans are removed only on a complete patch.
            CleanupOrphanedFiles(manifest);

            SetProgress(100);
        }

        // Descarga los archivos de toDownload hasta MaxParallelDownloads en paralelo.
        //
        // Progreso general: el total se calcula sobre los bytes del manifest, no
        // por cantidad de archivos, así una descarga con muchos datos pequeños y
        // algunos grandes refleja el avance real. También mostramos la velocidad
        // instantánea y el ETA estimado para no dejar el bloqueo tipo "se
        // congeló" durante descargas largas.
        private async Task DownloadFilesParallel(List<FileEntry> toDownload)
        {
            // Progress is measured in manifest bytes; if every listed size is 0, totalBytes is 0
            // and the percentage stays at 0 throughout.
            long totalBytes = toDownload.Sum(f => f.size);
            // A one-element array lets the download tasks and the timer share one counter through
            // Interlocked by ref, which a captured local cannot offer to DownloadOneFile, since
            // async methods cannot take ref parameters.
            long[] downloadedBytesBox = new long[1]; // lockeable slot
            int completedFiles = 0;
            int failedFiles = 0;

            var swGlobal = Stopwatch.StartNew();
            long lastBytes = 0;
            double lastSeconds = 0;

            // Timer para actualizar la UI 4x/segundo sin depender de cuántos
            // streams terminen en cada momento.
            using (var progressTimer = new System.Windows.Forms.Timer { Interval = 250 })
            {
                // A WinForms timer ticks on the UI thread, so this handler touches the labels
                // directly through SetStatus and SetProgress without marshalling.
                progressTimer.Tick += (s, e) =>
                {
                    long bytes = Interlocked.Read(ref downloadedBytesBox[0]);
                    double now = swGlobal.Elapsed.TotalSeconds;
                    double deltaSec = now - lastSeconds;
                    // Speed covers only the bytes since the previous tick: 2,621,440 bytes in 0.25
                    // s gives 10,485,760 B/s, shown as "10.0 MB/s".
                    double speed = deltaSec > 0 ? (bytes - lastBytes) / deltaSec : 0;
                    lastBytes = bytes;
                    lastSeconds = now;

                    // The multiplication is done in long before dividing: 52,428,800 bytes of
                    // 209,715,200 gives 25 percent.
                    int percent = totalBytes > 0 ? (int)((bytes * 100) / totalBytes) : 0;
                    SetProgress(percent);

                    // Below 1 MiB/s the speed is shown in whole KB/s, for example 512,000 B/s
                    // gives "500 KB/s".
                    string speedStr = speed >= 1024 * 1024
                        ? $"{speed / (1024.0 * 1024.0):0.0} MB/s"
                        : $"{speed / 1024.0:0} KB/s";
                    string etaStr = "";
                    if (speed > 0)
                    {
                        // Remaining time is estimated from the last tick's speed; estimates of ten
                        // hours (36,000 s) or more, or of zero, are not shown.
                        double remaining = (totalBytes - bytes) / speed;
                        if (remaining > 0 && remaining < 36000)
                            etaStr = $"  —  {FormatEta(remaining)} restante";
                    }
                    // CompareExchange with equal compare and new values is an atomic read of the
                    // completed counter, which worker tasks increment concurrently.
                    SetStatus($"Descargando archivos... {Interlocked.CompareExchange(ref completedFiles, 0, 0)}/{toDownload.Count}  ({speedStr}{etaStr})");
                };
                // The timer is started before any download begins, so progress appears within a
                // quarter second.
                progressTimer.Start();

                try
                {
                    // The semaphore allows at most MaxParallelDownloads files to be transferred at
                    // once; ToList starts every task immediately, and the extra ones wait at
                    // WaitAsync.
                    using (var semaphore = new SemaphoreSlim(MaxParallelDownloads))
                    {
                        var tasks = toDownload.Select(async file =>
                        {
                            // Waiting happens outside the try, so Release in finally is only
                            // reached by a task that actually acquired a slot.
                            await semaphore.WaitAsync();
                            try
                            {
                                await DownloadOneFile(file, downloadedBytesBox);
                            }
                            catch (Exception ex)
                            {
                                LogError($"Download failed: {file.path}", ex);
                                Interlocked.Increment(ref failedFiles);
                                // un fallo en un archivo no aborta los demás — el
                                // launcher sigue bajando el resto y el próximo boot
                                // re-chequea por hash.
                            }
                            finally
                            {
                                // The count goes up for failed files too, so the "n/total" figure
                                // in the status counts finished attempts rather than successes.
                                Interlocked.Increment(ref completedFiles);
                                semaphore.Release();
                            }
                        }).ToList();

                        await Task.WhenAll(tasks);
                        // Read after WhenAll, so every increment has already happened. The thrown
                        // IOException reaches RunUpdate, which logs it, shows the message and
                        // enables play if the game executable exists.
                        if (failedFiles > 0)
                            throw new IOException($"No se pudieron descargar {failedFiles} de {toDownload.Count} archivos.");
                    }
                }
                finally
                {
                    // Stopping the timer in finally prevents further ticks overwriting the error
                    // status when the downloads end in an exception.
                    progressTimer.Stop();
                }
            }
        }

        // Descarga un archivo individual con reintentos. Escribe directamente
        // sobre el archivo final; si la descarga queda incompleta, el hash
        // check del próximo boot lo vuelve a bajar.
        private async Task DownloadOneFile(FileEntry file, long[] downloadedBytesBox)
        {
            // The parent folder of nested manifest paths is created before the file is opened for
            // writing.
            string localPath = Path.Combine(INSTALL_DIR, file.path);
            string dir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Only backslashes and spaces are rewritten for the URL: "data\a b.pak" becomes
            // "files/data/a%20b.pak"; other characters are used as they are.
            string url = BASE_URL + "files/" + file.path.Replace("\\", "/").Replace(" ", "%20");

            // Attempts 1 and 2 are caught and retried after 500 ms and then 1000 ms; the exception
            // from attempt 3 is not caught and propagates.
            int attempt = 1;
            while (true)
            {
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk instead of being buffered whole in memory.
                    using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    using (var src = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                    using (var dst = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await src.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await dst.WriteAsync(buffer, 0, read);
                            // Bytes are counted as they are written. Bytes from an attempt that
                            // later fails remain in the shared total, so the computed percentage
                            // can pass 100, and SetProgress clamps it.
                            Interlocked.Add(ref downloadedBytesBox[0], read);
                        }
                    }
                    return;
                }
                catch (Exception) when (attempt < MaxDownloadRetries)
                {
                    // backoff simple: esperar un poco antes del próximo intento.
                    await Task.Delay(500 * attempt);
                    attempt++;
                }
                // si ya agotamos los reintentos, la excepción se propaga al
                // llamador, que la loguea y sigue con el resto de los archivos.
            }
        }

        /// <summary>
        /// Formats a duration as whole minutes and seconds: 125 s gives "2m 5s", 3,700 s gives "61m
        /// 40s" (hours are not split out), and 45.7 s gives "45s".
        /// </summary>
        private static string FormatEta(double seconds)
        {
            var ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
            return $"{ts.Seconds}s";
        }

        /// <summary>
        /// Deletes every file under the install directory that the manifest does not list, unless
        /// its file name is in _neverDeleteFiles or its first folder below the install root is in
        /// _neverDeleteDirs. Matching ignores case, and files that cannot be deleted are left in
        /// place.
        /// </summary>
        private void CleanupOrphanedFiles(Manifest manifest)
        {
            var manifestPaths = new HashSet<string>(
                manifest.files.Select(f => f.path),
                StringComparer.OrdinalIgnoreCase);

            foreach (var localFile in Directory.GetFiles(INSTALL_DIR, "*", SearchOption.AllDirectories))
            {
                // Directory.GetFiles returns paths that start with INSTALL_DIR, so cutting that
                // prefix and the leading separator gives "data\a.pak" for "<install>\data\a.pak".
                // This only matches manifest entries written with the platform separator.
                string relPath = localFile.Substring(INSTALL_DIR.Length).TrimStart(Path.DirectorySeparatorChar);
                if (manifestPaths.Contains(relPath)) continue;
                // Protected file names match at any depth, not only in the install root.
                if (_neverDeleteFiles.Contains(Path.GetFileName(localFile))) continue;

                // Determinar el top-level directory del archivo (la carpeta a partir del
                // raíz de instalación). Para archivos en el root, topDir es "".
                string topDir = relPath.Contains(Path.DirectorySeparatorChar)
                    ? relPath.Substring(0, relPath.IndexOf(Path.DirectorySeparatorChar))
                    : "";

                // Only the first folder level is checked: "SAVE\x\y.dat" is kept, but
                // "data\SAVE\y.dat" is not protected by this set.
                if (!string.IsNullOrEmpty(topDir) && _neverDeleteDirs.Contains(topDir)) continue;

                try { File.Delete(localFile); } catch { }
            }
        }

        /// <summary>
        /// A failure to apply the renderer is shown as a warning, but the game is still started.
        /// </summary>
        private void BtnPlay_Click(object sender, EventArgs e)
        {
            try { ApplyRenderer(); }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al aplicar configuración de gráficos:\n" + ex.Message +
                    "\n\nEl juego se iniciará con la configuración anterior.",
                    "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // The working directory is set to the install folder so the game finds its files with
            // relative paths.
            Process.Start(new ProcessStartInfo(GAME_EXE) { WorkingDirectory = INSTALL_DIR });
        }

        /// <summary>
        /// Picks the wrapper zip for the saved renderer, with DX11 for any unknown value, and
        /// extracts it over the install directory. It then patches ddraw.ini for OpenGL or deletes
        /// it for any other renderer.
        /// </summary>
        private void ApplyRenderer()
        {
            string zipName;
            switch (_config.renderer)
            {
                case "dx9":     zipName = "ddraw_dx9.zip";     break;
                case "opengl":  zipName = "ddraw_opengl.zip";  break;
                case "default": zipName = "ddraw.zip";         break;
                default:        zipName = "ddraw_dx11.zip";    break;
            }
            string zipPath = Path.Combine(INSTALL_DIR, zipName);
            // Without the zip the method returns before touching ddraw.ini, leaving the files from
            // the previous launch in place.
            if (!File.Exists(zipPath)) return;

            using (var archive = ZipFile.OpenRead(zipPath))
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries; their folders are created
                    // as needed when files beneath them are extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    // Zip entries use forward slashes, so they are converted to the platform
                    // separator before being combined with the install path.
                    string dest      = Path.Combine(INSTALL_DIR, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    string parentDir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(parentDir)) Directory.CreateDirectory(parentDir);
                    entry.ExtractToFile(dest, overwrite: true);
                }

            // Runs after extraction, so the ddraw.ini just extracted from the OpenGL zip is the
            // one that gets patched.
            if (_config.renderer == "opengl")
                ApplyOpenGLSettings();
            else
            {
                string ini = Path.Combine(INSTALL_DIR, "ddraw.ini");
                if (File.Exists(ini)) File.Delete(ini);
            }
        }

        /// <summary>
        /// Rewrites only the keys that already exist in ddraw.ini and never adds missing ones; with
        /// width 640 and windowed set, the file gets "width=640", "height=480", "windowed=true" and
        /// "fullscreen=false".
        /// </summary>
        private void ApplyOpenGLSettings()
        {
            string iniPath = Path.Combine(INSTALL_DIR, "ddraw.ini");
            // Without an ini file the chosen resolution and window mode are not applied.
            if (!File.Exists(iniPath)) return;
            var lines = File.ReadAllLines(iniPath);
            for (int i = 0; i < lines.Length; i++)
            {
                // Leading whitespace is ignored for the match, but the rewritten line drops that
                // indentation; the key comparison is case-sensitive.
                string t = lines[i].TrimStart();
                if (t.StartsWith("width="))
                    lines[i] = $"width={_config.width}";
                else if (t.StartsWith("height="))
                    lines[i] = $"height={_config.height}";
                else if (t.StartsWith("windowed="))
                    lines[i] = "windowed=" + (_config.windowed ? "true" : "false");
                else if (t.StartsWith("fullscreen="))
                    lines[i] = "fullscreen=" + (_config.windowed ? "false" : "true");
            }
            // Every line is written back, including those left unchanged.
            File.WriteAllLines(iniPath, lines);
        }

        /// <summary>
        /// From a non-UI thread, Invoke blocks the caller until the label has been updated.
        /// </summary>
        private void SetStatus(string text)
        {
            if (this.InvokeRequired) { this.Invoke(new Action<string>(SetStatus), text); return; }
            _lblStatus.Text = text;
        }

        /// <summary>
        /// Clamps the percentage to 0–100 and scales it to the track width: 37 percent gives 394 ×
        /// 37 / 100 = 145.78, truncated to 145 pixels.
        /// </summary>
        private void SetProgress(int percent)
        {
            if (this.InvokeRequired) { this.Invoke(new Action<int>(SetProgress), percent); return; }
            percent = Math.Max(0, Math.Min(100, percent));
            _progressFill.Width = (int)(_progressTrack.Width * percent / 100.0);
        }

        /// <summary>
        /// Marshals to the UI thread, recolors the button green, enables it and repaints it.
        /// </summary>
        private void EnablePlay()
        {
            if (this.InvokeRequired) { this.Invoke(new Action(EnablePlay)); return; }
            _btnPlay.BackColor = AccentGreen;
            _btnPlay.Enabled = true;
            _btnPlay.Invalidate();
        }

        /// <summary>
        /// Static, so it can run in the constructor independently of the controls. A missing file,
        /// unreadable JSON or a null result all give the defaults DX11, 800×600 and fullscreen.
        /// </summary>
        private static LauncherConfig LoadConfig()
        {
            try
            {
                if (File.Exists(CONFIG_FILE))
                {
                    string json = File.ReadAllText(CONFIG_FILE);
                    var cfg = new JavaScriptSerializer().Deserialize<LauncherConfig>(json);
                    // Keys missing from the JSON keep their type defaults: {"renderer":"opengl"}
                    // loads with width 0, which ApplyConfigToUI shows as 800×600.
                    if (cfg != null) return cfg;
                }
            }
            catch { }
            return new LauncherConfig { renderer = "dx11", width = 800, height = 600, windowed = false };
        }

        /// <summary>
        /// Serializes the config over launcher-config.json. Write failures are swallowed, and the
        /// values stay in _config for the rest of the session.
        /// </summary>
        private static void SaveConfig(LauncherConfig cfg)
        {
            try
            {
                string json = new JavaScriptSerializer().Serialize(cfg);
                File.WriteAllText(CONFIG_FILE, json);
            }
            catch { }
        }

        // Carpetas/archivos de la instalación que NO deben borrarse aunque no estén en el manifest.
        private static readonly HashSet<string> _neverDeleteFiles = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "launcher-config.json",
            "HB Zendevel - Launcher.exe",
            "HB Zendevel - Launcher.exe.config",
            "background.jpg",
            "config_btn.jpg",
            "ddraw.ini",
        };
        /// <summary>
        /// Matched only against the first folder below the install root.
        /// </summary>
        private static readonly HashSet<string> _neverDeleteDirs = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "Shaders",
            "SAVE",
        };

        /// <summary>
        /// Returns the MD5 of the whole file as 32 lowercase hex digits with no dashes. Callers
        /// compare with OrdinalIgnoreCase, so the server may publish hashes in either case; a
        /// locked or missing file throws to the caller.
        /// </summary>
        private static string GetMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var fs  = File.OpenRead(filePath))
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
        }
    }
}
