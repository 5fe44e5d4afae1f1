/*
 * Implements the launcher's only window, a borderless form that paints every element itself and
 * routes clicks through a hit list rebuilt on each paint. On load it computes the layout scale,
 * caches the background and runs StartBoot, which gathers release data, the component manifest,
 * server status and any client already on disk on a worker task. ApplyBoot then turns those
 * results into a phase on the UI thread. The phase chooses the headline, the middle panel and the
 * button set. Install, adoption, component update, repair, file check and self-update each set
 * busy, run on Task.Run and report back through Ui, SetPhase, SetOp and ShowError. Those helpers
 * apply changes on the UI thread before OnPaint reads the shared phase, busy, cts and op* progress
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PelnoVio.Launcher
{
    /// <summary>
    /// Главное окно лаунчера отрисовывается само: форма без рамки, всё поле — один
    /// Graphics с AA. Логическая геометрия — 960x690 (в широком режиме 1460x690),
    /// единый масштаб Theme.Scale. Контент выровнен по левому полю (X=28 лог. px).
    /// Стиль: синий градиент, свечения, карточки, «живой» статус сервера.
    /// </summary>
    public class MainForm : Form
    {
        // --- логическая геометрия (рабочие координаты, масштаб — Theme.Scale) ---
        const int DW = 960, DH = 690, MARGIN = 28;
        const string TelegramUrl = "https://t.me/playexample";

        /// <summary>
        /// Command-line options. They are read throughout the form, for example for sizes, scale,
        /// offline mode, free-space override and auto modes, and the field itself is never
        /// reassigned after the constructor.
        /// </summary>
        readonly Options opt;

        /// <summary>
        /// Persisted settings, null until OnLoad loads them. That is why OnPaint, OnResizeEnd and
        /// ApplyScreenFit check it. It is saved after a resize ends, a shortcut toggle, a folder
        /// choice and each applied screen fit.
        /// </summary>
        AppConfig cfg;
        /// <summary>
        /// Current stage of the screen. DrawHero, TipText, PrimaryText and DoPrimary switch on it.
        /// OnPaint uses it to pick the error panel, the found-client panel or the progress block
        /// for the middle area.
        /// </summary>
        Phase phase = Phase.Boot;
        bool installed;                 // клиент уже установлен (client.exe на месте)
        bool updateAvailable;           // есть обновления к уже установленному клиенту
        bool updateFull;                // обновление требует полной переустановки
        bool launcherUpdate;            // доступна новая версия ЛАУНЧЕРА
        /// <summary>
        /// The op* fields describe the progress block: the percent (clamped to 0–100 only when
        /// drawn), whether the large percent label is shown, and whether a moving marquee replaces
        /// the filled bar when the total is unknown.
        /// </summary>
        double opPercent;
        bool opShowPercent;
        bool opMarquee;                 // бегущая полоска (неизвестный размер)
        bool opBusy;                    // идёт скачивание/распаковка (кнопка «Отмена»)
        bool errorRepair;               // в ошибке показывать кнопку «Починить»
        int chipKind;                   // 0 идёт проверка, 1 онлайн, 2 нет данных, 3 недоступен
        string chipText = "ПРОВЕРКА СЕРВЕРА";
        string chipUpdated = "";        // время обновления MSK (mstatus.php)
        DateTime chipUpdatedAt = DateTime.MinValue;
        bool chipHasTime;
        int onlinePlayers;
        /// <summary>
        /// Result of the TCP probe in StartBoot. It starts true so the server card is drawn in its
        /// normal colours until the first check says otherwise. Offline mode never probes and keeps
        /// it true.
        /// </summary>
        bool serverReachable = true;

        // --- анимация (пульс статуса) ---
        float animPhase;
        /// <summary>
        /// Drives animPhase and a full repaint on every tick. It is started in OnLoad, and the
        /// status pulse and the marquee both derive their motion from the phase it advances.
        /// </summary>
        readonly Timer animTimer = new Timer();

        // --- рендер и макет ---
        int LW = DW, LH = DH;           // логический контейнер с учётом ширины экрана
        /// <summary>
        /// True while a background job runs. StartBoot, StartInstall and the other job starters
        /// return early when it is set. It also dims the primary button and most secondary ones,
        /// and it is cleared by the job's final Ui callback or by ShowError.
        /// </summary>
        bool busy;
        /// <summary>
        /// Chosen in ComputeLayout from the target width, on at 1500 px or more. In wide mode the
        /// tip panel moves to a right-hand column, while the progress, error and found-client
        /// blocks stay DW wide.
        /// </summary>
        bool wideMode;
        /// <summary>
        /// Drawing applies these offsets with TranslateTransform, but hit rectangles have them
        /// added in. Mouse events arrive in untranslated client pixels, so both representations are
        /// needed.
        /// </summary>
        float offX, offY;               // смещение контейнера в клиентской области (px)
        Bitmap bgCache;                 // фон (градиент+свечения) рисуется 1 раз на resize
        /// <summary>
        /// OnMouseMove replaces hover whenever the hit under the cursor is a different object.
        /// IsHot and IsDown compare only the Id, because the list holds new Hit objects after every
        /// paint.
        /// </summary>
        Hit hover;                      // элемент под курсором
        Hit pressed;                    // элемент под мышкой сейчас (вдавленное состояние)
        /// <summary>
        /// Set in OnFormClosing. It stops the custom edge hit-testing in WndProc and stops
        /// OnResizeEnd from saving the size while the window is closing.
        /// </summary>
        bool closing;
        string screenInfo = "";         // строка про экран под кнопкой «Играть»
        /// <summary>
        /// Clickable rectangles in client pixels. OnPaint clears the list and refills it in draw
        /// order. FindHit scans it backwards, so an element drawn later wins where rectangles
        /// overlap.
        /// </summary>
        readonly List<Hit> hits = new List<Hit>();

        // --- данные ---
        Releases releases;
        /// <summary>
        /// Stays null when manifest.json could not be fetched. Component updates then don't start,
        /// adoption shows an error, and «ПОЧИНИТЬ» falls back to a full reinstall through
        /// StartRepairFlow.
        /// </summary>
        LauncherManifest manifest;
        ServerStatus status;
        List<ClientCandidate> candidates;
        ClientCandidate foundClient;    // лучший найденный, предлагается адаптировать
        ScreenChoice screenChoice;      // подобранное разрешение
        string installDir = "", updateSummary = "", releaseInfo = "";
        string launcherNewVersion = "";
        /// <summary>
        /// Each cancellable job starter creates it, and the job's final callback or ShowError sets
        /// it to null. CancelWork only signals it. The worker stops at its next
        /// ThrowIfCancellationRequested or inside a call the token was passed to.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Created once, after the first ApplyBoot that is not offline. Later boots find it
        /// non-null and don't start a second timer.
        /// </summary>
        Timer statusTimer;
        /// <summary>
        /// What «ПОВТОРИТЬ» runs. ShowError or a job's finishing callback sets it, and ClearError
        /// clears it. A null action leaves retryEnabled false, so the retry button is drawn dim and
        /// ignored.
        /// </summary>
        Action retryAction;
        /// <summary>
        /// Kept for the whole life of the window, so a retried or repeated install skips
        /// SevenZip.VerifyTool after the first successful check.
        /// </summary>
        bool toolVerified;              // распаковщик проверен (для повтора распаковки)
        bool retryEnabled = true;       // можно нажать «Повторить» (по умолчанию да)
        string opStatus = "", opDetail = "", opPercentText = "";
        string errorText = "", errorHint = "";
        /// <summary>
        /// Limits ScreenFit.Fallback to one attempt per launcher session, however many times the
        /// started game reports an error window.
        /// </summary>
        bool screenFallbackTried;
        /// <summary>
        /// Last 10% step already logged for download, extraction and hashing, with −1 meaning none
        /// yet. Comparing against it keeps the log to about ten progress lines per stage instead of
        /// one per callback. The values carry over from one job to the next.
        /// </summary>
        int lastDownloadDecile = -1, lastExtractDecile = -1, lastVerifyDecile = -1;

        /// <summary>
        /// ReleaseCapture and SendMessage let OnMouseDown hand a drag of the title strip to
        /// Windows, which then moves the window as if its caption bar had been grabbed.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        // --------------------------------------------------------------------
        public MainForm(Options options)
        {
            // Only window setup happens here. Config, layout, Theme and the background are created
            // in OnLoad, so until then OnPaint just clears to the background colour.
            opt = options;
            // UserPaint with AllPaintingInWmPaint and optimized double buffering makes the form
            // paint everything in OnPaint from an off-screen buffer, without a separate background
            // erase, so the frequent animation repaints don't flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // With no system frame, this class supplies the title bar, the window buttons, the
            // drag area (OnMouseDown) and the resize edges (WndProc).
            FormBorderStyle = FormBorderStyle.None;
            // Manual positioning lets ComputeLayout centre the window on the working area itself.
            StartPosition = FormStartPosition.Manual;
            Text = "Своя Культура — лаунчер";
            DoubleBuffered = true;
            // KeyPreview routes key presses to the form's OnKeyDown, which handles Escape, Enter
            // and Space.
            KeyPreview = true;
            Icon = LoadAppIcon();
            BackColor = Pal.Bg;
        }

        /// <summary>
        /// Adds the drop-shadow class style so the borderless window still gets a system shadow
        /// around its rounded shape.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        // --------------------------------------------------------------------
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The config has to be loaded first, because GuessDir, the shortcut option and
            // ComputeLayout's saved window size all read it.
            cfg = AppConfig.Load();

            // First guess at the install folder from the saved value and the options. ApplyBoot
            // runs GuessDir again on the result once the boot check finishes.
            installDir = Installer.GuessDir(cfg.InstallDir, opt);
            if (opt.NoShortcut) cfg.CreateShortcut = false;

            ComputeLayout();      // макет по экрану: Theme.Scale, размер окна, позиция
            // The rounded region is cut to the window size that ComputeLayout has just set, so it
            // must come after it.
            ApplyRoundRegion();

            // Each new log line repaints the band where the log panel sits. The event can fire on
            // any thread, so the handler goes through Ui.
            Log.Line += OnLogLine;
            // At a nominal 60 ms per tick and 0.06 per tick, animPhase advances about one unit per
            // second. The pulse and marquee timings below are based on that rate.
            animTimer.Interval = 60;
            animTimer.Tick += OnAnimTick;
            animTimer.Start();

            // The background bitmap uses the window size and Theme scale fixed by ComputeLayout,
            // so it is rendered only after the layout.
            RenderBackground();

            float dpi = 1f;
            // DPI is measured only for the log line below. Layout itself relies on Theme.Scale,
            // not on this value.
            using (Graphics tg = CreateGraphics()) dpi = tg.DpiX / 96f;
            Log.Info("окно " + ClientSize.Width + "x" + ClientSize.Height +
                ", контейнер " + LW + "x" + LH +
                ", масштаб " + Math.Round(Theme.Scale * 100f) + "%" +
                ", DPI " + Math.Round(dpi * 100f) + "%" +
                (wideMode ? ", широкий режим (две колонки)" : ""));

            // Started last, once everything the paint path needs exists. Until ApplyBoot runs,
            // phase is Checking and the primary button stays disabled.
            StartBoot();
        }

        /// <summary>
        /// Tries the embedded app.ico resource first, then the icon associated with the running
        /// executable. Each failure is swallowed, and a null result leaves the form with the
        /// default WinForms icon.
        /// </summary>
        static Icon LoadAppIcon()
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream("app.ico"))
                {
                    if (s != null) return new Icon(s);
                }
            }
            catch { }
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }

        // ====================================================================
        // ЛОГИЧЕСКАЯ ГЕОМЕТРИЯ
        //   • масштаб — по рабочей области экрана (или --scale), в пределах 0.6…1.6;
        //   • размер окна — --size, сохранённый в конфиге или контейнер × масштаб.
        // ====================================================================

        void ComputeLayout()
        {
            // Falls back to a 1920×1040 working area when the primary screen can't be queried, so
            // the layout still has numbers to work with.
            Rectangle wa;
            try { wa = Screen.PrimaryScreen.WorkingArea; }
            catch { wa = new Rectangle(0, 0, 1920, 1040); }

            // Target size: --size first, then the saved window size, then the working area. With
            // no option, no saved size and a 1920×1040 working area, atW is 1920, so wideMode
            // turns on and LW becomes 1460.
            int atW = opt.SizeW > 0 ? opt.SizeW : cfg.WindowW > 0 ? cfg.WindowW : wa.Width;
            int atH = opt.SizeH > 0 ? opt.SizeH : cfg.WindowH > 0 ? cfg.WindowH : wa.Height;
            wideMode = atW >= 1500;
            LW = wideMode ? 1460 : DW;     // широкий режим — две колонки
            LH = DH;

            float anchor;
            if (opt.UiScale > 0f) anchor = opt.UiScale;
            else anchor = Math.Min(atW * 0.92f / LW, atH * 0.92f / LH);
            anchor = Math.Max(0.6f, Math.Min(1.6f, anchor));
            Theme.Init(anchor, false);

            int w, h;
            // Only the default case derives the size from the scale: 1460×1.2099 ≈ 1766 and
            // 690×1.2099 ≈ 835. Explicit and saved sizes are used as given. All three are then
            // floored at 800×600.
            if (opt.SizeW > 0 && opt.SizeH > 0) { w = opt.SizeW; h = opt.SizeH; }   // --size (приоритет)
            else if (cfg.WindowW > 0 && cfg.WindowH > 0) { w = cfg.WindowW; h = cfg.WindowH; }
            else
            {
                w = (int)Math.Round(LW * anchor);
                h = (int)Math.Round(LH * anchor);
            }
            w = Math.Max(800, w);
            h = Math.Max(600, h);
            ClientSize = new Size(w, h);
            // With --size no position is set here. Otherwise the window is centred: 1766×835 on
            // 1920×1040 lands at (77, 102), and Max(0, …) pins a window larger than the working
            // area to its top-left corner.
            if (opt.SizeW <= 0)
                Location = new Point(wa.Left + Math.Max(0, (wa.Width - w) / 2),
                    wa.Top + Math.Max(0, (wa.Height - h) / 2));

            // UpdateOffsets may re-initialise Theme with a slightly different scale, because the
            // client area it fits can differ from the target used above.
            UpdateOffsets();
        }

        // масштаб вписывается в клиентскую область; контейнер центрируется
        void UpdateOffsets()
        {
            // Refits the scale to 98% of the real client area and centres the container. With the
            // 1766×835 example: fit = min(1730.7/1460, 818.3/690) = min(1.1854, 1.1859) = 1.1854.
            // That differs from 1.2099 by more than 0.01, so Theme is re-initialised, and offX =
            // (1766 − 1460×1.1854)/2 ≈ 17.7 and offY ≈ 8.5.
            if (IsDisposed || ClientSize.Width <= 0) return;
            float fit = Math.Min(ClientSize.Width * 0.98f / LW, ClientSize.Height * 0.98f / LH);
            // There is only a 0.6 floor here, no upper bound. Below that floor the scaled
            // container is bigger than the client area, and the offsets become negative.
            if (fit < 0.6f) fit = 0.6f;
            // The 0.01 tolerance skips Theme.Init for tiny scale changes, such as the small jitter
            // between consecutive resize events.
            if (Math.Abs(Theme.Scale - fit) > 0.01f) Theme.Init(fit, false);
            offX = (ClientSize.Width - LW * Theme.Scale) / 2f;
            offY = (ClientSize.Height - LH * Theme.Scale) / 2f;
        }

        /// <summary>
        /// Clips the window to a rounded rectangle of its current outer size with a 14-unit corner
        /// radius. A Region does not follow later size changes, so OnResize applies it again. A
        /// failure only logs a warning and leaves the previous region.
        /// </summary>
        void ApplyRoundRegion()
        {
            try
            {
                using (GraphicsPath p = Gfx.Round(new RectangleF(0, 0, Width, Height), Theme.SF(14)))
                {
                    Region = new Region(p);
                }
                // This Graphics object is created only for this log line.
                RectangleF b;
                using (Graphics g = CreateGraphics()) b = Region.GetBounds(g);
                Log.Debug("region: окно " + Width + "x" + Height +
                    ", клиент " + ClientSize.Width + "x" + ClientSize.Height +
                    ", область " + b.Width + "x" + b.Height);
            }
            catch (Exception e) { Log.Warn("region: " + e.Message); }
        }

        // --------------------------------------------------------------------
        // Анимация (пульс статуса)
        // --------------------------------------------------------------------

        void OnAnimTick(object sender, EventArgs e)
        {
            // Resets at 100000, before float precision makes the 0.06 steps uneven. The jump back
            // to zero causes one visible skip in the pulse and the marquee.
            animPhase += 0.06f;
            if (animPhase > 100000f) animPhase = 0f;
            // Repaints the whole window on every tick. The expensive gradients and glows come
            // ready-made from bgCache, so each frame mostly redraws text and simple shapes.
            Invalidate();
        }

        void OnLogLine(string line)
        {
            // Invalidates only a full-width horizontal band, starting at logical y 440 and 140
            // units tall, which is where the log panel lies in the narrow layout.
            Ui(() => Invalidate(new Rectangle(0, Theme.S(440), Width, Theme.S(140))));
        }

        /// <summary>
        /// Runs the action on the UI thread. When already there it runs immediately. Otherwise it
        /// is posted with BeginInvoke, so the worker never waits, and posted actions run in posting
        /// order. A disposed form is skipped, and the exceptions raised while the form is torn down
        /// or before its handle exists are swallowed, so late worker callbacks are dropped.
        /// </summary>
        protected void Ui(Action action)
        {
            if (IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke((Delegate)action); else action(); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // --------------------------------------------------------------------
        // Фон: тёмный градиент + сетка + синие свечения (рендерится 1 раз)
        // --------------------------------------------------------------------

        void RenderBackground()
        {
            // Bakes the gradient, grid, glows, vignette and border into one window-sized bitmap.
            // It is rendered on load and on each resize, so OnPaint only blits it. A zero width or
            // height returns early and keeps the previous bitmap.
            if (Width <= 0 || Height <= 0) return;
            if (bgCache != null) bgCache.Dispose();
            bgCache = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(bgCache))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, Width, Height),
                    Pal.BgDeep, Pal.Bg, LinearGradientMode.Vertical))
                    g.FillRectangle(bg, 0, 0, Width, Height);

                // сетка
                int step = Theme.S(48);
                // The grid pitch is 48 logical units. Both loops run to the size plus one step so
                // that the last line reaches the right and bottom edges.
                using (Pen gp = new Pen(Color.FromArgb(16, 0, 229, 255), 1f))
                {
                    for (int x = 0; x < Width + step; x += step) g.DrawLine(gp, x, 0, x, Height);
                    for (int y = 0; y < Height + step; y += step) g.DrawLine(gp, 0, y, Width, y);
                }

                // свечения
                Gfx.RadialOrb(g, Theme.SF(LW) * 0.84f, Theme.SF(LH) * 0.02f, Theme.SF(520), Pal.Cyan, 34);
                // Like the glow above, each glow centre is a fraction of the scaled container
                // size. This one sits 2% across and 94% down with a 440-unit radius. The last
                // argument differs per glow and sets how strong it is.
                Gfx.RadialOrb(g, Theme.SF(LW) * 0.02f, Theme.SF(LH) * 0.94f, Theme.SF(440), Color.FromArgb(46, 96, 255), 30);
                Gfx.RadialOrb(g, Theme.SF(LW) * 0.5f, Theme.SF(LH) * 0.46f, Theme.SF(340), Pal.Cyan, 10);
                Gfx.RadialOrb(g, Theme.SF(LW) * 0.96f, Theme.SF(LH) * 0.78f, Theme.SF(260), Pal.Cyan, 16);

                // виньетка
                using (GraphicsPath vp = new GraphicsPath())
                {
                    // The path gradient over the window rectangle goes from fully transparent at
                    // the centre to a dark translucent edge colour, darkening the corners.
                    vp.AddRectangle(new Rectangle(0, 0, Width, Height));
                    using (PathGradientBrush vb = new PathGradientBrush(vp))
                    {
                        vb.CenterColor = Color.FromArgb(0, 0, 0, 0);
                        vb.SurroundColors = new Color[] { Color.FromArgb(90, 0, 0, 6) };
                        g.FillRectangle(vb, 0, 0, Width, Height);
                    }
                }

                // рамка окна
                using (GraphicsPath border = Gfx.Round(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), Theme.SF(14)))
                using (Pen bp = new Pen(Color.FromArgb(52, 0, 229, 255), 1.2f))
                    g.DrawPath(bp, border);
            }
        }

        // --------------------------------------------------------------------
        // Отрисовка
        // --------------------------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Theme and cfg only exist after OnLoad, so a paint before that just clears to the
            // background colour and registers no hits.
            if (Theme.Title == null || cfg == null)
            {
                g.Clear(Pal.Bg);
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The cached background is drawn in window pixels before the transform. Everything
            // drawn after the transform uses container coordinates.
            if (bgCache != null) g.DrawImage(bgCache, 0, 0, Width, Height);

            g.TranslateTransform(offX, offY);

            // The hit list is rebuilt as elements are drawn. An element that is not drawn in this
            // frame therefore can't be clicked until the next paint draws it again.
            hits.Clear();
            DrawTitleBar(g);
            DrawStatusChip(g);
            DrawHero(g);
            DrawCards(g);
            DrawOptions(g);
            // Exactly one of these three blocks is drawn. The error panel and the found-client
            // panel take the place of the progress block.
            if (phase == Phase.Error) DrawErrorPanel(g);
            else if (phase == Phase.FoundClient) DrawFoundClient(g);
            else DrawProgressBlock(g);
            DrawLogPanel(g);
            DrawButtons(g);
            DrawFooter(g);
            // The banner is drawn last, so its hit rectangle, which shares the status-chip row, is
            // found first by FindHit's backward scan.
            if (launcherUpdate) DrawLauncherUpdateBanner(g);
        }

        // ---- geometry/hit helpers ----------------------------------------

        void AddHit(Btn id, RectangleF r)
        {
            // Shifts the scaled rectangle by offX/offY into client pixels, because OnPaint's
            // TranslateTransform doesn't apply to mouse coordinates.
            Hit h = new Hit();
            h.Id = id;
            h.Rect = new RectangleF(r.X + offX, r.Y + offY, r.Width, r.Height);   // экранные px
            hits.Add(h);
        }

        /// <summary>реагирует ли элемент на курсор (отключённые — нет)</summary>
        bool IsHot(Btn id) { return hover != null && hover.Id == id && IsEnabledBtn(id); }
        /// <summary>
        /// The pressed look needs both the press and the cursor still over an enabled element.
        /// Moving off the button while holding the mouse shows it released again, matching
        /// OnMouseUp, which only clicks when the release lands on the same Id.
        /// </summary>
        bool IsDown(Btn id) { return pressed != null && pressed.Id == id && IsHot(id); }

        /// <summary>прямоугольник в логических координатах → масштабированный</summary>
        RectangleF R(float x, float y, float w, float h)
        {
            // Each component is scaled on its own. At scale 1.2, R(28, 80, 100, 28) becomes (33.6,
            // 96, 120, 33.6) in container pixels, before any offset is applied.
            return new RectangleF(Theme.SF(x), Theme.SF(y), Theme.SF(w), Theme.SF(h));
        }

        /// <summary>
        /// Paints the logo, the two-colour title, the right-aligned tag and the three window
        /// buttons, and registers hits only for those buttons. The rest of the strip above logical
        /// y 62 acts as the drag area in OnMouseDown.
        /// </summary>
        void DrawTitleBar(Graphics g)
        {
            float pad = MARGIN;
            float titleY = 18;
            // логотип
            RectangleF logo = R(pad, titleY + 2, 22, 22);
            using (LinearGradientBrush lb = new LinearGradientBrush(logo, Pal.Cyan, Color.FromArgb(70, 120, 255), 45f))
                Gfx.FillRound(g, logo, Theme.SF(5), lb);
            Gfx.Text(g, "СК", Theme.MonoSm, Color.FromArgb(235, 4, 8, 18), logo.X + Theme.SF(6), logo.Y + Theme.SF(5));

            // «СВОЯ КУЛЬТУРА»
            Gfx.Text(g, "СВОЯ", Theme.Title, Pal.Text, Theme.SF(pad + 32), Theme.SF(titleY));
            // The second title word starts after the measured first word plus 80% of a space
            // width, so the two differently coloured words read as one title.
            SizeF sA = Gfx.Measure(g, "СВОЯ", Theme.Title);
            using (SolidBrush cb = new SolidBrush(Pal.Cyan))
                g.DrawString("КУЛЬТУРА", Theme.Title, cb,
                    Theme.SF(pad + 32) + sA.Width + Gfx.SpaceW(g, Theme.Title) * 0.8f, Theme.SF(titleY));
            Gfx.TextTracked(g, "ЛАУНЧЕР · RAGNAROK ONLINE", Theme.MonoSm, Pal.TextFaint,
                Theme.SF(pad + 34), Theme.SF(titleY + 36), 1.2f);
            Gfx.TextRight(g, "PLAY.EXAMPLE / RO", Theme.MonoSm, Pal.TextFaint, Theme.SF(LW - MARGIN - 158), Theme.SF(26));

            // кнопки заголовка: развернуть, свернуть, закрыть
            RectangleF btnMax = R(LW - MARGIN - 112, 16, 30, 30);
            RectangleF btnMin = R(LW - MARGIN - 74, 16, 30, 30);
            RectangleF btnClose = R(LW - MARGIN - 36, 16, 30, 30);
            // The buttons are 30-unit squares measured back from the right margin: maximise at LW
            // − 140, minimise at LW − 102, close at LW − 64. In the narrow layout that is 820, 858
            // and 896.
            AddHit(Btn.Maximize, btnMax);
            AddHit(Btn.Minimize, btnMin);
            AddHit(Btn.Close, btnClose);

            Color cMax = IsHot(Btn.Maximize) ? Pal.Cyan : Pal.TextDim;
            using (Pen pn = new Pen(cMax, Math.Max(1.2f, Theme.SF(1.2f))))
            {
                float inset = Theme.SF(10);
                float side = btnMax.Width - inset * 2;
                // The maximise glyph is a square inset 10 units on each side, so its side is the
                // button width minus 20 units.
                g.DrawRectangle(pn, btnMax.X + inset, btnMax.Y + inset, side, side);
            }

            Color cMin = IsHot(Btn.Minimize) ? Pal.Cyan : Pal.TextDim;
            using (Pen pn = new Pen(cMin, Math.Max(1.4f, Theme.SF(1.4f))))
                g.DrawLine(pn, btnMin.X + Theme.SF(9), btnMin.Y + btnMin.Height / 2f,
                    btnMin.Right - Theme.SF(9), btnMin.Y + btnMin.Height / 2f);

            Color cClose = IsHot(Btn.Close) ? Pal.Cyan : Pal.TextDim;
            using (Pen pn = new Pen(cClose, Math.Max(1.4f, Theme.SF(1.4f))))
            {
                pn.StartCap = LineCap.Round;
                pn.EndCap = LineCap.Round;
                float inset = Theme.SF(10);
                g.DrawLine(pn, btnClose.X + inset, btnClose.Y + inset, btnClose.Right - inset, btnClose.Bottom - inset);
                g.DrawLine(pn, btnClose.Right - inset, btnClose.Y + inset, btnClose.X + inset, btnClose.Bottom - inset);
            }

            // линия под заголовком
            using (LinearGradientBrush lb = new LinearGradientBrush(
                new RectangleF(Theme.SF(28), Theme.SF(61), Theme.SF(LW - 56), Theme.SF(2)),
                Color.FromArgb(0, 0, 229, 255), Color.FromArgb(70, 0, 229, 255), LinearGradientMode.Horizontal))
            using (Pen lp = new Pen(lb, 1f))
                g.DrawLine(lp, Theme.SF(28), Theme.SF(62), Theme.SF(LW - MARGIN), Theme.SF(62));
        }

        /// <summary>
        /// The chip width follows its text: the tracked text width in pixels plus 44 units, divided
        /// back by Scale because R expects logical units. The colour comes from chipKind: 1 green,
        /// 0 cyan, 3 red, anything else amber.
        /// </summary>
        void DrawStatusChip(Graphics g)
        {
            float tracking = 1f;
            float tw = Gfx.TrackedWidth(g, chipText, Theme.MonoSm, tracking);
            float chipH = 28;
            float w = tw + Theme.SF(44);
            RectangleF r = R(28, 80, w / Theme.Scale, chipH);
            Color c;
            switch (chipKind)
            {
                case 1: c = Pal.Green; break;
                case 0: c = Pal.Cyan; break;
                case 3: c = Pal.Red; break;
                default: c = Pal.Amber; break;
            }
            Gfx.FillRound(g, r, Theme.SF(14), Color.FromArgb(160, 8, 14, 22));
            Gfx.StrokeRound(g, r, Theme.SF(14), Color.FromArgb(70, c.R, c.G, c.B), Math.Max(1f, Theme.SF(1)));
            float dx = r.X + Theme.SF(16);
            float yM = r.Y + r.Height / 2f;
            // p runs 0 → 1 → 0 following sin(animPhase × 1.1), a period of about 2π/1.1 ≈ 5.7
            // phase units, or about 5.7 s at the timer's rate. The ring grows from 4 to 11 units
            // while its alpha drops from 70 to 0, so it fades as it expands.
            float p = (float)((Math.Sin(animPhase * 1.1) + 1) / 2.0);
            float ringR = Theme.SF(4) + Theme.SF(7) * p;
            using (SolidBrush rb = new SolidBrush(Color.FromArgb((int)(70 * (1 - p)), c.R, c.G, c.B)))
            { g.FillEllipse(rb, dx - ringR, yM - ringR, ringR * 2, ringR * 2); }
            using (SolidBrush db = new SolidBrush(c))
            { g.FillEllipse(db, dx - Theme.SF(4), yM - Theme.SF(4), Theme.SF(8), Theme.SF(8)); }
            Gfx.TextTracked(g, chipText, Theme.MonoSm, Color.FromArgb(225, 236, 247, 255), r.X + Theme.SF(30), r.Y + Theme.SF(9), tracking);
            // The timestamp is drawn just right of the chip, and only when UpdateChip got valid
            // data. Otherwise chipHasTime is false.
            if (chipHasTime) Gfx.Text(g, "обновлено " + chipUpdated + " МСК", Theme.MonoSm, Pal.TextFaint, r.Right + Theme.SF(14), r.Y + Theme.SF(9));
        }

        // ---- блоки экрана -------------------------------------------------

        void DrawHero(Graphics g)
        {
            // Picks the headline and subline for the phase. Boot and Checking share text, and
            // Ready depends on updateAvailable. The subline is elided to the container width minus
            // both margins and 8 more units.
            string h1 = "", h2 = "";
            switch (phase)
            {
                case Phase.Boot:
                case Phase.Checking:
                    h1 = "Проверяем сервер и обновления"; h2 = "Проверяем, всё ли у нас самое свежее. Пара секунд."; break;
                case Phase.NotInstalled:
                    h1 = "Игра ещё не установлена"; h2 = "Скачаем игру, проверим файлы и настроим — одна кнопка."; break;
                case Phase.FoundClient:
                    h1 = "Нашли Ragnarok Online";
                    // If foundClient is null in this phase, the subline is empty rather than
                    // failing on the null.
                    h2 = foundClient != null ? "Игра в " + foundClient.Dir + " — " + foundClient.VerdictText : ""; break;
                case Phase.Ready:
                    if (updateAvailable) { h1 = "Есть обновление"; h2 = updateSummary; }
                    else { h1 = "Готово! Заходи"; h2 = "Игра на месте, файлы проверены. Жми «ИГРАТЬ»."; }
                    break;
                case Phase.Downloading:
                    h1 = "Качаем игру"; h2 = "Можно свернуть окно — загрузка продолжится, а при обрыве мы докачаем."; break;
                case Phase.Verifying:
                    h1 = "Проверяем файлы"; h2 = "Убеждаемся, что всё скачалось целиком."; break;
                case Phase.Extracting:
                    h1 = "Распаковываем игру"; h2 = "Файлы распаковываются прямо в папку игры. Не выключайте компьютер."; break;
                case Phase.Configuring:
                    h1 = "Секунду, настраиваем"; h2 = "Прописываем адрес сервера, ярлык и всё остальное."; break;
                case Phase.Finishing:
                    h1 = "Почти готово"; h2 = "Ещё пара секунд."; break;
                case Phase.Error:
                    h1 = "Что-то пошло не так — попробуем ещё раз";
                    h2 = "Причина ниже. Можно нажать «ПОВТОРИТЬ»."; break;
            }
            Color tc = phase == Phase.Error ? Pal.Red : Pal.Text;
            Gfx.Text(g, h1, Theme.Head, tc, Theme.SF(30), Theme.SF(146));
            Font heroFont = Theme.Body;
            Gfx.Text(g, Gfx.Elide(g, h2, heroFont, Theme.SF(LW - 56 - 8)), heroFont, Pal.TextDim, Theme.SF(30), Theme.SF(198));
        }

        // --- карточки ----------------------------------------

        void DrawCards(Graphics g)
        {
            // папка установки (левая карточка)
            RectangleF card1 = R(28, 228, 600, 72);
            // The left card shows the install folder. Its colour and status word follow installed,
            // not whether the folder exists.
            DrawCard(g, card1);
            Gfx.TextTracked(g, "ПАПКА УСТАНОВКИ", Theme.MonoSm, Pal.TextFaint, card1.X + Theme.SF(16), card1.Y + Theme.SF(12), 1.1f);
            bool hasPath = installed;
            Gfx.Text(g, Gfx.Elide(g, installDir, Theme.Body, Theme.SF(476)), Theme.Body,
                hasPath ? Pal.Text : Color.FromArgb(200, 236, 247, 255), card1.X + Theme.SF(16), card1.Y + Theme.SF(31));
            Color statusC = hasPath ? Pal.Cyan : Pal.TextFaint;
            Gfx.Text(g, hasPath ? "установлен" : "пусто", Theme.MonoSm, statusC, card1.X + Theme.SF(16), card1.Y + Theme.SF(51));
            // кнопка «Обзор…» справа в карточке папки игры
            RectangleF btnBrowse = R(520, 246, 92, 32);
            AddHit(Btn.Browse, btnBrowse);
            // The browse hit is registered even when drawn dim. A click is still rejected by
            // ExecuteClick through IsEnabledBtn, which checks only busy.
            DrawGhost(g, btnBrowse, "ОБЗОР…", Btn.Browse, busy || phase == Phase.Downloading || phase == Phase.Extracting);

            // сервер (правая карточка)
            RectangleF card2 = R(644, 228, 288, 72);
            DrawCard(g, card2);
            Gfx.TextTracked(g, "СЕРВЕР", Theme.MonoSm, Pal.TextFaint, card2.X + Theme.SF(16), card2.Y + Theme.SF(12), 1.1f);
            RectangleF chip2 = R(660, 254, 256, 30);
            // The server card switches from cyan and green to amber when the TCP probe failed,
            // separately from the status chip's colour.
            Color c2 = serverReachable ? Pal.Cyan : Pal.Amber;
            Gfx.FillRound(g, chip2, Theme.SF(6), Color.FromArgb(28, 0, 229, 255));
            Gfx.StrokeRound(g, chip2, Theme.SF(6), Color.FromArgb(170, c2.R, c2.G, c2.B), Math.Max(1f, Theme.SF(1)));
            Gfx.GlowRound(g, chip2, Theme.SF(6), c2, 2, Theme.SF(1.6f));
            float cx = chip2.X + Theme.SF(16), cy = chip2.Y + chip2.Height / 2f;
            using (SolidBrush db = new SolidBrush(serverReachable ? Pal.Green : Pal.Amber))
                g.FillEllipse(db, cx - Theme.SF(4), cy - Theme.SF(4), Theme.SF(8), Theme.SF(8));
            Gfx.Text(g, ("play.example".ToUpperInvariant() + " · " + 6900), Theme.MonoSm, Pal.Cyan, cx + Theme.SF(14), cy - Theme.SF(7));
        }

        // --- опции -------------------------------------------------------

        void DrawOptions(Graphics g)
        {
            // «Создать ярлык на рабочем столе»: чекбокс + подпись
            RectangleF cb = R(28, 317, 16, 16);
            // The clickable area is 320×26 units, larger than the 16-unit box, so clicking the
            // label also toggles the setting.
            AddHit(Btn.Shortcut, R(28, 310, 320, 26));
            bool chk = cfg != null && cfg.CreateShortcut;
            Gfx.FillRound(g, cb, Theme.SF(4), chk ? Color.FromArgb(26, 0, 229, 255) : Color.FromArgb(120, 10, 14, 24));
            Gfx.StrokeRound(g, cb, Theme.SF(4), chk ? Pal.Cyan : Color.FromArgb(60, 0, 229, 255), Math.Max(1f, Theme.SF(1)));
            if (chk) Gfx.CheckMark(g, cb, Pal.Cyan, Math.Max(1.6f, Theme.SF(1.8f)));
            Gfx.Text(g, "Создать ярлык на рабочем столе", Theme.Body, Pal.TextDim, cb.Right + Theme.SF(10), Theme.SF(315));
            string rel = "";
            // releaseInfo is set in ApplyBoot from the release size, so nothing is drawn on the
            // right until a boot succeeds.
            if (!string.IsNullOrEmpty(releaseInfo)) rel = releaseInfo;
            if (rel.Length > 0)
                Gfx.TextRight(g, rel, Theme.MonoSm, Pal.TextFaint, Theme.SF(LW - MARGIN), Theme.SF(316));
        }

        void DrawProgressBlock(Graphics g)
        {
            // In wide mode the right column belongs to the tip panel, so the bar, its percent
            // label and the cancel button are laid out within DW rather than LW.
            int pw = wideMode ? DW : LW;
            Gfx.Text(g, opStatus, Theme.BodyB, Pal.Text, Theme.SF(28), Theme.SF(348));
            if (opShowPercent)
                Gfx.TextRight(g, opPercentText, Theme.Big, Pal.Cyan, Theme.SF(pw - MARGIN), Theme.SF(334));
            RectangleF bar = R(28, 383, pw - 56, 8);
            Gfx.FillRound(g, bar, Theme.SF(4), Color.FromArgb(255, 12, 18, 32));
            Gfx.StrokeRound(g, bar, Theme.SF(4), Color.FromArgb(30, 0, 229, 255), Math.Max(1f, Theme.SF(1)));
            if (opMarquee)
            {
                // бегунок: полоса 28% пробегает по кругу
                float segW = bar.Width * 0.28f;
                // prog = (animPhase × 0.55 mod 1.4) − 0.2 runs from −0.2 to 1.2. The 28% segment
                // therefore starts off the left edge and leaves past the right one. One sweep
                // takes 1.4/0.55 ≈ 2.5 phase units, about 2.5 s, and the clip to the rounded bar
                // hides the overhang.
                float prog = (float)(animPhase * 0.55 % 1.4) - 0.2f;
                float sx = bar.X + (bar.Width + segW) * prog;
                RectangleF seg = new RectangleF(sx, bar.Y, segW, bar.Height);
                using (GraphicsPath clip = Gfx.Round(bar, Theme.SF(4)))
                {
                    // The previous clip is saved and restored, so the blocks drawn after the bar
                    // are not clipped to it.
                    Region old = g.Clip; g.SetClip(clip, CombineMode.Intersect);
                    using (LinearGradientBrush b = new LinearGradientBrush(seg,
                        Color.FromArgb(20, 0, 229, 255), Pal.Cyan, LinearGradientMode.Horizontal))
                    { Gfx.FillRound(g, seg, Theme.SF(4), b); }
                    g.Clip = old;
                }
            }
            else
            {
                // Fill width = bar width × clamped percent / 100. In the narrow layout at scale 1,
                // 37% of the 904-unit bar gives about 334 px. Fills of 1 px or less are skipped,
                // which also avoids drawing a glow on an empty bar.
                float pct = (float)(bar.Width * Math.Max(0, Math.Min(100, opPercent)) / 100.0);
                if (pct > 1)
                {
                    RectangleF fill = new RectangleF(bar.X, bar.Y, pct, bar.Height);
                    using (GraphicsPath clip = Gfx.Round(bar, Theme.SF(4)))
                    {
                        Region old = g.Clip; g.SetClip(clip, CombineMode.Intersect);
                        // The brush rectangle extends 40 px past each end of the bar, so the fill
                        // stays inside a single span of the gradient instead of hitting its tiled
                        // edge.
                        using (LinearGradientBrush b = new LinearGradientBrush(
                            new RectangleF(bar.X - 40, bar.Y, bar.Width + 80, bar.Height),
                            Color.FromArgb(0, 229, 255), Color.FromArgb(150, 245, 255), LinearGradientMode.Horizontal))
                        { g.FillRectangle(b, fill); }
                        g.Clip = old;
                    }
                    Gfx.GlowRound(g, fill, Theme.SF(4), Pal.Cyan, 3, Theme.SF(1.5f));
                }
            }
            if (!string.IsNullOrEmpty(opDetail))
                Gfx.Text(g, Gfx.Elide(g, opDetail, Theme.Mono, Theme.SF(pw - 56 - 130)), Theme.Mono, Pal.TextDim, Theme.SF(28), Theme.SF(400));
            // The cancel button exists only while opBusy is set. It is drawn as enabled, and
            // IsEnabledBtn lets it through only while busy.
            if (opBusy)
            {
                RectangleF bc = R(pw - MARGIN - 104, 396, 104, 28);
                AddHit(Btn.Cancel, bc);
                DrawGhost(g, bc, "ОТМЕНА", Btn.Cancel, false);
            }
        }

        void DrawErrorPanel(Graphics g)
        {
            // The error panel takes the progress block's place. The message wraps to at most two
            // lines, and the hint wraps to two lines that are 160 units narrower, which keeps them
            // clear of the retry and repair buttons in the panel's lower right.
            int pw = wideMode ? DW : LW;
            RectangleF ep = R(28, 344, pw - 56, 96);
            Gfx.FillRound(g, ep, Theme.SF(10), Color.FromArgb(235, 24, 12, 16));
            Gfx.StrokeRound(g, ep, Theme.SF(10), Color.FromArgb(120, 255, 110, 110), Math.Max(1f, Theme.SF(1)));
            RectangleF ei = R(44, 360, 30, 30);
            using (SolidBrush ib = new SolidBrush(Color.FromArgb(40, 255, 110, 110))) g.FillEllipse(ib, ei);
            Gfx.TextCenter(g, "!", Theme.BodyB, Pal.Red, ei);
            float tx = ep.X + Theme.SF(60);
            float maxW = ep.Width - Theme.SF(60) - Theme.SF(16);
            float tyy = ep.Y + Theme.SF(14);
            foreach (string l in Wrap(g, errorText, Theme.BodyB, maxW, 2))
            { Gfx.Text(g, l, Theme.BodyB, Color.FromArgb(255, 250, 225, 225), tx, tyy); tyy += Theme.SF(20); }
            if (!string.IsNullOrEmpty(errorHint))
                foreach (string l in Wrap(g, errorHint, Theme.Mono, maxW - Theme.SF(160), 2))
                { Gfx.Text(g, l, Theme.Mono, Pal.TextDim, tx, tyy); tyy += Theme.SF(16); }
            RectangleF btnRetry = R(pw - MARGIN - 16 - 150, 396, 150, 32);
            AddHit(Btn.Retry, btnRetry);
            // The retry button is dimmed when retryEnabled is false, which ShowError sets whenever
            // no retry action was given.
            DrawPrimarySmall(g, btnRetry, "ПОВТОРИТЬ", Btn.Retry, retryEnabled);
            if (errorRepair)
            {
                // The repair button sits 112 units left of the retry button and appears only when
                // the caller of ShowError asked for it.
                RectangleF btnRep = R(pw - MARGIN - 16 - 150 - 112, 396, 104, 32);
                AddHit(Btn.Repair, btnRep);
                DrawGhost(g, btnRep, "ПОЧИНИТЬ", Btn.Repair, false);
            }
        }

        void DrawFoundClient(Graphics g)
        {
            ClientCandidate c = foundClient;
            // Draws nothing if foundClient was cleared, for example after «СКАЧАТЬ НАШУ ИГРУ».
            if (c == null) return;
            int pw = wideMode ? DW : LW;
            RectangleF cp = R(28, 344, pw - 56, 96);
            Gfx.FillRound(g, cp, Theme.SF(10), Color.FromArgb(235, 9, 14, 24));
            // The verdict sets the border and label colour: 2 green, 1 amber, any other value red.
            // ApplyBoot only offers candidates with a verdict above 0.
            Color v = c.Verdict == 2 ? Pal.Green : c.Verdict == 1 ? Pal.Amber : Pal.Red;
            Gfx.StrokeRound(g, cp, Theme.SF(10), Color.FromArgb(150, v.R, v.G, v.B), Math.Max(1f, Theme.SF(1)));
            Gfx.Text(g, Gfx.Elide(g, "Нашли Ragnarok Online в " + c.Dir, Theme.BodyB, cp.Width - Theme.SF(140)), Theme.BodyB, Pal.Text, cp.X + Theme.SF(16), cp.Y + Theme.SF(12));
            Gfx.TextRight(g, c.VerdictShort, Theme.BodyB, v, cp.Right - Theme.SF(16), cp.Y + Theme.SF(12));

            string stats = "";
            // Only four known file names get a label, and other entries are skipped. Each labelled
            // file adds its label, its size (or «нет») and a mark: ✕ missing, ✓ size matches, !
            // present but with a different size. Entries are joined by four spaces, and the whole
            // line is elided to the panel width.
            foreach (ClientKeyFile kf in c.Files)
            {
                string nm = null;
                if (kf.Name == "data.grf") nm = "данные игры";
                else if (kf.Name == "prerenewal.grf") nm = "карты и предметы";
                else if (kf.Name == "rdata.grf") nm = "доп. данные";
                else if (kf.Name == "Ragnarok.exe") nm = "запуск игры";
                else continue;
                string mark = !kf.Exists ? "✕" : kf.SizeMatches ? "✓" : "!";
                stats += (stats.Length > 0 ? "    " : "") + nm + " " + (kf.Exists ? Fmt.Size(kf.Bytes) : "нет") + " " + mark;
            }
            Gfx.Text(g, Gfx.Elide(g, stats, Theme.MonoSm, cp.Width - Theme.SF(32)), Theme.MonoSm,
                c.Verdict == 2 ? Pal.TextDim : Pal.TextDim, cp.X + Theme.SF(16), cp.Y + Theme.SF(36));

            // Shows the candidate's own estimates: bytes to copy from disk, bytes still to
            // download and traffic saved, each formatted by Fmt.Size.
            string line2 = "перенесём " + Fmt.Size(c.AdoptBytes) + " на диск · докачаем " + Fmt.Size(c.DownloadBytes)
                + " · сэкономим " + Fmt.Size(c.SavingsBytes) + " интернет-трафика";
            Gfx.Text(g, Gfx.Elide(g, line2, Theme.Mono, cp.Width - Theme.SF(32)), Theme.Mono,
                Color.FromArgb(230, 0, 229, 255), cp.X + Theme.SF(16), cp.Y + Theme.SF(57));
            string note = c.Note ?? "";
            Gfx.Text(g, Gfx.Elide(g, note, Theme.MonoSm, cp.Width - Theme.SF(32)), Theme.MonoSm,
                Pal.TextFaint, cp.X + Theme.SF(16), cp.Y + Theme.SF(76));
        }

        void DrawLogPanel(Graphics g)
        {
            // в широком режиме — правая колонка, иначе — под блоком прогресса
            RectangleF lr = wideMode ? R(952, 146, 430, 420) : R(28, 444, LW - 56, 126);
            Gfx.FillRound(g, lr, Theme.SF(10), Color.FromArgb(235, 6, 9, 16));
            Gfx.StrokeRound(g, lr, Theme.SF(10), Color.FromArgb(26, 0, 229, 255), Math.Max(1f, Theme.SF(1)));
            Gfx.TextTracked(g, "ПОДСКАЗКА", Theme.MonoSm, Pal.TextFaint, lr.X + Theme.SF(16), lr.Y + Theme.SF(12), 1.2f);
            string tip = TipText();
            Gfx.Text(g, Gfx.Elide(g, tip, Theme.BodyB, lr.Width - Theme.SF(32)), Theme.BodyB,
                Color.FromArgb(230, 224, 238, 250), lr.X + Theme.SF(16), lr.Y + Theme.SF(36));
            string sup1 = "Если что-то пойдёт не так — нажмите «ЖУРНАЛ» и покажите его поддержке.";
            Gfx.Text(g, Gfx.Elide(g, sup1, Theme.Mono, lr.Width - Theme.SF(32)), Theme.Mono, Pal.TextDim,
                lr.X + Theme.SF(16), lr.Y + Theme.SF(66));
            // In Ready with a screen summary, the panel shows it plus a refit link. The link's hit
            // width is its tracked width in logical units plus 8. The link's position is fixed per
            // layout rather than taken from lr.
            if (phase == Phase.Ready && screenInfo.Length > 0)
            {
                Gfx.Text(g, Gfx.Elide(g, screenInfo, Theme.MonoSm, lr.Width - Theme.SF(180)), Theme.MonoSm, Pal.CyanAlpha(220),
                    lr.X + Theme.SF(16), lr.Y + Theme.SF(90));
                float fx = wideMode ? 968 : 44;
                float fy = wideMode ? 258 : 552;
                RectangleF rf2 = R(fx, fy, Gfx.TrackedWidth(g, "ПОДОГНАТЬ ПОД ЭКРАН ЗАНОВО", Theme.MonoSm, 1f) / Theme.Scale + 8, 18);
                AddHit(Btn.FitScreen, rf2);
                Color lrRfClr = IsHot(Btn.FitScreen) ? Pal.Cyan : Pal.CyanAlpha(180);
                Gfx.TextTracked(g, "ПОДОГНАТЬ ПОД ЭКРАН ЗАНОВО", Theme.MonoSm, lrRfClr, Theme.SF(fx), Theme.SF(fy), 1f);
                if (IsHot(Btn.FitScreen))
                    using (Pen pn = new Pen(Pal.CyanAlpha(160), Math.Max(1f, Theme.SF(1))))
                        g.DrawLine(pn, Theme.SF(fx), Theme.SF(fy + 14),
                            Theme.SF(fx) + Gfx.TrackedWidth(g, "ПОДОГНАТЬ ПОД ЭКРАН ЗАНОВО", Theme.MonoSm, 1f),
                            Theme.SF(fy + 14));
            }
            else
            {
                Gfx.Text(g, "Новости и поддержка: t.me/playexample · сайт play.example/ro/", Theme.MonoSm, Pal.CyanAlpha(200),
                    lr.X + Theme.SF(16), lr.Y + Theme.SF(92));
            }
        }

        string TipText()
        {
            // The tip for the current phase. Boot, Checking and NotInstalled have no case of their
            // own and fall through to the default text.
            switch (phase)
            {
                case Phase.FoundClient:
                    return "Не будем качать 3,9 ГБ — используем найденную игру и докачаем только нужное.";
                case Phase.Downloading:
                    return "Можно свернуть окно: загрузка не прервётся, а при обрыве продолжится с того же места.";
                case Phase.Verifying:
                    return "Проверяем, что файлы целые. Это быстро.";
                case Phase.Extracting:
                    return "Распаковываем игру. Не выключайте компьютер.";
                case Phase.Configuring:
                case Phase.Finishing:
                    return "Почти готово — осталось настроить пару вещей.";
                case Phase.Ready:
                    return updateAvailable ? "Есть свежее обновление — нажмите «ОБНОВИТЬ», это быстро." :
                        "Заходите в игру! Если что-то смутит — «ПРОВЕРИТЬ ФАЙЛЫ».";
                case Phase.Error:
                    return "Если не помогло — напишите нам и приложите журнал: разберёмся вместе.";
                default:
                    return "Смотрим, что нового на сервере. Пара секунд.";
            }
        }

        // --- кнопки действий ----------------------------------------------

        void DrawButtons(Graphics g)
        {
            // The primary button always gets a hit. When it is disabled it is drawn dim, and
            // ExecuteClick ignores it through IsEnabledBtn.
            Btn play = Btn.Primary;
            string ptxt = PrimaryText();
            bool playOn = PrimaryEnabled();
            RectangleF rplay = R(LW - MARGIN - 248, 586, 248, 46);
            AddHit(play, rplay);
            if (playOn) DrawPrimary(g, rplay, ptxt, play);
            else DrawPrimaryDim(g, rplay, ptxt);

            // второстепенные кнопки слева
            float by = 592, bh = 34;
            // bx advances by each button's width plus a 12-unit gap. With no update the order is
            // check files at 28, update at 208, open folder at 336 and journal at 496. With an
            // update, a play button at 28 comes first and the update button is left out, so open
            // folder and journal land at the same places.
            float bx = 28;
            RectangleF rb;
            // The found-client phase has its own button row and returns early, so the check-files
            // and update buttons are never drawn there.
            if (phase == Phase.FoundClient)
            {
                rb = R(bx, by, 196, bh); AddHit(Btn.DownloadFresh, rb);
                DrawGhost(g, rb, "СКАЧАТЬ НАШУ ИГРУ", Btn.DownloadFresh, busy); bx += 196 + 12;
                rb = R(bx, by, 150, bh); AddHit(Btn.Browse, rb);
                DrawGhost(g, rb, "ВЫБРАТЬ ПАПКУ", Btn.Browse, busy); bx += 150 + 12;
                rb = R(bx, by, 148, bh); AddHit(Btn.OpenFolder, rb);
                DrawGhost(g, rb, "ОТКРЫТЬ ПАПКУ", Btn.OpenFolder, false); bx += 148 + 12;
                rb = R(bx, by, 132, bh); AddHit(Btn.OpenLog, rb);
                DrawGhost(g, rb, "ЖУРНАЛ", Btn.OpenLog, false);
                return;
            }
            if (updateAvailable)
            {
                rb = R(bx, by, 116, bh); AddHit(Btn.Play, rb);
                DrawGhost(g, rb, "ИГРАТЬ", Btn.Play, busy); bx += 116 + 12;
            }
            rb = R(bx, by, 168, bh); AddHit(Btn.CheckFiles, rb);
            DrawGhost(g, rb, "ПРОВЕРИТЬ ФАЙЛЫ", Btn.CheckFiles, busy || !installed); bx += 168 + 12;
            if (!updateAvailable)
            {
                rb = R(bx, by, 116, bh); AddHit(Btn.Update, rb);
                DrawGhost(g, rb, "ОБНОВИТЬ", Btn.Update, busy || !installed); bx += 116 + 12;
            }
            rb = R(bx, by, 148, bh); AddHit(Btn.OpenFolder, rb);
            DrawGhost(g, rb, "ОТКРЫТЬ ПАПКУ", Btn.OpenFolder, false); bx += 148 + 12;
            rb = R(bx, by, 132, bh); AddHit(Btn.OpenLog, rb);
            DrawGhost(g, rb, "ЖУРНАЛ", Btn.OpenLog, false);
        }

        void DrawFooter(Graphics g)
        {
            // ссылки слева, версия справа
            float fy = 660;
            float fx = 28;
            // Each link call returns the logical x just after its text, and the next link starts a
            // fixed gap further on.
            fx = DrawLink(g, fx, fy, "САЙТ", Btn.Site) + Theme.SF(22);
            fx = DrawLink(g, fx, fy, "ЛИЧНЫЙ КАБИНЕТ", Btn.Cabinet) + Theme.SF(22);
            fx = DrawLink(g, fx, fy, "TELEGRAM", Btn.Telegram);
            string ver = "v" + Program.Version + " · сборка 25.11.2026 · PLAY.EXAMPLE";
            Gfx.TextRight(g, ver, Theme.MonoSm, Pal.TextFaint, Theme.SF(LW - MARGIN), Theme.SF(fy));
        }

        /// <summary>ссылка с подчёркиванием при наведении; возвращает x следующей (лог. px)</summary>
        float DrawLink(Graphics g, float x, float y, string text, Btn id)
        {
            // The tracked width is measured in pixels and divided by Scale to get logical units.
            // The hit box adds 2 units on each side and spans 18 units of height.
            float tw = Gfx.TrackedWidth(g, text, Theme.MonoSm, 1.1f);
            float lw = tw / Theme.Scale;
            RectangleF r = R(x - 2, y - 4, lw + 4, 18);
            AddHit(id, r);
            Color tc = IsHot(id) ? Pal.Cyan : Color.FromArgb(140, 0, 229, 255);
            Gfx.TextTracked(g, text, Theme.MonoSm, tc, Theme.SF(x), Theme.SF(y), 1.1f);
            if (IsHot(id))
                using (Pen pn = new Pen(Color.FromArgb(140, 0, 229, 255), Math.Max(1f, Theme.SF(1))))
                    g.DrawLine(pn, Theme.SF(x), Theme.SF(y + 14), Theme.SF(x) + tw, Theme.SF(y + 14));
            return x + lw;
        }

        // ---- плашка самообновления -----------------------------------------

        void DrawLauncherUpdateBanner(Graphics g)
        {
            string txt = "ОБНОВИТЬ ЛАУНЧЕР " + launcherNewVersion;
            // The banner is as wide as its tracked text plus 30 units, right-aligned to the margin
            // at logical y 80, the same row as the status chip, so it covers the chip row's right
            // side.
            float bw = Gfx.TrackedWidth(g, txt, Theme.MonoSm, 1f) / Theme.Scale + 30;
            RectangleF r = R(LW - MARGIN - bw, 80, bw, 28);
            AddHit(Btn.LauncherUpdate, r);
            bool hot = IsHot(Btn.LauncherUpdate);
            Gfx.FillRound(g, r, Theme.SF(14), Color.FromArgb(hot ? 220 : 170, 0, 229, 255));
            Gfx.TextTracked(g, txt, Theme.MonoSm, Color.FromArgb(230, 4, 8, 18),
                r.X + Theme.SF(15), r.Y + Theme.SF(9), 1f);
        }

        // ====================================================================
        // Примитивы панели и кнопок
        // ====================================================================

        void DrawCard(Graphics g, RectangleF r)
        {
            Gfx.FillRound(g, r, Theme.SF(10), Color.FromArgb(232, 9, 12, 22));
            Gfx.StrokeRound(g, r, Theme.SF(10), Color.FromArgb(30, 0, 229, 255), Math.Max(1f, Theme.SF(1)));
        }

        // главная кнопка: свечение, вертикальный градиент, вдавливание на 1 лог. px
        void DrawPrimary(Graphics g, RectangleF r, string text, Btn id)
        {
            // When pressed, the button shifts down by one scaled unit. Hovering brightens both the
            // gradient and the glow. The text is centred using its tracked width at 2-pixel
            // tracking and nudged up by one unit.
            bool hot = IsHot(id), dn = IsDown(id);
            RectangleF f = dn ? new RectangleF(r.X, r.Y + Theme.SF(1), r.Width, r.Height) : r;
            Gfx.GlowRound(g, f, Theme.SF(6), hot ? Pal.Cyan : Color.FromArgb(80, 0, 229, 255),
                hot ? 5 : 4, hot ? Theme.SF(2.4f) : Theme.SF(1.7f));
            using (LinearGradientBrush b = new LinearGradientBrush(f,
                hot ? Color.FromArgb(160, 248, 255) : Pal.Cyan,
                hot ? Pal.Cyan : Color.FromArgb(0, 190, 220), LinearGradientMode.Vertical))
            { Gfx.FillRound(g, f, Theme.SF(6), b); }
            Gfx.TextTracked(g, text, Theme.Mono, Color.FromArgb(240, 3, 7, 16),
                f.X + (f.Width - Gfx.TrackedWidth(g, text, Theme.Mono, 2f)) / 2f,
                f.Y + (f.Height - Gfx.Measure(g, text, Theme.Mono).Height) / 2f - Theme.SF(1), 2f);
        }

        void DrawPrimaryDim(Graphics g, RectangleF r, string text)
        {
            Gfx.FillRound(g, r, Theme.SF(6), Color.FromArgb(200, 16, 24, 38));
            Gfx.StrokeRound(g, r, Theme.SF(6), Color.FromArgb(40, 0, 229, 255), Math.Max(1f, Theme.SF(1)));
            Gfx.TextCenter(g, text, Theme.Mono, Color.FromArgb(120, 160, 180, 200), r);
        }

        void DrawPrimarySmall(Graphics g, RectangleF r, string text, Btn id, bool enabled)
        {
            // The disabled small primary button reuses the dim style, so it has no hover or glow.
            if (!enabled) { DrawPrimaryDim(g, r, text); return; }
            bool hot = IsHot(id);
            if (hot) Gfx.GlowRound(g, r, Theme.SF(6), Pal.Cyan, 4, Theme.SF(2));
            using (LinearGradientBrush b = new LinearGradientBrush(r,
                hot ? Color.FromArgb(160, 248, 255) : Pal.Cyan,
                hot ? Pal.Cyan : Color.FromArgb(0, 190, 220), LinearGradientMode.Vertical))
            { Gfx.FillRound(g, r, Theme.SF(6), b); }
            Gfx.TextCenter(g, text, Theme.Mono, Color.FromArgb(240, 3, 7, 16), r);
        }

        void DrawGhost(Graphics g, RectangleF r, string text, Btn id, bool disabled)
        {
            bool hot = IsHot(id);
            // A disabled ghost button is drawn muted and returns before any hover styling, so it
            // never lights up under the cursor.
            if (disabled)
            {
                Gfx.FillRound(g, r, Theme.SF(6), Color.FromArgb(120, 9, 12, 20));
                Gfx.StrokeRound(g, r, Theme.SF(6), Color.FromArgb(22, 0, 229, 255), Math.Max(1f, Theme.SF(1)));
                Gfx.TextCenter(g, text, Theme.MonoSm, Color.FromArgb(90, 140, 160, 180), r);
                return;
            }
            Gfx.FillRound(g, r, Theme.SF(6), Color.FromArgb(hot ? 40 : 14, 0, 229, 255));
            Gfx.StrokeRound(g, r, Theme.SF(6), hot ? Pal.Cyan : Color.FromArgb(48, 0, 229, 255), Math.Max(1f, Theme.SF(1)));
            if (hot) Gfx.GlowRound(g, r, Theme.SF(6), Pal.Cyan, 3, Theme.SF(1.6f));
            Gfx.TextCenter(g, text, Theme.MonoSm, hot ? Pal.Cyan : Color.FromArgb(200, 176, 198, 216), r);
        }

        // перенос по словам, не больше maxLines строк
        List<string> Wrap(Graphics g, string text, Font font, float maxWidth, int maxLines)
        {
            // Greedy word wrap. A word joins the current line while the measured line still fits,
            // and a line's first word is always taken even if it is too wide. When the line count
            // reaches maxLines − 1 the loop stops, so the last line holds just the word that
            // overflowed and the rest is dropped. With maxLines 2 and room for two words, "aa bb
            // cc dd" gives ["aa bb", "cc"].
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            string[] words = text.Split(' ');
            string cur = "";
            foreach (string w in words)
            {
                string probe = cur.Length == 0 ? w : cur + " " + w;
                if (Gfx.Measure(g, probe, font).Width <= maxWidth || cur.Length == 0)
                    cur = probe;
                else
                {
                    lines.Add(cur);
                    cur = w;
                    if (lines.Count == maxLines - 1) break;
                }
            }
            if (cur.Length > 0 && lines.Count < maxLines) lines.Add(cur);
            return lines;
        }

        // хит-тест экранных точек — по обратному порядку отрисовки (верхние в списке — выше)
        Hit FindHit(Point p)
        {
            PointF pt = new PointF(p.X, p.Y);
            // Scans from the end, so the element drawn last wins where rectangles overlap, such as
            // a button drawn on top of its card.
            for (int i = hits.Count - 1; i >= 0; i--)
                if (hits[i].Rect.Contains(pt)) return hits[i];
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Hit h = FindHit(e.Location);
            // After any repaint the hit under the cursor is a new object, so this test usually
            // passes on the next move. The cost is an extra Invalidate, and the hand cursor is
            // shown over disabled elements too.
            if (!ReferenceEquals(h, hover))
            {
                hover = h;
                Cursor = h != null ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = null;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button counts. A press on a hit only records it for OnMouseUp. A press
            // elsewhere in the top strip (up to logical 62, measured in client pixels) starts a
            // window drag.
            if (e.Button != MouseButtons.Left) return;
            Hit h = FindHit(e.Location);
            if (h != null) { pressed = h; Invalidate(); return; }
            // свободная область заголовка — перетаскивание окна
            if (e.Y <= Theme.S(62))
            {
                // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows run
                // its own move loop, as it would for a normal caption bar.
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 2, 0);   // WM_NCLBUTTONDOWN, HTCAPTION
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            Hit h = FindHit(e.Location);
            // The press is cleared before the click runs, so the repaint no longer shows the
            // button pressed. A click needs the release over a hit with the same Id as the press,
            // so dragging off a button cancels it.
            Hit pr = pressed;
            pressed = null;
            Invalidate();
            if (h != null && pr != null && h.Id == pr.Id) ExecuteClick(h.Id);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // While a job runs, Escape cancels it instead of closing. When idle it closes the
            // window.
            if (e.KeyCode == Keys.Escape)
            {
                if (busy) CancelWork(); else Close();
                return;
            }
            // Enter and Space act like the primary button whenever it is enabled.
            if ((e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) && !busy && PrimaryEnabled())
                ExecuteClick(Btn.Primary);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A minimised window is skipped, so the layout and background are not rebuilt for a
            // zero-sized client area. Offsets come first because they may change Theme.Scale,
            // which the background and the region then use.
            if (WindowState == FormWindowState.Minimized) return;
            UpdateOffsets();
            RenderBackground();
            ApplyRoundRegion();
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            // The size is saved only when it came from the user. --size, a missing config and
            // closing all skip saving, and so do maximised and minimised states, so only the
            // normal size is restored on the next start.
            if (opt.SizeW > 0 || cfg == null || closing) return;
            if (WindowState == FormWindowState.Normal)
            {
                cfg.WindowW = ClientSize.Width;
                cfg.WindowH = ClientSize.Height;
                cfg.Save();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            closing = true;
            base.OnFormClosing(e);
        }

        // WM_NCHITTEST: края окна без рамки работают как рамка изменения размера
        protected override void WndProc(ref Message m)
        {
            // Lets Windows compute the hit code first and only changes HTCLIENT answers near the
            // edges into resize codes. The grip band is the larger of 6 px and 8 scaled units.
            // lParam holds signed 16-bit screen coordinates, hence the short casts, which keep
            // monitors left of or above the primary one working. Corners are tested before edges,
            // so a point in two bands gets the diagonal code.
            if (m.Msg == 0x84 && !closing)
            {
                base.WndProc(ref m);
                if ((int)m.Result == 1)   // HTCLIENT
                {
                    long lp = m.LParam.ToInt64();
                    Point pt = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                    int grip = Math.Max(6, Theme.S(8));
                    bool left = pt.X <= grip;
                    bool right = pt.X >= ClientSize.Width - grip;
                    bool top = pt.Y <= grip;
                    bool bottom = pt.Y >= ClientSize.Height - grip;
                    if (top && left) { m.Result = (IntPtr)13; return; }        // HTTOPLEFT
                    if (top && right) { m.Result = (IntPtr)14; return; }       // HTTOPRIGHT
                    if (bottom && left) { m.Result = (IntPtr)16; return; }     // HTBOTTOMLEFT
                    if (bottom && right) { m.Result = (IntPtr)17; return; }    // HTBOTTOMRIGHT
                    if (left) { m.Result = (IntPtr)10; return; }               // HTLEFT
                    if (right) { m.Result = (IntPtr)11; return; }              // HTRIGHT
                    if (top) { m.Result = (IntPtr)12; return; }                // HTTOP
                    if (bottom) m.Result = (IntPtr)15;                          // HTBOTTOM
                }
                return;
            }
            base.WndProc(ref m);
        }

        // ====================================================================
        // Состояние и действия
        // ====================================================================

        // ---- смена фазы и сообщения (из фоновых потоков — через Ui) -------

        void SetPhase(Phase p) { Ui(() => { phase = p; Invalidate(); }); }

        /// <summary>
        /// Both texts are posted in one action, so a paint never shows a new status next to an old
        /// detail.
        /// </summary>
        void SetOp(string status, string detail)
        {
            Ui(() => {
                opStatus = status;
                opDetail = detail;
                Invalidate();
            });
        }

        /// <summary>
        /// Switches to the error state in a single UI-thread step. It stores the texts, the retry
        /// action (null dims «ПОВТОРИТЬ») and whether «ПОЧИНИТЬ» is offered, and clears busy,
        /// opBusy and cts so the buttons work again. It doesn't cancel cts, it only drops the
        /// reference.
        /// </summary>
        void ShowError(string text, string hint, Action retry, bool repair)
        {
            Ui(() => {
                errorText = text;
                errorHint = hint;
                retryAction = retry;
                errorRepair = repair;
                retryEnabled = retry != null;
                phase = Phase.Error;
                busy = false;
                opBusy = false;
                cts = null;
                Invalidate();
            });
        }

        /// <summary>
        /// Clears only the error texts and the retry settings and leaves phase alone. Each caller
        /// sets its own phase right after.
        /// </summary>
        void ClearError()
        {
            Ui(() => {
                errorText = errorHint = "";
                errorRepair = false;
                retryAction = null;
                retryEnabled = true;
                Invalidate();
            });
        }

        // ---- загрузка данных при старте -----------------------------------

        void StartBoot()
        {
            // Writes the form fields directly, so it expects the UI thread, which is where its
            // callers run it (clicks, ApplyBoot, retry). The busy guard stops a second boot while
            // one is in flight.
            if (busy) return;
            busy = true;
            phase = Phase.Checking;
            opStatus = "Проверяем сервер…";
            opDetail = "";
            opPercent = 0;
            opShowPercent = false;
            opMarquee = true;
            opBusy = false;
            Invalidate();
            Log.Info("=== проверка сервера и обновлений ===");

            // The worker gathers everything into locals and writes no form fields until the final
            // Ui call, so the UI keeps showing the marquee meanwhile. Each step has its own try,
            // so one failure doesn't stop the others.
            Task.Run(() =>
            {
                // 1) download.json — текущая версия игры, размер и sha архива
                Releases rel = null;
                string relErr = null;
                try
                {
                    // A 20 s fetch. A response without the client entry counts as an error like a
                    // network failure does, and ApplyBoot later shows it with a retry.
                    rel = Remote.FetchReleases(opt.Source, 20000);
                    Log.Info("download.json: файлов " + rel.Files.Count +
                        ", обновлён " + (rel.Updated == DateTime.MinValue ? "?" : Fmt.Date(rel.Updated)));
                    ReleaseFile cf = rel.Client;
                    if (cf == null) relErr = "В download.json нет файла pelnovio-client.7z.";
                    else Log.Info("клиент: " + Fmt.Size(cf.Bytes) + " sha " + Fmt.ShortHash(cf.Sha256, 8, 8));
                }
                catch (Exception e) { relErr = Http.Describe(e); Log.Error("download.json: " + e.Message); }

                // 2) manifest.json — компоненты и версия лаунчера (без него — без обновлений компонентов)
                LauncherManifest man = null;
                try
                {
                    // A failed manifest is only a warning. Boot continues with man null, which
                    // turns off component updates and limits adoption and repair.
                    man = Remote.FetchManifest(opt.ManifestUrl, 20000);
                    Log.Info("manifest.json: лаунчер " + (man.Launcher != null ? man.Launcher.Version : "?") +
                        ", компонентов " + man.Components.Count);
                }
                catch (Exception e) { Log.Warn("manifest.json: " + e.Message + " (обновления компонентов недоступны)"); }

                // 3) счётчик игроков (необяз.)
                ServerStatus st = null;
                if (!opt.Offline)
                {
                    // The status fetch is optional. Any failure leaves st null, which UpdateChip
                    // shows as «нет данных».
                    try { st = Remote.FetchStatus(opt.StatusUrl, 8000); } catch { }
                }

                // 4) поиск установленного клиента (не при --skip-scan)
                List<ClientCandidate> found = null;
                // The disk scan runs only when the chosen folder has no installed client and
                // --skip-scan is not set. compSum is the total size of all manifest components,
                // and zero is the release archive size (or 0 when unknown). Both are passed to the
                // candidate evaluation.
                bool already = Installer.IsInstalled(installDir);
                if (!already && !opt.SkipScan)
                {
                    try
                    {
                        long compSum = 0;
                        if (man != null) foreach (ComponentInfo ci in man.Components) compSum += ci.Bytes;
                        long zero = rel != null && rel.Client != null ? rel.Client.Bytes : 0;
                        // With --client, only that one folder is evaluated, and a folder without
                        // the game executable yields an empty list instead of a scan.
                        if (!string.IsNullOrEmpty(opt.ClientDir))
                        {
                            found = new List<ClientCandidate>();
                            string dir = ClientFinder.Normalize(opt.ClientDir);
                            string exe = ClientFinder.FindExe(dir);
                            if (exe != null)
                            {
                                ClientCandidate cc = ClientFinder.Evaluate(dir, exe, man, zero, compSum);
                                cc.Source = "параметр --client";
                                found.Add(cc);
                                Log.Info("--client: " + dir + " — " + cc.VerdictShort + " (" + cc.VerdictText + ")");
                            }
                            else Log.Warn("--client: в " + dir + " нет Ragnarok.exe");
                        }
                        else
                        {
                            Log.Info("=== поиск установленного клиента Ragnarok Online ===");
                            found = ClientFinder.Scan(installDir, man, zero, compSum, m => Log.Info(m), CancellationToken.None, 7000);
                        }
                    }
                    catch (Exception e) { Log.Warn("поиск существующего клиента: " + e.Message); }
                }

                // 5) сервер игры — tcp:6900
                bool serverOk = true;
                if (!opt.Offline)
                {
                    // A 2.5 s TCP connect to the game port. Offline mode skips it, and serverOk
                    // stays true.
                    serverOk = Http.TcpCheck("play.example", 6900, 2500);
                    Log.Info("сервер play.example:" + 6900 + (serverOk ? " доступен" : " НЕ ОТВЕЧАЕТ"));
                }

                // Everything collected is handed to ApplyBoot in one UI-thread call, so the screen
                // changes from checking to the result in a single step.
                Ui(() => ApplyBoot(rel, relErr, man, st, serverOk, found));
            });
        }

        /// <summary>
        /// Applies the boot results in a fixed order: chip and server state, the launcher-update
        /// flag, client update detection, an early error return if download.json failed, the choice
        /// of a found client, the main phase, the optional automatic actions and finally the server
        /// warning.
        /// </summary>
        void ApplyBoot(Releases rel, string relErr, LauncherManifest man, ServerStatus st,
                       bool serverOk, List<ClientCandidate> found)
        {
            serverReachable = serverOk;
            busy = false;
            releases = rel;
            manifest = man;
            installDir = Installer.GuessDir(installDir, null);    // с защитой от системных папок
            installed = Installer.IsInstalled(installDir);
            UpdateChip(st);
            // A failed TCP probe overrides whatever the status fetch put in the chip, because the
            // probe checks the game port itself.
            if (!serverOk)
            {
                chipKind = 3; chipText = "СЕРВЕР НЕ ОТВЕЧАЕТ"; chipHasTime = false;
            }

            // строка «размер игры» над блоком прогресса
            if (rel != null && rel.Client != null)
                releaseInfo = "игра " + Fmt.SizeGb(rel.Client.Bytes) + " ГБ";

            // есть новая версия лаунчера?
            launcherUpdate = man != null && man.Launcher != null &&
                Updater.IsNewer(man.Launcher.Version, Program.Version);
            // When the manifest names a newer launcher version, launcherUpdate is set, and OnPaint
            // then draws the update banner in the chip row.
            if (launcherUpdate)
            {
                launcherNewVersion = man.Launcher.Version;
                Log.Info("доступно обновление лаунчера: " + launcherNewVersion);
            }

            // обновления клиента (только если игра уже стоит у пользователя)
            updateAvailable = false;
            updateFull = false;
            updateSummary = "";
            // Update detection for an installed client. If the client sha recorded locally exists
            // and differs from the release sha, a full reinstall is needed. Otherwise, with a
            // manifest, components are compared. An empty local sha never triggers the
            // full-reinstall branch.
            if (installed)
            {
                Dictionary<string, object> localMf = Installer.LoadManifest(installDir);
                string localSha = Installer.ManifestClientSha(localMf);
                if (rel != null && rel.Client != null && !string.IsNullOrEmpty(localSha) &&
                    !string.Equals(localSha, rel.Client.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    updateAvailable = true;
                    updateFull = true;
                    updateSummary = "Игра на сервере обновилась — скачаем заново (~" + Fmt.SizeGb(rel.Client.Bytes) + " ГБ).";
                    Log.Info("обновление клиента: текущий sha " + Fmt.ShortHash(localSha, 8, 8) +
                        " ≠ " + Fmt.ShortHash(rel.Client.Sha256, 8, 8));
                }
                else if (man != null && man.Components.Count > 0)
                {
                    long bytes;
                    // bytes receives the total manifest size of the changed components, which goes
                    // into the update summary.
                    List<string> changed = ComponentsToUpdate(localMf, out bytes);
                    if (changed.Count > 0)
                    {
                        updateAvailable = true;
                        updateFull = false;
                        updateSummary = "Есть обновление (" + Fmt.Size(bytes) + ") — скачаем только нужное.";
                        Log.Info("обновление компонентов: " + string.Join(", ", changed.ToArray()) + ", " + Fmt.Size(bytes));
                    }
                }
            }

            // нет связи с сайтом — показываем ошибку с кнопкой «Повторить» (не тащим дальше)
            if (relErr != null)
            {
                // Returns before the phase logic, so the error panel replaces the usual screen.
                // For an installed client, PrimaryText still reads «ИГРАТЬ» and DoPrimary starts
                // the game.
                Log.Error("Не удалось получить данные с сервера: " + relErr);
                ShowError("Не удалось получить данные с сайта игры: " + relErr + ".",
                    installed ? "Играть можно — игра уже стоит. «ПОВТОРИТЬ» — проверить обновления заново." :
                        "Проверьте интернет и нажмите «ПОВТОРИТЬ».", StartBoot, false);
                return;
            }

            // существующий клиент — первый подходящий для адаптации
            candidates = found;
            foundClient = null;
            if (!installed && found != null)
            {
                // Takes the first candidate, in the order the scan returned them, whose verdict is
                // above 0. Candidates with verdict 0 are only logged.
                foreach (ClientCandidate c in found)
                    if (c.Verdict > 0) { foundClient = c; break; }
                if (foundClient != null)
                    Log.Info("предлагаем адаптацию найденного клиента: " + foundClient.Dir + " (" + foundClient.VerdictShort +
                        ", экономия " + Fmt.Size(foundClient.SavingsBytes) + ")");
                else if (found.Count > 0)
                    Log.Info("найденные клиенты не подходят для адаптации: " + found[0].Dir + " — " + found[0].VerdictText);
            }

            // основная фаза
            if (installed)
            {
                // Installed clients go straight to Ready. ApplyScreenFit(false) respects screen
                // settings the user has changed since the last fit.
                phase = Phase.Ready;
                opStatus = updateAvailable ? "Есть обновление игры" : "Игра установлена и готова";
                opDetail = updateAvailable ? updateSummary : "все файлы на месте · папка " + installDir;
                opPercent = 100; opShowPercent = true; opPercentText = "100%"; opMarquee = false;
                opBusy = false;
                Log.Info("клиент установлен: " + installDir);
                // автонастройка экрана — без перетирания настроек пользователя
                ApplyScreenFit(false);
            }
            else if (foundClient != null)
            {
                phase = Phase.FoundClient;
                opStatus = "Нашли Ragnarok Online";
                opDetail = foundClient.Dir;
                opPercent = 0; opShowPercent = false; opMarquee = false; opBusy = false;
                Log.Info("клиент не установлен, но найден на ПК: " + foundClient.Dir);
            }
            else
            {
                phase = Phase.NotInstalled;
                opStatus = "Всё готово к установке";
                // Needed space is the archive size × 2 + 512 MiB, so a 4 GiB archive needs about
                // 8.5 GiB. A negative free value means unknown and is left out of the text. The
                // install repeats this check later on fresher data.
                long free = opt.FreeBytesOverride >= 0 ? opt.FreeBytesOverride : Installer.FreeBytes(installDir);
                long need = rel != null && rel.Client != null ? rel.Client.Bytes * 2 + 512L * 1024 * 1024 : 0;
                opDetail = "папка " + installDir + (free >= 0 ? " · свободно " + Fmt.SizeGb(free) + " ГБ" : "") +
                    (need > 0 ? " · нужно ~" + Fmt.SizeGb(need) + " ГБ" : "");
                opPercent = 0; opShowPercent = true; opPercentText = "0%"; opMarquee = false; opBusy = false;
                Log.Info("клиент не установлен, папка: " + installDir);
            }

            // The periodic status refresh starts after the first successful-enough boot and is
            // never duplicated.
            if (statusTimer == null && !opt.Offline) StartStatusTimer();
            Invalidate();

            // --auto-install / --use-existing: без участия пользователя
            if (opt.AutoInstall && !installed && releases != null && releases.Client != null)
            { Log.Info("режим --auto: стартуем установку"); StartInstall(false); }
            else if (opt.UseExisting && !installed && foundClient != null)
            { Log.Info("режим --use-existing: адаптируем найденный клиент"); StartAdopt(foundClient); }

            // нет связи с сервером игры — честное предупреждение
            if (!serverOk)
            {
                // Shown last, so this warning replaces whatever phase was chosen above with the
                // error panel, and «ПОВТОРИТЬ» runs the whole boot again.
                Log.Warn("сервер play.example:" + 6900 + " не отвечает — показываем предупреждение");
                ShowError("Сервер игры сейчас недоступен",
                    "play.example:" + 6900 + " не отвечает — возможно, идут техработы. Игру установить можно, а вход будет доступен, когда сервер вернётся.",
                    StartBoot, false);
            }
        }

        /// <summary>компоненты, у которых sha на диске не совпадает с манифестом</summary>
        List<string> ComponentsToUpdate(Dictionary<string, object> localManifest, out long totalBytes)
        {
            // A component counts as changed when its target file is missing, when its recorded sha
            // differs, or, with no recorded sha, when a fresh hash of the file differs. A failed
            // hash also counts as changed. totalBytes adds up the manifest sizes of changed
            // components, and a null manifest yields an empty list.
            List<string> changed = new List<string>();
            totalBytes = 0;
            if (manifest == null) return changed;
            foreach (ComponentInfo c in manifest.Components)
            {
                string path = Path.Combine(installDir, c.Target);
                string local = Installer.ManifestComponentSha(localManifest, c.Name);
                bool diff = false;
                if (!File.Exists(path)) diff = true;
                else if (!string.IsNullOrEmpty(local)) diff = !string.Equals(local, c.Sha256, StringComparison.OrdinalIgnoreCase);
                else
                {
                    // в манифесте нет суммы — считаем реальный sha
                    try
                    {
                        string h = Hasher.Sha256(path, null, CancellationToken.None);
                        diff = !string.Equals(h, c.Sha256, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { diff = true; }
                }
                if (diff) { changed.Add(c.Name); totalBytes += c.Bytes; }
            }
            return changed;
        }

        // ---- чип статуса / таймер --------------------------------------

        void UpdateChip(ServerStatus st)
        {
            // Maps the status to the chip. Invalid or missing data gives kind 2 «НЕТ ДАННЫХ» with
            // no time. Online gives kind 1 with the player count. Any of login/char/map up gives
            // kind 2 «ЧАСТИЧНО». Everything else gives kind 3 «ОФЛАЙН».
            status = st;
            onlinePlayers = st != null ? st.Players : 0;
            if (st == null || !st.Valid) { chipKind = 2; chipText = "СЕРВЕР · НЕТ ДАННЫХ"; chipHasTime = false; return; }
            chipHasTime = true;
            // A status without an update time shows the current local time instead.
            DateTime t = st.Updated == DateTime.MinValue ? DateTime.Now : st.Updated.ToLocalTime();
            chipUpdated = Fmt.Clock(t);
            string players = Fmt.Num(st.Players) + " " + PlayersWord(st.Players);
            if (st.Online) { chipKind = 1; chipText = "СЕРВЕР ОНЛАЙН · " + players; }
            else if (st.Login || st.Char || st.Map) { chipKind = 2; chipText = "СЕРВЕР ЧАСТИЧНО · " + players; }
            else { chipKind = 3; chipText = "СЕРВЕР ОФЛАЙН"; }
        }

        static string PlayersWord(int n)
        {
            // Russian plural agreement by the last digits: 1, 21 or 101 → ИГРОК; 2–4 or 22–24 →
            // ИГРОКА; 0, 5–20 and 111–114 → ИГРОКОВ. The mod100 check is what sends 11–14 to the
            // last form.
            int mod10 = n % 10, mod100 = n % 100;
            if (mod10 == 1 && mod100 != 11) return "ИГРОК";
            if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return "ИГРОКА";
            return "ИГРОКОВ";
        }

        void StartStatusTimer()
        {
            // A WinForms timer ticks on the UI thread every 30 s. Each tick only starts
            // RefreshStatus, which does the network call on a worker.
            statusTimer = new Timer();
            statusTimer.Interval = 30000;
            statusTimer.Tick += delegate { RefreshStatus(); };
            statusTimer.Start();
        }

        void RefreshStatus()
        {
            if (opt.Offline) return;
            Task.Run(() =>
            {
                ServerStatus st = null;
                try { st = Remote.FetchStatus(opt.StatusUrl, 8000); } catch { }
                // Failed or invalid results are dropped, so the chip keeps its last good state
                // instead of flickering to «нет данных».
                if (st == null || !st.Valid) return;
                Ui(() => { UpdateChip(st); Invalidate(); });
            });
        }

        // ---- доступность/текст кнопок ------------------------------------

        string PrimaryText()
        {
            // While busy the caption is always «СЕКУНДУ…». In the error phase it depends on
            // whether a client is installed, matching DoPrimary's choice.
            if (busy) return "СЕКУНДУ…";
            switch (phase)
            {
                case Phase.NotInstalled: return installed ? "ВОССТАНОВИТЬ ИГРУ" : "УСТАНОВИТЬ ИГРУ";
                case Phase.FoundClient: return "ИСПОЛЬЗОВАТЬ ЭТУ ИГРУ";
                case Phase.Ready:
                    if (updateAvailable) return updateFull ? "ПЕРЕУСТАНОВИТЬ" : "ОБНОВИТЬ";
                    return "ИГРАТЬ";
                case Phase.Error: return installed ? "ИГРАТЬ" : "УСТАНОВИТЬ";
                default: return "СЕКУНДУ…";
            }
        }

        bool PrimaryEnabled()
        {
            // Disabled while any job runs and during the boot check. Every other phase, including
            // Error, allows the primary action.
            if (busy) return false;
            if (phase == Phase.Boot || phase == Phase.Checking) return false;
            return true;
        }

        bool IsEnabledBtn(Btn id)
        {
            // One rule for both hover highlighting and ExecuteClick. An Id with no case here is
            // disabled. Cancel is the only button enabled just while busy.
            switch (id)
            {
                case Btn.Close: case Btn.OpenFolder: case Btn.OpenLog: case Btn.Site: case Btn.Cabinet:
                case Btn.Telegram:
                case Btn.LauncherUpdate:
                case Btn.Maximize:
                case Btn.Minimize:
                    return true;
                case Btn.FitScreen:
                    return !busy && installed;
                case Btn.Browse: case Btn.Shortcut:
                case Btn.Repair:
                    return !busy;
                case Btn.Primary: case Btn.UseExisting: case Btn.DownloadFresh:
                    return PrimaryEnabled();
                case Btn.Play: case Btn.Update:
                    return !busy && installed;
                case Btn.CheckFiles:
                    return !busy && installed;
                case Btn.Retry:
                    return retryEnabled && !busy;
                case Btn.Cancel: return busy;
                default: return false;
            }
        }

        // ---- обработка кликов ---------------------------------------------

        void ExecuteClick(Btn id)
        {
            // Every click passes this check, so a dim button that is still hit-tested, such as
            // browse while busy, does nothing.
            if (!IsEnabledBtn(id)) return;
            Log.Debug("клик: " + id);
            switch (id)
            {
                case Btn.Close:
                    // Closing while a job runs signals cancellation first, then closes without
                    // waiting for the worker to stop.
                    if (busy) CancelWork();
                    Close();
                    break;
                case Btn.Minimize:
                    WindowState = FormWindowState.Minimized;
                    break;
                case Btn.Maximize:
                    WindowState = WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case Btn.FitScreen: ApplyScreenFit(true); break;

                case Btn.Browse: ChooseFolder(); break;
                case Btn.Shortcut:
                    cfg.CreateShortcut = !cfg.CreateShortcut;
                    cfg.Save();
                    Invalidate();
                    break;

                case Btn.Primary: DoPrimary(); break;
                case Btn.UseExisting:
                    if (foundClient != null) StartAdopt(foundClient);
                    break;
                case Btn.DownloadFresh:
                    // Clearing foundClient makes a later cancellation or failure fall back to the
                    // normal not-installed screen instead of offering the found client again.
                    foundClient = null;             // вернуть обычную установку
                    StartInstall(false);
                    break;
                case Btn.Play: StartPlay(); break;
                case Btn.CheckFiles: StartCheck(); break;
                case Btn.Update: StartUpdateFlow(); break;

                case Btn.OpenFolder:
                    // In the found-client phase, «ОТКРЫТЬ ПАПКУ» opens the found game's folder.
                    // Otherwise it opens the install folder.
                    OpenPath(phase == Phase.FoundClient && foundClient != null ? foundClient.Dir : installDir);
                    break;
                case Btn.OpenLog: OpenPath(Log.Path); break;

                case Btn.Retry:
                    if (retryAction != null) retryAction();
                    break;
                case Btn.Repair: StartRepairFlow(); break;
                case Btn.Cancel: CancelWork(); break;

                case Btn.Site: OpenUrl("https://play.example/ro/"); break;
                case Btn.Cabinet: OpenUrl("https://play.example/cabinet/"); break;
                case Btn.Telegram: OpenUrl(TelegramUrl); break;

                case Btn.LauncherUpdate: StartSelfUpdate(); break;
            }
        }

        /// <summary>главная кнопка — действие по текущей фазе</summary>
        void DoPrimary()
        {
            // Runs the action that matches the caption PrimaryText shows. A Ready client with an
            // update chooses between a full reinstall and a component update using updateFull.
            switch (phase)
            {
                case Phase.NotInstalled: StartInstall(false); break;
                case Phase.FoundClient:
                    if (foundClient != null) StartAdopt(foundClient);
                    else StartInstall(false);
                    break;
                case Phase.Ready:
                    if (updateAvailable)
                    {
                        if (updateFull) StartInstall(true); else StartComponentUpdate();
                    }
                    else StartPlay();
                    break;
                case Phase.Error: if (installed) StartPlay(); else StartInstall(false); break;
            }
        }

        void StartUpdateFlow()
        {
            if (busy) return;
            Log.Info("ручная проверка обновлений");
            // A manual check turns retry back on and runs the full boot again, which recomputes
            // update flags from fresh data.
            retryEnabled = true;
            StartBoot();
        }

        void ChooseFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Куда установить игру «Своя Культура»?";
                dlg.ShowNewFolderButton = true;
                // The dialog opens at the current folder if it still exists. Any failure while
                // setting it up is ignored, and the dialog opens at its default location.
                try { if (Directory.Exists(installDir)) dlg.SelectedPath = installDir; } catch { }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen folder is normalised, stored and saved to config at once, and
                    // installed is recomputed for it before the screen updates.
                    string dir = Installer.NormalizePath(dlg.SelectedPath);
                    installDir = dir;
                    cfg.InstallDir = dir;
                    cfg.Save();
                    installed = Installer.IsInstalled(installDir);
                    Log.Info("папка установки: " + installDir + (installed ? " (клиент уже есть)" : ""));
                    ClearError();
                    // Only the error phase is replaced here. Any other phase stays until the
                    // StartBoot below finishes and sets it properly.
                    if (phase == Phase.Error) phase = installed ? Phase.Ready : Phase.NotInstalled;
                    if (installed)
                    {
                        opStatus = "Игра установлена и готова";
                        opPercent = 100; opShowPercent = true; opPercentText = "100%";
                    }
                    else
                    {
                        opStatus = "Всё готово к установке";
                        long free = opt.FreeBytesOverride >= 0 ? opt.FreeBytesOverride : Installer.FreeBytes(installDir);
                        opDetail = "папка " + installDir + (free >= 0 ? " · свободно " + Fmt.SizeGb(free) + " ГБ" : "");
                        opPercent = 0; opShowPercent = true; opPercentText = "0%"; opMarquee = false;
                    }
                    Invalidate();
                    // The boot runs again for the new folder, which also rescans for existing
                    // clients and recomputes updates.
                    StartBoot();    // перепроверить с новой папкой
                }
            }
        }

        void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the default browser. Failures are only logged.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Log.Info("открыт адрес: " + url);
            }
            catch (Exception e) { Log.Warn("не удалось открыть " + url + ": " + e.Message); }
        }

        void OpenPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                // мягкое создание: если файла/папки нет — создадим (для лога — пустой файл)
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    // A missing path is created first. A name ending in .log gets an empty file,
                    // anything else becomes a folder. Existing files then open in Notepad, and
                    // folders open through the shell.
                    if (path.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) File.WriteAllText(path, "");
                    else Directory.CreateDirectory(path);
                }
                if (File.Exists(path))
                {
                    // файл журнала открываем в блокноте
                    Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                Log.Info("открыто: " + path);
            }
            catch (Exception e) { Log.Warn("не удалось открыть " + path + ": " + e.Message); }
        }

        void CancelWork()
        {
            // Only signals the token. The worker notices, unwinds through its
            // OperationCanceledException handler and restores the UI there.
            if (cts != null)
            {
                Log.Info("отмена по кнопке");
                try { cts.Cancel(); } catch { }
            }
        }

        // ---- установка клиента ---------------------------------------------

        /// <summary>установка клиента (full=true — полная переустановка)</summary>
        void StartInstall(bool full)
        {
            if (busy) return;
            // Without release data there is nothing to download, so the error offers a boot retry
            // instead of starting.
            if (releases == null || releases.Client == null)
            {
                ShowError("Не удалось связаться с сайтом игры.", "Проверьте интернет и нажмите «ПОВТОРИТЬ».", StartBoot, false);
                return;
            }
            ClearError();
            busy = true; cts = new CancellationTokenSource();
            opBusy = true; opMarquee = true; opShowPercent = true; opPercent = 0; opPercentText = "0%";
            phase = Phase.Downloading;
            Invalidate();
            Log.Info("=== установка клиента в " + installDir + (full ? " (полная)" : "") + " ===");
            // The token is copied before the task starts, so the worker keeps a valid token even
            // after a callback or ShowError sets cts to null.
            CancellationToken ct = cts.Token;
            Task.Run(() => DoInstall(ct));
        }

        void DoInstall(CancellationToken ct)
        {
            // The install pipeline on a worker thread: writability and disk-space checks, archive
            // download and verification, extraction, components released after the archive, screen
            // fit, client and manifest records, shortcut and cache cleanup. Each stage updates the
            // UI through SetPhase and SetOp, and the catches map cancellation, launcher errors and
            // other failures to separate screens.
            DateTime started = DateTime.Now;
            string archive = Path.Combine(AppConfig.CacheDir, "client.7z");
            try
            {
                // Writability is checked before any download, so a read-only folder fails early
                // instead of after a multi-gigabyte transfer.
                Installer.EnsureWritable(installDir);
                // свежие данные перед установкой
                RefreshReleasesForInstall();
                // The space check uses the freshly fetched release size: archive × 2 + 512 MiB. A
                // negative free value means unknown and skips the check.
                long need = releases.Client.Bytes * 2 + 512L * 1024 * 1024;
                long free = opt.FreeBytesOverride >= 0 ? opt.FreeBytesOverride : Installer.FreeBytes(installDir);
                if (opt.FreeBytesOverride >= 0) Log.Info("тестовый режим: свободное место эмулируется как " + Fmt.Size(opt.FreeBytesOverride));
                if (free >= 0 && free < need)
                    throw new LauncherException("Мало места на диске: нужно ~" + Fmt.SizeGb(need) + " ГБ, свободно " + Fmt.SizeGb(free) + " ГБ.",
                        "Освободите место на диске " + Path.GetPathRoot(installDir) + " или выберите другую папку («ОБЗОР…»).");

                ReleaseFile used;
                // Returns only once the archive matches the expected size and sha, after up to two
                // attempts. used receives the release entry that actually matched.
                string archivePath = PrepareArchive(ct, out used);
                ct.ThrowIfCancellationRequested();

                // распаковка
                SetPhase(Phase.Extracting);
                SetOp("Распаковываем игру", "готовимся…");
                string tool = SevenZip.EnsureTool();
                // The extraction tool is verified once per window lifetime, and toolVerified skips
                // the check on later installs.
                if (!toolVerified)
                {
                    SevenZip.VerifyTool(tool);
                    toolVerified = true;
                }
                // Extraction progress reaches ApplyExtract, and tool messages go to the log.
                // Cancellation checked right after stops before the component and configuration
                // steps.
                SevenZip.Extract(tool, archive, installDir, ApplyExtract, ct, m => Log.Info(m));
                ct.ThrowIfCancellationRequested();

                // компоненты, вышедшие после пакета
                List<ComponentInfo> extra = ComponentsToFetch();
                // Components the archive doesn't contain, or that changed after it was built, are
                // fetched and checked by sha after extraction.
                if (extra.Count > 0)
                {
                    SetOp("Обновляем нужные файлы", "докачиваем " + Fmt.Size(SumComponentBytes(extra)));
                    ApplyComponents(extra, ct);
                }
                // экран — подогнать под текущий рабочий стол
                SetOp("Настраиваем под ваш экран", "подбираем разрешение окна");
                // A forced fit rewrites the screen settings for the current desktop, since a fresh
                // install has no user choices to keep.
                ApplyScreenFit(true);

                SetPhase(Phase.Configuring);
                SetOp("Секунду, настраиваем", "прописываем адрес сервера…");
                Installer.WriteClientInfo(installDir);
                // Recording the sha of the archive that was used lets the next ApplyBoot detect a
                // full update by comparing it with the server's sha.
                Installer.SetManifestClient(installDir, used.Name, used.Sha256, used.Bytes);
                Installer.SetManifestServer(installDir);
                // Recording the sha of every present component lets later boots compare components
                // without hashing them again. A failure for one component only logs a warning.
                if (manifest != null)
                    foreach (ComponentInfo c in manifest.Components)
                    {
                        string p = Path.Combine(installDir, c.Target);
                        try { if (File.Exists(p)) Installer.SetManifestComponent(installDir, c.Name, Hasher.Sha256(p, null, ct), new FileInfo(p).Length); }
                        catch (Exception ex) { Log.Warn("sha компонента " + c.Name + ": " + ex.Message); }
                    }

                SetPhase(Phase.Finishing);
                SetOp("Почти готово", "делаем ярлык…");
                string shortcut = null;
                if (cfg.CreateShortcut) shortcut = Installer.CreateShortcut(installDir, "Своя Культура");
                // The downloaded archive is removed unless --keep-cache is set. A failed delete is
                // only logged.
                if (!opt.KeepCache) TryDelete(archive);

                Ui(() =>
                {
                    busy = false; opBusy = false; cts = null;
                    // Success is confirmed by checking the folder again. If the game executable is
                    // still missing, the error screen offers a fresh install through retry.
                    installed = Installer.IsInstalled(installDir);
                    updateAvailable = false; updateFull = false;
                    phase = installed ? Phase.Ready : Phase.Error;
                    if (installed)
                    {
                        opStatus = "Готово! Игра установлена";
                        opDetail = "готово за " + Fmt.Eta(DateTime.Now - started) + " · ярлык на рабочем столе" +
                            (shortcut == null ? " не создан" : "") + " · можно играть";
                        opPercent = 100; opShowPercent = true; opPercentText = "100%"; opMarquee = false;
                        Log.Info("установка завершена за " + Fmt.Eta(DateTime.Now - started));
                    }
                    else
                    {
                        errorText = "Игра распаковалась, но файла запуска мы не нашли.";
                        errorHint = "Нажмите «ПОВТОРИТЬ» — скачаем игру заново.";
                        retryAction = StartInstall_Retry; retryEnabled = true;
                        phase = Phase.Error;
                    }
                    Invalidate();
                });
            }
            catch (OperationCanceledException)
            {
                // On cancellation the phase is recomputed from the disk. The archive in the cache
                // is left in place, which the detail text tells the user.
                Ui(() => { busy = false; opBusy = false; cts = null; phase = Installer.IsInstalled(installDir) ? Phase.Ready : Phase.NotInstalled; opStatus = "Отменено"; opDetail = "загрузку можно продолжить — скачанное сохранено"; opMarquee = false; Invalidate(); });
                Log.Warn("операция отменена пользователем");
            }
            catch (LauncherException lx)
            {
                Log.Error(lx.Message + (lx.Hint != null ? " | " + lx.Hint : ""));
                // Launcher errors already carry text meant for the user. The retry runs
                // StartInstall_Retry, which repeats the same kind of install.
                ShowError(lx.Message, lx.Hint, StartInstall_Retry, false);
            }
            catch (Exception e)
            {
                Log.Error("установка: " + e);
                ShowError("Что-то пошло не так: " + e.Message, "Подробности в журнале (кнопка «ЖУРНАЛ»).", StartInstall_Retry, false);
            }
        }

        /// <summary>свежие данные download.json перед установкой</summary>
        void RefreshReleasesForInstall()
        {
            try
            {
                Releases rel = Remote.FetchReleases(opt.Source, 20000);
                if (rel != null && rel.Client != null)
                {
                    releases = rel;
                    Log.Info("download.json (свежий): " + opt.Source + " → обновлён " +
                        (rel.Updated == DateTime.MinValue ? "?" : Fmt.Date(rel.Updated)) +
                        ", " + rel.Client.Name + " " + Fmt.Size(rel.Client.Bytes) + ", sha " + rel.Client.Sha256);
                    return;
                }
            }
            catch (Exception e) { Log.Warn("download.json (свежий) не получен: " + e.Message + " — используем данные проверки при старте"); }
            if (releases != null && releases.Client != null)
                Log.Info("download.json (из старта): обновлён " +
                    (releases.Updated == DateTime.MinValue ? "?" : Fmt.Date(releases.Updated)) + ", sha " + releases.Client.Sha256);
        }

        /// <summary>скачивание архива + проверка размера/sha; при расхождении — перезапрос download.json и вторая попытка</summary>
        string PrepareArchive(CancellationToken ct, out ReleaseFile used)
        {
            // Each attempt downloads, checks the size, then hashes only when the size matched. A
            // missing expected size or sha counts as matching. On a mismatch, download.json is
            // fetched again. A second attempt happens only when the server's data changed or the
            // file came out the wrong size; otherwise the loop ends and a LauncherException is
            // thrown.
            string archivePath = Path.Combine(AppConfig.CacheDir, "client.7z");
            ReleaseFile current = releases.Client;
            used = current;

            for (int attempt = 1; attempt <= 2; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                Log.Info("--- архив, попытка " + attempt + "/2: " + current.Name + " · " + Fmt.Size(current.Bytes) +
                    " · sha " + current.Sha256 + " ---");
                Log.Info("ссылка: " + current.Href);

                SetPhase(Phase.Downloading);
                SetOp("Качаем игру", "подключаемся к серверу…");
                Downloader.Download(current.Href, archivePath, current.Bytes, ApplyDownload, ct, m => Log.Info(m));
                ct.ThrowIfCancellationRequested();

                long fileLen = 0;
                try { fileLen = new FileInfo(archivePath).Length; } catch { }
                // Example: 4 000 000 000 bytes expected and 3 999 000 000 received means a size
                // mismatch. The sha check is skipped, and a second attempt is allowed even if
                // download.json hasn't changed.
                bool sizeMatch = current.Bytes <= 0 || fileLen == current.Bytes;
                Log.Info("размер: ожидался " + current.Bytes + " Б (" + Fmt.Size(current.Bytes) +
                    "), получен " + fileLen + " Б (" + Fmt.Size(fileLen) + ")" + (sizeMatch ? " — ок" : " — РАСХОЖДЕНИЕ"));

                string realSha = null;
                if (sizeMatch)
                {
                    SetPhase(Phase.Verifying);
                    SetOp("Проверяем файлы", "убеждаемся, что всё целое…");
                    Log.Info("проверка sha256: ожидается " + current.Sha256);
                    realSha = Hasher.Sha256(archivePath, ApplyVerify, ct);
                    Log.Info("sha256: получен " + realSha +
                        (string.Equals(realSha, current.Sha256, StringComparison.OrdinalIgnoreCase) ? " — совпал" : " — РАСХОЖДЕНИЕ"));
                }
                // realSha stays null when the size already failed, so shaMatch is false then
                // unless no sha was expected.
                bool shaMatch = string.IsNullOrEmpty(current.Sha256) ||
                    string.Equals(realSha, current.Sha256, StringComparison.OrdinalIgnoreCase);

                if (sizeMatch && shaMatch)
                {
                    used = current;
                    return archivePath;
                }

                // расхождение — заново по сайту, без кэша
                Log.Warn("архив не совпал с данными манифеста — перезапрашиваем download.json (без кэша)");
                SetOp("Секунду, уточняем на сервере", "проверяем свежие данные…");
                Releases fresh = null;
                try { fresh = Remote.FetchReleases(opt.Source, 20000); }
                catch (Exception e) { Log.Error("повторный download.json: " + e.Message); }
                bool linkChanged = false;
                if (fresh != null && fresh.Client != null)
                {
                    Log.Info("download.json (повтор): обновлён " + (fresh.Updated == DateTime.MinValue ? "?" : Fmt.Date(fresh.Updated)) +
                        ", клиент " + Fmt.Size(fresh.Client.Bytes) + ", sha " + fresh.Client.Sha256);
                    // The release counts as changed if either its size or its sha differs from
                    // what was just downloaded. Only then does the retry use the new entry.
                    linkChanged = fresh.Client.Bytes != current.Bytes ||
                        !string.Equals(fresh.Client.Sha256, current.Sha256, StringComparison.OrdinalIgnoreCase);
                    releases = fresh;
                    if (linkChanged) { current = fresh.Client; Log.Info("данные сервера изменились — качаем заново по новой ссылке"); }
                    else Log.Warn("download.json не изменился — сервер отдаёт файл, отличный от манифеста");
                }
                else Log.Warn("повторный download.json получить не удалось");

                // повтор имеет смысл, если сменилась ссылка или файл скачался не целиком
                bool retry = linkChanged || !sizeMatch;
                // удалить битый кэш
                TryDelete(archivePath);
                // The file is deleted before the loop ends or repeats, so a second attempt
                // downloads from scratch rather than resuming a file that failed verification.
                if (!retry || attempt == 2) break;
                Log.Info("повторная загрузка с нуля (частичный файл удалён)");
            }
            // used holds the last entry that was tried, even though its download failed the
            // checks.
            used = current;
            throw new LauncherException("Файл игры скачался битым — сейчас попробуем ещё раз.",
                "Нажмите «ПОВТОРИТЬ»: заново запросим данные у сайта и скачаем игру. Если повторится — напишите нам, проверим сервер.");
        }

        void StartInstall_Retry()
        {
            // Repeats the same kind of install as before: a full reinstall if the last detected
            // update required one.
            StartInstall(updateFull);
        }

        /// <summary>
        /// Sets phase and status on every callback, so the screen follows the download even after
        /// another stage posted earlier. Without a known total the marquee replaces the bar and the
        /// percent label is hidden.
        /// </summary>
        void ApplyDownload(TransferProgress p)
        {
            Ui(() =>
            {
                phase = Phase.Downloading;
                opStatus = "Качаем игру";
                opMarquee = !p.HasTotal;
                opPercent = p.Percent; opShowPercent = p.HasTotal;
                opPercentText = ((int)Math.Round(p.Percent)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                string d = Fmt.Size(p.Done) + " / " + Fmt.Size(p.Total) + " · " + Fmt.Speed(p.SpeedBps);
                if (p.Eta > TimeSpan.Zero) d += " · осталось " + Fmt.Eta(p.Eta);
                opDetail = d;
                // The log gets one line per 10% step. Without a total the step is −1, so that case
                // logs once.
                int dec = p.HasTotal ? (int)(p.Percent / 10) : -1;
                if (dec != lastDownloadDecile)
                {
                    lastDownloadDecile = dec;
                    Log.Info("загрузка " + (int)Math.Round(p.Percent) + "% — " + Fmt.Size(p.Done) + " из " + Fmt.Size(p.Total) +
                        " · " + Fmt.Speed(p.SpeedBps) + (p.Eta > TimeSpan.Zero ? " · осталось " + Fmt.Eta(p.Eta) : ""));
                }
                Invalidate();
            });
        }

        /// <summary>
        /// Hash progress works the same way as download progress, with its own decile tracker and
        /// no time estimate.
        /// </summary>
        void ApplyVerify(TransferProgress p)
        {
            Ui(() =>
            {
                phase = Phase.Verifying;
                opStatus = "Проверяем файлы";
                opMarquee = false;
                opPercent = p.Percent; opShowPercent = p.HasTotal;
                opPercentText = ((int)Math.Round(p.Percent)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                opDetail = Fmt.Size(p.Done) + " / " + Fmt.Size(p.Total) + " · " + Fmt.Speed(p.SpeedBps);
                int dec = p.HasTotal ? (int)(p.Percent / 10) : -1;
                if (dec != lastVerifyDecile) { lastVerifyDecile = dec; Log.Info("sha256 " + (int)Math.Round(p.Percent) + "% — " + Fmt.Size(p.Done) + " из " + Fmt.Size(p.Total)); }
                Invalidate();
            });
        }

        /// <summary>
        /// Extraction reports percent in Done, so the value goes straight into the bar and the
        /// label. The Note, when set, is turned into a readable label by HumanFileNote.
        /// </summary>
        void ApplyExtract(TransferProgress p)
        {
            Ui(() =>
            {
                phase = Phase.Extracting;
                opStatus = "Распаковываем игру";
                opMarquee = false;
                opPercent = p.Done; opShowPercent = true;
                opPercentText = ((int)Math.Round((double)p.Done)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                opDetail = string.IsNullOrEmpty(p.Note) ? "распаковываем файлы…" : "распаковываем: " + HumanFileNote(p.Note);
                int dec = (int)(p.Done / 10);
                if (dec != lastExtractDecile) { lastExtractDecile = dec; Log.Info("распаковка " + (int)p.Done + "%" + (string.IsNullOrEmpty(p.Note) ? "" : " — " + p.Note)); }
                Invalidate();
            });
        }

        /// <summary>автонастройка экрана: подбор разрешения и запись настроек клиента</summary>
        void ApplyScreenFit(bool force)
        {
            // Does nothing without an existing install folder. Any failure is logged as a warning
            // and doesn't interrupt the caller's flow.
            if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir)) return;
            try
            {
                // разрешение подбираем всегда; применяем — по настройке AutoScreen или принудительно
                screenChoice = ScreenFit.Choose(opt.ScreenW, opt.ScreenH, opt.Fullscreen || (cfg != null && cfg.Fullscreen));
                // A choice is always computed. It is applied only when automatic screen setup is
                // enabled in config, unless the call is forced.
                if (cfg != null && !cfg.AutoScreen && !force) { Log.Info("авто-настройки экрана отключены в конфиге"); return; }
                if (!force && cfg != null && !string.IsNullOrEmpty(cfg.ScreenApplied))
                {
                    DateTime applied;
                    bool parsed = DateTime.TryParse(cfg.ScreenApplied, null, System.Globalization.DateTimeStyles.RoundtripKind, out applied);
                    string lua = Path.Combine(installDir, "savedata", "OptionInfo.lua");
                    // The user's settings are kept when the client's option file was written more
                    // than a minute after the last recorded fit. Example: fit recorded at 12:00:00
                    // and file written at 12:00:30 means the fit is applied again; a file written
                    // at 12:05 is left alone.
                    if (parsed && File.Exists(lua) && File.GetLastWriteTime(lua) > applied.AddMinutes(1))
                    {
                        Log.Info("настройки экрана: файл настроек менялся пользователем — не перетираем");
                        screenInfo = "экран " + screenChoice.Text + " · настройки ваши";
                        Ui(() => Invalidate());
                        return;
                    }
                }
                string info;
                ScreenFit.Apply(installDir, screenChoice, force, m => Log.Info(m), out info);
                screenInfo = info;
                if (cfg != null)
                {
                    // The timestamp includes the UTC offset, and the round-trip parse above reads
                    // it back into the same instant.
                    cfg.ScreenApplied = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                    cfg.ScreenW = screenChoice.Width;
                    cfg.ScreenH = screenChoice.Height;
                    cfg.Save();
                }
                Ui(() => Invalidate());
            }
            catch (Exception e) { Log.Warn("авто-настройки экрана: " + e.Message); }
        }

        // ---- докачка компонентов / адаптация найденного клиента -------------

        /// <summary>компоненты, которых не хватает/устарели в папке установки</summary>
        List<ComponentInfo> ComponentsToFetch()
        {
            // A component is needed when its file is missing, or when the recorded sha differs.
            // With no recorded sha the file is hashed, and a failed hash leaves the sha null,
            // which also counts as needed. A null manifest means nothing to fetch.
            List<ComponentInfo> list = new List<ComponentInfo>();
            if (manifest == null) return list;
            Dictionary<string, object> local = Installer.LoadManifest(installDir);
            foreach (ComponentInfo c in manifest.Components)
            {
                string path = Path.Combine(installDir, c.Target);
                bool need = !File.Exists(path);
                if (!need)
                {
                    string localSha = Installer.ManifestComponentSha(local, c.Name);
                    if (string.IsNullOrEmpty(localSha))
                    {
                        try { localSha = Hasher.Sha256(path, null, CancellationToken.None); } catch { }
                    }
                    need = !string.Equals(localSha, c.Sha256, StringComparison.OrdinalIgnoreCase);
                }
                if (need) list.Add(c);
            }
            return list;
        }

        // ---- адаптация найденного клиента ------------------------------------

        /// <summary>адаптация: копирование с диска + докачка только недостающего</summary>
        void StartAdopt(ClientCandidate c)
        {
            // Adoption needs release data and the manifest, because it records the release sha and
            // fetches components afterwards. Without them it shows a retryable error.
            if (busy || c == null) return;
            if (releases == null || releases.Client == null || manifest == null)
            {
                ShowError("Нет данных с сайта игры для настройки.", "Проверьте интернет и нажмите «ПОВТОРИТЬ».", StartBoot, false);
                return;
            }
            ClearError();
            busy = true; cts = new CancellationTokenSource();
            opBusy = true; opShowPercent = true; opPercent = 0; opPercentText = "0%"; opMarquee = true;
            phase = Phase.Downloading;
            Invalidate();
            Log.Info("=== адаптация найденного клиента: " + c.Dir + " → " + installDir + " ===");
            CancellationToken ct = cts.Token;
            Task.Run(() => DoAdopt(c, ct));
        }

        /// <summary>
        /// Copies the found client into the install folder, hashes every manifest component on disk
        /// and downloads what differs. It then fits the screen, checks the core files and records
        /// both the release and the adoption statistics in the local manifest.
        /// </summary>
        void DoAdopt(ClientCandidate c, CancellationToken ct)
        {
            DateTime started = DateTime.Now;
            long done = 0, downloaded = 0;
            List<string> incomplete = new List<string>();
            try
            {
                Installer.EnsureWritable(installDir);
                long total;
                // PlanCopy returns relative paths and their total size. An empty plan ends
                // adoption with a message instead of continuing with an empty folder.
                List<string> copy = ClientFinder.PlanCopy(c.Dir, installDir, out total);
                if (copy.Count == 0) throw new LauncherException("В найденной папке нет файлов для копирования.", "Выберите другую папку или скачайте нашу игру.");
                long free = opt.FreeBytesOverride >= 0 ? opt.FreeBytesOverride : Installer.FreeBytes(installDir);
                // Adoption needs only the bytes to copy plus 512 MiB of headroom, because nothing
                // large is downloaded.
                long need = total + 512L * 1024 * 1024;
                if (free >= 0 && free < need)
                    throw new LauncherException("Мало места для переноса игры: нужно ~" + Fmt.SizeGb(need) + " ГБ, свободно " +
                        Fmt.SizeGb(free) + " ГБ.", "Освободите место или выберите другую папку («ОБЗОР…»).");
                Log.Info("план адаптации: " + copy.Count + " файлов, " + Fmt.Size(total) + " (копирование на диск, без интернета)");

                SetPhase(Phase.Downloading);
                SetOp("Переносим игру в нашу папку", c.Dir);
                int lastPct = -1;
                foreach (string rel in copy)
                {
                    ct.ThrowIfCancellationRequested();
                    string src = Path.Combine(c.Dir, rel);
                    string dst = Path.Combine(installDir, rel);
                    try
                    {
                        string dstDir = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(dstDir) && !Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);
                        // A file that fails to copy is logged and skipped. Its bytes are not
                        // counted, so the percentage can end below 100.
                        File.Copy(src, dst, true);
                    }
                    catch (Exception e) { Log.Warn("не скопирован " + rel + ": " + e.Message); continue; }
                    long fileBytes = 0;
                    try { fileBytes = new FileInfo(dst).Length; } catch { }
                    done += fileBytes;
                    // Progress is the bytes copied so far over the planned total, for example 1.5
                    // GB of 3 GB gives 50. The UI is updated only when that integer changes, and a
                    // zero total reports 100.
                    int pct = total > 0 ? (int)(done * 100 / total) : 100;
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        SetCopyProgress(pct, done, total, rel);
                    }
                }
                Log.Info("скопировано " + Fmt.Size(done) + " за " + Fmt.Eta(DateTime.Now - started));

                // докачка недостающего/устаревшего
                SetOp("Обновляем нужные файлы", "докачиваем пару мегабайт");
                List<ComponentInfo> todo = new List<ComponentInfo>();
                // Every component is hashed from disk here rather than taken from a recorded sha,
                // since the copied files come from another installation.
                foreach (ComponentInfo comp in manifest.Components)
                {
                    ct.ThrowIfCancellationRequested();
                    string p = Path.Combine(installDir, comp.Target);
                    bool needComp = !File.Exists(p);
                    if (!needComp)
                    {
                        string sha = null;
                        try { sha = Hasher.Sha256(p, null, ct); } catch { }
                        needComp = !string.Equals(sha, comp.Sha256, StringComparison.OrdinalIgnoreCase);
                    }
                    if (needComp) todo.Add(comp);
                }
                Log.Info("компонентов к докачке: " + todo.Count + " (" + Fmt.Size(SumComponentBytes(todo)) + ") из " + manifest.Components.Count);
                downloaded = ApplyComponents(todo, ct);

                // экран под текущий рабочий стол
                SetOp("Настраиваем под ваш экран", "подбираем разрешение окна");
                ApplyScreenFit(true);

                // проверка результата
                List<FileCheck> checks = Installer.CheckCoreFiles(installDir);
                foreach (FileCheck ch in checks)
                    if (!ch.SizeOk) incomplete.Add(ch.RelPath);
                // Files that are short or missing after adoption are only logged and mentioned in
                // the final detail. They do not fail the adoption.
                if (incomplete.Count > 0)
                    Log.Warn("после адаптации не хватает или повреждено: " + string.Join(", ", incomplete.ToArray()) +
                        " — при необходимости скачайте полный клиент");

                SetPhase(Phase.Configuring);
                SetOp("Секунду, настраиваем", "прописываем адрес сервера и делаем ярлык");
                Installer.WriteClientInfo(installDir);
                Installer.SetManifestClient(installDir, releases.Client.Name, releases.Client.Sha256, releases.Client.Bytes);
                Installer.SetManifestServer(installDir);
                foreach (ComponentInfo cc in manifest.Components)
                {
                    string cp2 = Path.Combine(installDir, cc.Target);
                    try { if (File.Exists(cp2)) Installer.SetManifestComponent(installDir, cc.Name, Hasher.Sha256(cp2, null, ct), new FileInfo(cp2).Length); }
                    catch { }
                }
                // Saving = release archive size − bytes actually downloaded, floored at 0. For a 4
                // GB archive and 20 MB of components that is about 3.98 GB.
                long saved = Math.Max(0, releases.Client.Bytes - downloaded);
                Installer.SetManifestValue(installDir, "adoptedFrom", c.Dir);
                Installer.SetManifestValue(installDir, "downloadedBytes", downloaded);
                Installer.SetManifestValue(installDir, "savedBytes", saved);
                Installer.SetManifestValue(installDir, "copiedBytes", done);

                SetPhase(Phase.Finishing);
                SetOp("Завершаем", "ярлык…");
                if (cfg.CreateShortcut) Installer.CreateShortcut(installDir, "Своя Культура");

                string badList = incomplete.Count > 0 ? string.Join(", ", incomplete.ToArray()) : "";
                Ui(() =>
                {
                    busy = false; opBusy = false; cts = null;
                    installed = Installer.IsInstalled(installDir);
                    updateAvailable = false; updateFull = false; foundClient = null;
                    phase = installed ? Phase.Ready : Phase.Error;
                    if (installed)
                    {
                        opStatus = "Готово! Настроили вашу игру";
                        opDetail = "скопировано " + Fmt.Size(done) + " · докачано " + Fmt.Size(downloaded) +
                            " · сэкономлено " + Fmt.Size(saved) + (badList.Length > 0 ? " · часть файлов игры не хватает" : "");
                        opPercent = 100; opShowPercent = true; opPercentText = "100%";
                        Log.Info("адаптация завершена за " + Fmt.Eta(DateTime.Now - started) + ": скопировано " + Fmt.Size(done) +
                            ", докачано " + Fmt.Size(downloaded) + ", сэкономлено " + Fmt.Size(saved));
                    }
                    else
                    {
                        errorText = "Игру перенесли, но файла запуска не нашли.";
                        errorHint = "Нажмите «СКАЧАТЬ НАШУ ИГРУ» — поставим свежую версию.";
                        retryAction = StartInstall_Retry; retryEnabled = true;
                        phase = Phase.Error;
                    }
                    opMarquee = false;
                    Invalidate();
                });
            }
            catch (OperationCanceledException)
            {
                Ui(() => { busy = false; opBusy = false; cts = null; opMarquee = false;
                    // After a cancel, the found-client screen comes back only if foundClient is
                    // still set. Otherwise the phase depends on whether the folder already holds a
                    // working client.
                    phase = Installer.IsInstalled(installDir) ? Phase.Ready : (foundClient != null ? Phase.FoundClient : Phase.NotInstalled);
                    opStatus = "Отменили перенос"; opDetail = "часть файлов уже перенесена — можно продолжить"; Invalidate(); });
            }
            catch (LauncherException lx)
            {
                Log.Error(lx.Message + (lx.Hint != null ? " | " + lx.Hint : ""));
                string m = lx.Message; string h = lx.Hint;
                // The retry adopts the same candidate again. Copied files are overwritten, because
                // File.Copy above is called with overwrite.
                ShowError(m, h, () => StartAdopt(c), false);
            }
            catch (Exception e)
            {
                Log.Error("адаптация: " + e);
                ShowError("Не получилось перенести найденную игру: " + e.Message,
                    "Можно скачать нашу игру кнопкой «СКАЧАТЬ НАШУ ИГРУ».", StartInstall_Retry, false);
            }
        }

        /// <summary>
        /// The percentage label is the integer progress itself, so copy progress shows without
        /// decimals.
        /// </summary>
        void SetCopyProgress(int pct, long done, long total, string rel)
        {
            Ui(() =>
            {
                phase = Phase.Downloading;
                opStatus = "Переносим игру в нашу папку";
                opMarquee = false;
                opPercent = pct; opShowPercent = true;
                opPercentText = pct.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                opDetail = "перенесено " + Fmt.Size(done) + " из " + Fmt.Size(total);
                Invalidate();
            });
        }

        long SumComponentBytes(List<ComponentInfo> list)
        {
            long n = 0;
            foreach (ComponentInfo c in list) n += c.Bytes;
            return n;
        }

        /// <summary>докачка компонентов в папку установки с проверкой sha и записью в манифест</summary>
        long ApplyComponents(List<ComponentInfo> todo, CancellationToken ct)
        {
            // For each component: download to a cache file, verify its sha, copy it into place
            // with CopyAtomic, record it in the local manifest and delete the cache file. A sha
            // mismatch deletes the file and throws, which stops the rest of the list. The result
            // is the sum of manifest sizes of the installed components.
            long downloaded = 0;
            int idx = 0;
            foreach (ComponentInfo comp in todo)
            {
                ct.ThrowIfCancellationRequested();
                idx++;
                string tmp = Path.Combine(AppConfig.CacheDir, "comp-" + comp.Name);
                string caption = "Обновляем нужные файлы (" + idx + "/" + todo.Count + ")";
                SetOp(caption, "скачивание " + Fmt.Size(comp.Bytes) + "…");
                Downloader.Download(comp.Href, tmp, comp.Bytes, delegate(TransferProgress p)
                {
                    Ui(() =>
                    {
                        opStatus = caption;
                        opMarquee = false;
                        opPercent = p.Percent;
                        opShowPercent = p.HasTotal;
                        opPercentText = ((int)Math.Round(p.Percent)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                        opDetail = Fmt.Size(p.Done) + " / " + Fmt.Size(p.Total) + " · " + Fmt.Speed(p.SpeedBps) + " · " + comp.Name;
                        Invalidate();
                    });
                }, ct, m => Log.Info(m));
                ct.ThrowIfCancellationRequested();
                string sha = Hasher.Sha256(tmp, null, ct);
                if (!string.Equals(sha, comp.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(tmp);
                    throw new LauncherException("Файл обновления скачался битым — попробуем ещё раз.", "Нажмите «ПОВТОРИТЬ».");
                }
                string dst = Path.Combine(installDir, comp.Target);
                Installer.CopyAtomic(tmp, dst);
                Installer.SetManifestComponent(installDir, comp.Name, sha, comp.Bytes);
                TryDelete(tmp);
                downloaded += comp.Bytes;
                Log.Info("обновлён " + comp.Name + " → " + dst + " (" + Fmt.Size(comp.Bytes) + ")");
            }
            return downloaded;
        }

        /// <summary>обновление компонентов (файлы с другими суммами по манифесту)</summary>
        void StartComponentUpdate()
        {
            // Runs only with a manifest. The detection itself happens on the worker in
            // DoComponentUpdate, so it may find nothing to do.
            if (busy || manifest == null) return;
            ClearError();
            busy = true; cts = new CancellationTokenSource();
            opBusy = true; opMarquee = true; opShowPercent = true; opPercent = 0; opPercentText = "0%";
            phase = Phase.Downloading;
            Invalidate();
            CancellationToken ct = cts.Token;
            Log.Info("=== обновление компонентов ===");
            Task.Run(() => DoComponentUpdate(ct));
        }

        void DoComponentUpdate(CancellationToken ct)
        {
            try
            {
                List<ComponentInfo> todo = new List<ComponentInfo>();
                Dictionary<string, object> local = Installer.LoadManifest(installDir);
                foreach (ComponentInfo c in manifest.Components)
                {
                    string path = Path.Combine(installDir, c.Target);
                    string localSha = Installer.ManifestComponentSha(local, c.Name);
                    // This check uses only the recorded sha. A component with no recorded sha is
                    // downloaded without hashing the file on disk.
                    bool diff = !File.Exists(path) || string.IsNullOrEmpty(localSha) ||
                        !string.Equals(localSha, c.Sha256, StringComparison.OrdinalIgnoreCase);
                    if (diff) todo.Add(c);
                }
                // An empty list goes straight back to Ready with «Обновлений нет» and clears
                // updateAvailable, so the banner text stops offering an update.
                if (todo.Count == 0)
                {
                    Ui(() => { busy = false; cts = null; opBusy = false; updateAvailable = false;
                        phase = Phase.Ready; opStatus = "Обновлений нет"; opDetail = "все файлы совпадают с манифестом"; opPercent = 100; opPercentText = "100%"; Invalidate(); });
                    return;
                }
                Log.Info("к обновлению: " + todo.Count + " файл(ов)");
                int i = 0;
                foreach (ComponentInfo comp in todo)
                {
                    ct.ThrowIfCancellationRequested();
                    i++;
                    string tmp = Path.Combine(AppConfig.CacheDir, "comp-" + comp.Name);
                    string caption = "Обновляем нужные файлы (" + i + "/" + todo.Count + ")";
                    SetOp(caption, "скачивание " + Fmt.Size(comp.Bytes) + "…");
                    Downloader.Download(comp.Href, tmp, comp.Bytes, delegate(TransferProgress p)
                    {
                        Ui(() => { opStatus = caption; opMarquee = false; opPercent = p.Percent; opShowPercent = p.HasTotal;
                            opPercentText = ((int)Math.Round(p.Percent)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
                            opDetail = Fmt.Size(p.Done) + " / " + Fmt.Size(p.Total) + " · " + Fmt.Speed(p.SpeedBps) + " · " + comp.Name; Invalidate(); });
                    }, ct, m => Log.Info(m));
                    ct.ThrowIfCancellationRequested();
                    string sha = Hasher.Sha256(tmp, null, ct);
                    if (!string.Equals(sha, comp.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(tmp);
                        throw new LauncherException("Файл " + comp.Name + " скачался с неверной контрольной суммой.", "Попробуйте ещё раз — возможно, соединение испортило файл.");
                    }
                    string dst = Path.Combine(installDir, comp.Target);
                    Installer.CopyAtomic(tmp, dst);
                    Installer.SetManifestComponent(installDir, comp.Name, sha, comp.Bytes);
                    TryDelete(tmp);
                    Log.Info("обновлён " + comp.Name + " → " + dst);
                }
                // After the components, the client info file is rewritten and the screen is fitted
                // again, the same final steps an install takes.
                Installer.WriteClientInfo(installDir);
                ApplyScreenFit(true);
                Ui(() =>
                {
                    busy = false; cts = null; opBusy = false; updateAvailable = false; updateFull = false;
                    phase = Phase.Ready; opStatus = "Обновление готово"; opDetail = "обновили файлов: " + todo.Count + " · можно играть";
                    opPercent = 100; opShowPercent = true; opPercentText = "100%"; opMarquee = false;
                    Invalidate();
                });
                Log.Info("обновление компонентов завершено");
            }
            catch (OperationCanceledException)
            {
                // After a cancel the phase stays Ready. Components already replaced keep their new
                // files and manifest entries.
                Ui(() => { busy = false; cts = null; opBusy = false; phase = Phase.Ready; opStatus = "Обновление отменено"; opDetail = "файлы клиента не изменены"; opMarquee = false; Invalidate(); });
            }
            catch (LauncherException lx)
            {
                Log.Error(lx.Message);
                ShowError(lx.Message, lx.Hint, StartComponentUpdate, false);
            }
            catch (Exception e)
            {
                Log.Error("обновление: " + e);
                ShowError("Не удалось обновить файлы: " + e.Message, "Нажмите «ПОВТОРИТЬ» или «ЖУРНАЛ».", StartComponentUpdate, false);
            }
        }

        // ---- проверка файлов / починка -----------------------------------

        void StartCheck()
        {
            // No token is created, so neither Escape nor the cancel button can stop a file check.
            if (busy || !installed) return;
            ClearError();
            busy = true; opMarquee = true; opShowPercent = false; phase = Phase.Checking;
            Invalidate();
            Log.Info("=== проверка файлов клиента ===");
            Task.Run(() =>
            {
                List<FileCheck> checks = Installer.CheckCoreFiles(installDir);
                List<string> bad = new List<string>();
                string dgMissing = "";
                List<FileCheck> dgList = new List<FileCheck>();
                foreach (FileCheck c in checks)
                {
                    // The three graphics helper files are matched by exact relative path. A
                    // separate call below reports which of them are missing, and that decides the
                    // hint and the repair offer.
                    bool isDg = c.RelPath == "DDraw.dll" || c.RelPath == "D3DImm.dll" || c.RelPath == "dgVoodoo.conf";
                    if (!c.SizeOk)
                    {
                        bad.Add(c.RelPath);
                        if (isDg) dgList.Add(c);
                    }
                    Log.Info("файл " + c.RelPath + ": " + (c.SizeOk ? "ок (" + Fmt.Size(c.Size) + ")" : "ПРОБЛЕМА (" + c.Problem + ")"));
                }
                List<string> miss = Installer.MissingDgVoodoo(installDir);
                if (miss.Count > 0) dgMissing = string.Join(", ", miss.ToArray());
                Ui(() =>
                {
                    busy = false; opMarquee = false;
                    if (bad.Count == 0)
                    {
                        phase = Phase.Ready; opStatus = "Файлы в порядке";
                        opDetail = "все ключевые файлы на месте · " + checks.Count + " проверено";
                        opPercent = 100; opShowPercent = true; opPercentText = "100%";
                        Invalidate();
                        Log.Info("проверка файлов: всё на месте");
                    }
                    else
                    {
                        string title = "Не хватает или испорчены файлы игры.";
                        string hint = dgMissing.Length > 0
                            ? "Похоже, антивирус удалил файлы графики. Нажмите «ПОЧИНИТЬ» — вернём их на место."
                            : "Нажмите «ПОЧИНИТЬ», чтобы восстановить файлы, или переустановите игру.";
                        // Repair is offered when graphics files are missing or a manifest is
                        // available, and retry runs the check again.
                        ShowError(title, hint, StartCheck, dgMissing.Length > 0 || manifest != null);
                    }
                });
            });
        }

        /// <summary>«Починить»: вернуть файлы графики из манифеста (на случай удаления антивирусом)</summary>
        void StartRepairFlow()
        {
            // Without an installed client or a manifest there is nothing to repair from, so a full
            // reinstall runs instead.
            if (busy) return;
            if (!installed || manifest == null) { StartInstall(true); return; }
            ClearError();
            busy = true; cts = new CancellationTokenSource();
            opBusy = true; opMarquee = true; opPercent = 0; opShowPercent = true; opPercentText = "0%";
            phase = Phase.Downloading;
            Invalidate();
            CancellationToken ct = cts.Token;
            Log.Info("=== починка dgVoodoo ===");
            Task.Run(() => DoRepair(ct));
        }

        void DoRepair(CancellationToken ct)
        {
            try
            {
                List<ComponentInfo> list = new List<ComponentInfo>();
                foreach (ComponentInfo c in manifest.Components)
                {
                    // Only components flagged Repair are considered. A file counts as missing when
                    // it is absent or its hash differs, and a failed hash counts too.
                    if (!c.Repair) continue;
                    string path = Path.Combine(installDir, c.Target);
                    bool missing = !File.Exists(path);
                    if (!missing)
                    {
                        string sha = null; try { sha = Hasher.Sha256(path, null, ct); } catch { }
                        missing = !string.Equals(sha, c.Sha256, StringComparison.OrdinalIgnoreCase);
                    }
                    if (missing) list.Add(c);
                }
                if (list.Count == 0)
                {
                    Ui(() => { busy = false; cts = null; opBusy = false; opMarquee = false; phase = Phase.Ready; opStatus = "Чинить нечего"; opDetail = "все файлы на месте"; Invalidate(); });
                    return;
                }
                Log.Info("починка: файлов к восстановлению " + list.Count);
                int i = 0;
                foreach (ComponentInfo c in list)
                {
                    ct.ThrowIfCancellationRequested();
                    i++;
                    string tmp = Path.Combine(AppConfig.CacheDir, "repair-" + c.Name);
                    SetOp("Возвращаем файлы на место", "докачиваем " + Fmt.Size(c.Bytes) + "…");
                    // Downloaded without a progress callback, so the bar keeps the marquee during
                    // repair.
                    Downloader.Download(c.Href, tmp, c.Bytes, null, ct, m => Log.Info(m));
                    string sha = Hasher.Sha256(tmp, null, ct);
                    if (!string.Equals(sha, c.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new LauncherException("Файл обновления скачался битым — попробуем ещё раз.", "Нажмите «ПОВТОРИТЬ».");
                    string dst = Path.Combine(installDir, c.Target);
                    Installer.CopyAtomic(tmp, dst);
                    Installer.SetManifestComponent(installDir, c.Name, sha, c.Bytes);
                    TryDelete(tmp);
                    Log.Info("восстановлен " + dst);
                }
                // The graphics-file check runs again after repair. If files are still missing, for
                // example removed again right after being written, the error suggests excluding
                // the folder from antivirus scanning and keeps repair available.
                List<string> still = Installer.MissingDgVoodoo(installDir);
                Ui(() =>
                {
                    busy = false; cts = null; opBusy = false;
                    if (still.Count == 0)
                    {
                        phase = Phase.Ready; opStatus = "Всё починили"; opDetail = "файлы графики на месте · можно играть";
                        opPercent = 100; opShowPercent = true; opPercentText = "100%"; opMarquee = false;
                        Invalidate();
                        Log.Info("починка: файлы dgVoodoo восстановлены");
                    }
                    else
                    {
                        ShowError("Файлы графики опять пропали.",
                            "Похоже, антивирус удаляет их сразу после записи. Добавьте папку игры в исключения антивируса и нажмите «ПОВТОРИТЬ».", StartRepairFlow, true);
                    }
                });
            }
            catch (OperationCanceledException)
            {
                Ui(() => { busy = false; cts = null; opBusy = false; opMarquee = false; phase = Phase.Ready; opStatus = "Починку отменили"; Invalidate(); });
            }
            catch (LauncherException lx)
            {
                Log.Error(lx.Message);
                ShowError(lx.Message, lx.Hint, StartRepairFlow, true);
            }
            catch (Exception e)
            {
                Log.Error("починка: " + e);
                ShowError("Не удалось починить: " + e.Message, "Нажмите «ПОВТОРИТЬ» или «ЖУРНАЛ».", StartRepairFlow, true);
            }
        }

        // ---- запуск игры ---------------------------------------------------

        void StartPlay()
        {
            // Before launching it makes sure the client points at the game host, refreshes the
            // screen fit without forcing it, and checks for missing graphics files and an already
            // running game. After launch it watches the process for a short time to decide between
            // success, an error window and an immediate exit.
            if (busy) return;
            if (!Installer.IsInstalled(installDir))
            {
                installed = false; phase = Phase.NotInstalled;
                ShowError("Игра ещё не установлена в этой папке.", "Нажмите «УСТАНОВИТЬ ИГРУ» — всё сделаем сами.", StartInstall_Retry, false);
                Invalidate();
                return;
            }
            ClearError();
            // адрес сервера в clientinfo — всегда наш
            try
            {
                string host = Installer.ReadClientInfoHost(installDir);
                // The server address is rewritten only when the host read from the client info
                // doesn't match, case-insensitively. A failure only logs a warning and doesn't
                // block the launch.
                if (!string.Equals(host, "play.example", StringComparison.OrdinalIgnoreCase))
                {
                    Installer.WriteClientInfo(installDir);
                    Installer.SetManifestServer(installDir);
                    Log.Info("адрес сервера в clientinfo обновлён на play.example:" + 6900);
                }
            }
            catch (Exception e) { Log.Warn("clientinfo: " + e.Message); }
            ApplyScreenFit(false);
            List<string> miss = Installer.MissingDgVoodoo(installDir);
            if (miss.Count > 0)
            {
                ShowError("Для запуска не хватает файлов графики.",
                    "Похоже, антивирус удалил их. Нажмите «ПОЧИНИТЬ» — лаунчер скачает файлы заново.", StartPlay, manifest != null);
                return;
            }
            // A running copy of the game just updates the status text instead of starting a second
            // instance.
            if (Installer.GameAlreadyRunning(installDir))
            {
                opStatus = "Игра уже запущена";
                opDetail = "игра уже работает — переключитесь в её окно";
                Invalidate();
                return;
            }
            Process game;
            // A launch failure reported as a LauncherException gets a retryable error. Other
            // exceptions are not caught here.
            try { game = Installer.LaunchGame(installDir); }
            catch (LauncherException lx) { ShowError(lx.Message, lx.Hint, StartPlay, false); return; }

            opStatus = "Запускаем игру…";
            opDetail = "рабочая папка " + installDir;
            Invalidate();
            Log.Info("ждём старта игры…");
            Task.Run(() =>
            {
                bool exited = false;
                string title = "";
                try
                {
                    // Polls every 400 ms for up to 10 s and stops early when the process exits or
                    // its main window title contains "error" in any case. A non-empty title is
                    // remembered even if later polls return an empty one.
                    DateTime until = DateTime.UtcNow.AddSeconds(10);
                    while (DateTime.UtcNow < until)
                    {
                        Thread.Sleep(400);
                        if (game == null) break;
                        if (game.HasExited) { exited = true; break; }
                        game.Refresh();
                        string t = game.MainWindowTitle;
                        if (!string.IsNullOrEmpty(t)) title = t;
                        if (t != null && t.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) break;
                    }
                }
                catch { }
                bool errorWindow = title != null && title.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0;
                bool alive = game != null && !exited;
                Ui(() =>
                {
                    if (errorWindow)
                    {
                        try { if (game.HasExited) { int c = game.ExitCode; } } catch { }
                        Log.Error("игра открыла окно ошибки: \"" + title + "\"");
                        // The first error window in a session also applies the screen fallback
                        // settings once, before showing the error with retry and optional repair.
                        if (!screenFallbackTried)
                        {
                            screenFallbackTried = true;
                            string info;
                            ScreenFit.Fallback(installDir, m => Log.Info(m), out info);
                            screenInfo = info;
                        }
                        ShowError("Игра запустилась, но ругается на графику.",
                            "Что помогает: закрыть другие копии игры, запустить лаунчер в активной сессии Windows или нажать «ПОЧИНИТЬ» — перекачаем файлы графики.", StartPlay, manifest != null);
                        return;
                    }
                    // A process that is still alive with no error title counts as started, and the
                    // launcher minimises itself. A process that has exited leads to the
                    // graphics-file check and an error whose hint depends on its result.
                    if (alive)
                    {
                        Log.Info("игра запущена (окно: \"" + title + "\"), сворачиваем лаунчер");
                        opStatus = "Игра запущена — удачной охоты!";
                        opDetail = "лаунчер свернулся — вернитесь, если нужно проверить файлы";
                        Invalidate();
                        WindowState = FormWindowState.Minimized;
                    }
                    else
                    {
                        int code = -1;
                        try { if (game != null && game.HasExited) code = game.ExitCode; } catch { }
                        Log.Error("игра завершилась сразу, код " + code);
                        List<string> miss2 = Installer.MissingDgVoodoo(installDir);
                        string hint = miss2.Count > 0
                            ? "Похоже, антивирус удалил файлы графики. Нажмите «ПОЧИНИТЬ» — вернём их на место."
                            : "Проверьте журнал игры. «ПОЧИНИТЬ» проверит и восстановит файлы.";
                        ShowError("Игра закрылась сразу после запуска.", hint, StartPlay, manifest != null);
                    }
                });
            });
        }

        // ---- самообновление лаунчера ---------------------------------------

        void StartSelfUpdate()
        {
            // Needs the manifest's launcher entry. Updater.Download fetches the new executable,
            // Updater.Apply hands it off, and the form closes from the UI thread.
            if (busy || manifest == null || manifest.Launcher == null) return;
            ClearError();
            busy = true; opBusy = true; opMarquee = true; opShowPercent = false;
            opStatus = "Обновляем лаунчер"; opDetail = "скачиваем версию " + manifest.Launcher.Version + "…";
            Invalidate();
            Log.Info("=== самообновление лаунчера до " + manifest.Launcher.Version + " ===");
            Task.Run(() =>
            {
                try
                {
                    string exe = Updater.Download(opt, manifest.Launcher);
                    // Apply runs here, before Close, so a failed exe swap reaches the catch below
                    // and the launcher quits right after handing it off.
                    Updater.Apply(exe);
                    Ui(() =>
                    {
                        opStatus = "Лаунчер обновится и перезапустится";
                        opDetail = "новый файл скачан и проверен";
                        Invalidate();
                        Log.Info("перезапуск для замены exe");
                        Close();
                    });
                }
                catch (Exception e)
                {
                    Log.Error("self-update: " + e);
                    // Passing a null retry action leaves «ПОВТОРИТЬ» dimmed, so the hint points to
                    // a manual download instead.
                    ShowError("Не удалось обновить лаунчер — скачайте новый со страницы play.example/ro/.",
                        "Скачайте новую версию вручную: play.example/ro/", null, false);
                }
            });
        }

        // ---- мелочи --------------------------------------------------------

        static string HumanFileNote(string name)
        {
            // Case-insensitive substring checks, where the first match wins, so the order of the
            // checks decides the label. Null, empty or unknown names get the generic label.
            if (string.IsNullOrEmpty(name)) return "файлы игры";
            string n = name.ToLowerInvariant();
            if (n.IndexOf("data.grf") >= 0) return "данные игры";
            if (n.IndexOf("prerenewal") >= 0) return "карты и предметы";
            if (n.IndexOf("rdata") >= 0) return "доп. данные";
            if (n.IndexOf("ru.grf") >= 0) return "наши файлы";
            if (n.EndsWith(".grf")) return "файлы игры";
            if (n.IndexOf("ragnarok") >= 0) return "запуск игры";
            return "файлы игры";
        }

        static void TryDelete(string path)
        {
            // Deletes only an existing file, and a failure is logged instead of thrown, so cleanup
            // never interrupts the flow that called it.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { Log.Warn("не удалось удалить " + path + ": " + e.Message); }
        }
    }
}
