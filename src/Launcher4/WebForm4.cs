/*
 * Hosts the launcher's HTML interface in a borderless WinForms window backed by WebView2. On load
 * it unpacks the payload, points native DLL and assembly lookup at the payload's bin folder, sizes
 * the window, creates the WebView with a per-user profile folder, and adds a tray icon. When the
 * core is ready, browser features are switched off, a virtual host name is mapped to the web
 * folder, and the first completed navigation builds a UiBridge4 wired to SendJson, Dispatch and
 * WindowCmd. Page messages reach the bridge through OnWebMessage, and replies return through
 * SendJson, which moves to the UI thread when needed. If a screenshot path is given, a scripted
 * sequence of clicks, typing and captures runs after boot and then tries to close the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelnoVio.Launcher4
{
    // Лаунчер 4: форма на WebView2. Мост C#↔JS: PostWebMessageAsJson вниз, WebMessageReceived вверх.
    public class WebForm4 : Form
    {
        readonly Config _cfg;
        readonly CliOptions _opt;
        WebView2 _view;
        UiBridge4 _bridge;
        /// <summary>
        /// Set on the first NavigationCompleted so that the bridge is built and booted only once,
        /// even when later navigations fire the same handler.
        /// </summary>
        bool _coreReady;
        /// <summary>
        /// Set to true just before Close when environment creation or core initialization fails; it
        /// is static, so it can still be read after this form is gone.
        /// </summary>
        public static bool FallbackNeeded = false;
        NotifyIcon _tray;

        /// <summary>
        /// Native calls for dragging and bringing forward the borderless window, and for loading
        /// the WebView2 native loader from the payload bin folder.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string path);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string path);

        /// <summary>
        /// Sets only the window's look; payload, sizing, WebView and tray setup wait for OnLoad.
        /// </summary>
        public WebForm4(Config cfg, CliOptions opt)
        {
            _cfg = cfg;
            _opt = opt;
            FormBorderStyle = FormBorderStyle.None;          // свой заголовок в HTML
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            MinimumSize = new Size(780, 540);
            Text = "Северная Гавань — лаунчер 4";
            BackColor = Color.FromArgb(5, 5, 16);
            // If icon extraction throws, the default icon stays; CreateTray later reuses whatever
            // Icon holds.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // Must run first, because PrepareWebViewRuntime reads Payload4.BinDir and
                // OnViewReady later maps Payload4.WebDir. Runtime preparation has to come before
                // CreateView so that the WebView2 assemblies can be resolved from bin when
                // WebView2 types are first touched. Any exception in this chain shows a message
                // box and closes the form.
                Payload4.Ensure();
                PrepareWebViewRuntime();
                PlaceWindow();
                CreateView();
                CreateTray();
            }
            catch (Exception ex)
            {
                Log.Error("UI не запустился: " + ex);
                MessageBox.Show("Не удалось запустить интерфейс лаунчера.\n" + ex.Message, "Северная Гавань",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// With both SizeW and SizeH positive, the window uses that size, clamped to at least
        /// 640x480. MinimumSize is lowered so the constructor's 780x540 does not block smaller
        /// sizes, and the window is pinned at the origin. Otherwise the size is derived from the
        /// working area.
        /// </summary>
        void PlaceWindow()
        {
            Rectangle wa;
            // If querying the primary screen throws, a 1600x900 area is assumed.
            try { wa = Screen.PrimaryScreen.WorkingArea; } catch { wa = new Rectangle(0, 0, 1600, 900); }
            if (_opt.SizeW > 0 && _opt.SizeH > 0)
            {
                int w = Math.Max(640, _opt.SizeW);
                int h = Math.Max(480, _opt.SizeH);
                MinimumSize = new Size(640, 480);
                ClientSize = new Size(w, h);
                Location = new Point(0, 0);
                Log.Info("UI: размер окна задан вручную " + w + "x" + h);
                return;
            }
            // Example: a 1920x1040 area gives W=min(1500,1612)=1500 and H=min(960,915)=915,
            // centred at (210,62). A 1280x680 area gives W=1075, but H is raised to the 700 floor.
            // That is taller than the area, so Top becomes (680-700)/2=-10.
            int W = (int)Math.Min(1500.0, wa.Width * 0.84);
            int H = (int)Math.Min(960.0, wa.Height * 0.88);
            W = Math.Max(1040, Math.Min(wa.Width, W));
            H = Math.Max(700, Math.Min(wa.Height, H));
            ClientSize = new Size(W, H);
            Location = new Point(wa.Left + (wa.Width - W) / 2, wa.Top + (wa.Height - H) / 2);
        }

        /// <summary>
        /// SetDllDirectory adds bin to the native DLL search path. The AssemblyResolve handler
        /// serves any assembly whose simple name matches a .dll in bin, and returns null otherwise
        /// so that normal resolution failure continues. The handler stays attached for the life of
        /// the process.
        /// </summary>
        void PrepareWebViewRuntime()
        {
            string bin = Payload4.BinDir;
            SetDllDirectory(bin);

            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                try
                {
                    // A requested name such as "Microsoft.Web.WebView2.Core, Culture=neutral"
                    // becomes the file name "Microsoft.Web.WebView2.Core.dll".
                    string name = new AssemblyName(args.Name).Name + ".dll";
                    string p = Path.Combine(bin, name);
                    if (File.Exists(p)) return Assembly.LoadFrom(p);
                }
                catch { }
                return null;
            };

            // Preloads both managed WebView2 assemblies from bin. A missing file is skipped, and a
            // load error is swallowed.
            string[] managed = { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll" };
            foreach (string m in managed)
            {
                string p = Path.Combine(bin, m);
                if (File.Exists(p))
                {
                    try { Assembly.LoadFrom(p); } catch { }
                }
            }

            {
                // Preloads the native loader into the process when it exists; the returned handle
                // is ignored.
                string loader = Path.Combine(bin, "WebView2Loader.dll");
                if (File.Exists(loader)) { try { LoadLibraryW(loader); } catch { } }
            }
        }

        void CreateView()
        {
            _view = new WebView2();
            _view.Dock = DockStyle.Fill;
            // Matches the form's BackColor, so the control area keeps the same colour until the
            // page paints.
            _view.DefaultBackgroundColor = Color.FromArgb(5, 5, 16);
            Controls.Add(_view);

            // Клик по WebView2 забирает фокус ввода.
            _view.MouseDown += delegate { try { _view.Focus(); } catch { } };

            _view.CoreWebView2InitializationCompleted += OnViewReady;
            // With an explicit size, the size is applied again each time Shown fires, with
            // MaximumSize lifted first. This overrides any change to the client size between
            // PlaceWindow and showing, and the actual result is logged.
            if (_opt.SizeW > 0 && _opt.SizeH > 0)
            {
                EventHandler restoreSize = delegate {
                    try
                    {
                        MaximumSize = new Size(10000, 10000);
                        ClientSize = new Size(Math.Max(640, _opt.SizeW), Math.Max(480, _opt.SizeH));
                        Log.Info("UI: фактический размер окна " + ClientSize.Width + "x" + ClientSize.Height);
                    }
                    catch (Exception exSize)
                    {
                        Log.Warn("размер окна: " + exSize.Message);
                    }
                };
                Shown += restoreSize;
            }

            // Browser profile data lives under LocalApplicationData\PelnoVio\webview2.
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelnoVio", "webview2");
            // A null browser folder makes WebView2 use the installed runtime, and the profile goes
            // to userData. The continuation is not tied to the UI thread, so both the failure path
            // and the success path reach the control through BeginInvoke.
            CoreWebView2Environment.CreateAsync(null, userData, null).ContinueWith(delegate(Task<CoreWebView2Environment> t)
            {
                // On failure, the fallback flag is raised before closing so that it can be read
                // afterwards.
                if (t.IsFaulted)
                {
                    FallbackNeeded = true;
                    Log.Error("WebView2: " + t.Exception);
                    BeginInvoke((Action)delegate { Close(); });
                    return;
                }
                try
                {
                    // The returned task is not awaited. Success or failure arrives through
                    // CoreWebView2InitializationCompleted, which is OnViewReady.
                    BeginInvoke((Action)delegate { _view.EnsureCoreWebView2Async(t.Result); });
                }
                catch (Exception ex)
                {
                    Log.Error("WebView2 init: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// On failure, sets FallbackNeeded and closes. On success it switches off context menus,
        /// dev tools, the status bar, zoom controls and browser accelerator keys, and maps the
        /// virtual host. It then applies an optional zoom, attaches handlers and navigates. Errors
        /// in the settings are only logged, and startup continues.
        /// </summary>
        void OnViewReady(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                FallbackNeeded = true;
                Log.Error("WebView2 не инициализировался: " + e.InitializationException);
                Close();
                return;
            }
            CoreWebView2 core = _view.CoreWebView2;
            try
            {
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.SetVirtualHostNameToFolderMapping(
                    "sk.local", Payload4.WebDir, CoreWebView2HostResourceAccessKind.Allow);
            }
            catch (Exception ex) { Log.Warn("настройки WebView2: " + ex.Message); }

            // A zoom value of zero or below leaves the default factor unchanged.
            if (_opt.Zoom > 0)
            {
                try { _view.ZoomFactor = _opt.Zoom; Log.Info("UI: zoom " + _opt.Zoom); }
                catch (Exception ex) { Log.Warn("zoom: " + ex.Message); }
            }

            core.WebMessageReceived += OnWebMessage;
            core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs pe)
            {
                Log.Error("WebView2 process failed: " + pe.ProcessFailedKind);
            };

            // Logs every navigation, but the bridge is built only on the first one, whether or not
            // that navigation succeeded.
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs ne)
            {
                Log.Info("UI: навигация success=" + ne.IsSuccess + " status=" + ne.WebErrorStatus);
                if (_coreReady) return;
                _coreReady = true;
                try { _view.Focus(); } catch { }
                // All three callbacks are assigned before Boot, so anything Boot sends already has
                // a route back to the page.
                _bridge = new UiBridge4(_cfg, _opt);
                _bridge.Send = SendJson;
                _bridge.Ui = Dispatch;
                _bridge.Window = WindowCmd;
                _bridge.Boot();
                // The scripted test runs on the thread pool, and only when ShotPath is set.
                if (!string.IsNullOrEmpty(_opt.ShotPath)) Task.Run(new Action(ShotAfterBoot));
            };
            // Called last, so every handler is attached before any NavigationCompleted can fire.
            core.Navigate("https://sk.local/index.html");
        }

        // единый путь отправки в UI (может вызываться из фоновых потоков)
        bool SendJson(string json)
        {
            // Once the form is disposed or has no handle, messages are dropped and false is
            // returned. From a background thread the send is queued with BeginInvoke and true is
            // returned at once, so true there means queued, not delivered.
            if (IsDisposed || !IsHandleCreated) return false;
            try
            {
                if (InvokeRequired) { BeginInvoke((Action)delegate { SendJsonInner(json); }); return true; }
                return SendJsonInner(json);
            }
            catch (Exception ex) { Log.Warn("UI send: " + ex.Message); return false; }
        }

        bool SendJsonInner(string json)
        {
            try
            {
                // Returns false before the core exists, for example when something sends before
                // initialization has finished.
                if (_view == null || _view.CoreWebView2 == null) return false;
                _view.CoreWebView2.PostWebMessageAsJson(json);
                return true;
            }
            catch (Exception ex) { Log.Warn("UI send: " + ex.Message); return false; }
        }

        void Dispatch(Action a)
        {
            // Null actions are ignored. From another thread the action is queued asynchronously;
            // on the UI thread it runs at once. Exceptions are logged, not rethrown.
            if (a == null) return;
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch (Exception ex) { Log.Warn("UI dispatch: " + ex.Message); }
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            // Reads the message as JSON; if that throws, it tries the string form, and if that
            // also throws the message is dropped.
            try { json = e.WebMessageAsJson; }
            catch { try { json = e.TryGetWebMessageAsString(); } catch { return; } }
            if (string.IsNullOrEmpty(json)) return;
            // если пришла строка, обернувшаяся в кавычки — разворачиваем
            if (json.Length >= 2 && json[0] == '"')
            {
                try
                {
                    var wrap = new Dictionary<string, object>();
                    wrap["v"] = J.Parse(json);
                    json = J.Str(wrap, "v", json);
                }
                catch { }
            }
            // _bridge stays null until the first navigation completes, so messages before then are
            // silently ignored.
            try { if (_bridge != null) _bridge.Command(json); }
            catch (Exception ex) { Log.Warn("UI команда: " + ex.Message); }
        }

        // --- Трей ---
        public void RestoreWindow()
        {
            try
            {
                // Marshals itself to the UI thread. It then undoes both the "tray" hide
                // (ShowInTaskbar false) and minimisation before raising the window.
                if (InvokeRequired) { BeginInvoke((Action)RestoreWindow); return; }
                ShowInTaskbar = true;
                Visible = true;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
                BringToFront();
                ShowWindow(Handle, 9);      // SW_RESTORE
                ShowWindow(Handle, 5);      // SW_SHOW
                // The window is made topmost only around SetForegroundWindow and then set back, so
                // it comes to the front without staying above other windows.
                SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x40 | 0x2 | 0x1); // TOPMOST, не двигать/размер
                SetForegroundWindow(Handle);
                SetWindowPos(Handle, new IntPtr(-2), 0, 0, 0, 0, 0x40 | 0x2 | 0x1); // снять TOPMOST, оставить на переднем плане
                SwitchToThisWindow(Handle, true);
                Log.Info("UI: окно лаунчера возвращено на передний план");
            }
            catch (Exception ex) { Log.Warn("вернуть окно: " + ex.Message); }
        }

        void CreateTray()
        {
            try
            {
                // The icon copies the form's Icon. "Open" calls RestoreWindow, "Exit" closes the
                // form, and the icon is disposed on FormClosed. If creation fails, only a warning
                // is logged and the window works without a tray.
                _tray = new NotifyIcon();
                _tray.Icon = Icon;
                _tray.Text = "Северная Гавань — лаунчер";
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.Items.Add("Открыть лаунчер", null, delegate { RestoreWindow(); });
                menu.Items.Add("Выход", null, delegate { Close(); });
                _tray.ContextMenuStrip = menu;
                _tray.DoubleClick += delegate { RestoreWindow(); };
                FormClosed += delegate { _tray.Dispose(); };
                _tray.Visible = true;
                Log.Info("трей: иконка лаунчера создана");
            }
            catch (Exception ex) { Log.Warn("трей: " + ex.Message); }
        }

        // --- Окно (драг/свернуть/закрыть — вызываются из UiBridge4) ---
        void WindowCmd(string cmd)
        {
            // Commands come from UiBridge4; unknown strings are ignored. "drag" releases mouse
            // capture and sends message 0xA1 with 0x2 to the form's own handle.
            switch (cmd)
            {
                case "drag":
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, 0x2, 0);
                    break;
                case "min":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "max":
                    // Toggles between maximized and normal.
                    WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case "close":
                    Close();
                    break;
                case "show":
                    RestoreWindow();
                    break;
                case "tray":
                    try
                    {
                        // Hiding also removes the taskbar button, so the tray icon is the way back
                        // in; RestoreWindow reverses both.
                        ShowInTaskbar = false;
                        Hide();
                        Log.Info("UI: свёрнуто в трей");
                    }
                    catch (Exception ex) { Log.Warn("трей: " + ex.Message); }
                    break;
            }
        }

        // --- Автотест UI: после загрузки выполняет заданные клики/ввод и сохраняет скриншоты окна ---
        async void ShotAfterBoot()
        {
            try
            {
                await Task.Delay(Math.Max(600, _opt.ShotDelayMs));
                await (Task)Invoke(new Func<Task>(Dispatch2));
            }
            catch (Exception ex) { Log.Error("скриншот: " + ex.Message); }
            finally { try { Close(); } catch { } }
        }

        /// <summary>
        /// Runs on the UI thread. The order is: optional click, first screenshot, second and third
        /// clicks, typing into #botLogin, password fill with optional bot setup and start, second
        /// screenshot, and bot stop. The first click and first screenshot have their own try
        /// blocks. An exception in the second click or the second screenshot skips every later
        /// step, because they share one outer try.
        /// </summary>
        async Task Dispatch2()
        {
                var core = _view.CoreWebView2;
                if (!string.IsNullOrEmpty(_opt.ClickSel))
                {
                    try
                    {
                        // The selector is embedded through J.Serialize. ExecuteScriptAsync returns
                        // the script's last value, 'clicked' or 'no-element', as JSON text, and
                        // that text is logged.
                        string script = "var el=document.querySelector(" + J.Serialize(_opt.ClickSel)
                            + "); if(el){el.click(); 'clicked'} else {'no-element'}";
                        string r = await core.ExecuteScriptAsync(script);
                        Log.Info("UI клик " + _opt.ClickSel + " -> " + r);
                        // Waits at least 800 ms or half of ShotDelayMs; for example, 3000 gives
                        // 1500.
                        await Task.Delay(Math.Max(800, _opt.ShotDelayMs / 2));
                    }
                    catch (Exception ex) { Log.Warn("UI клик: " + ex.Message); }
                }
                try
                {
                    // Creates the target folder when missing, then writes the PNG capture of the
                    // page, replacing any existing file.
                    string dir = Path.GetDirectoryName(Path.GetFullPath(_opt.ShotPath));
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    using (FileStream fs = new FileStream(_opt.ShotPath, FileMode.Create, FileAccess.Write))
                    {
                        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                        await fs.FlushAsync();
                    }
                    long fi = new System.IO.FileInfo(_opt.ShotPath).Length;
                    // A file of 100 bytes or less is logged as an empty screenshot.
                    if (fi > 100) Log.Info("скриншот: " + _opt.ShotPath + " (" + fi + " Б)"); else Log.Error("скриншот пустой");
                }
                catch (Exception ex) { Log.Error("скриншот: " + ex.Message); }
                try
                {
                    // второй клик после первого скриншота (напр. переход на вкладку "Боты")
                    if (!string.IsNullOrEmpty(_opt.Click2Sel))
                    {
                        string script2 = "var el=document.querySelector(" + J.Serialize(_opt.Click2Sel)
                            + "); if(el){el.click(); 'clicked'} else {'no-element'}";
                        string r2 = await core.ExecuteScriptAsync(script2);
                        Log.Info("UI клик2 " + _opt.Click2Sel + " -> " + r2);
                    }
                    if (!string.IsNullOrEmpty(_opt.Click3Sel))
                    {
                        try
                        {
                            string script3 = "var el=document.querySelector(" + J.Serialize(_opt.Click3Sel)
                                + "); if(el){el.click(); 'clicked'} else {'no-element'}";
                            string r3 = await core.ExecuteScriptAsync(script3);
                            Log.Info("UI клик3 " + _opt.Click3Sel + " -> " + r3);
                        }
                        catch (Exception ex) { Log.Warn("UI клик3: " + ex.Message); }
                    }
                    if (!string.IsNullOrEmpty(_opt.TypeText))
                    {
                        try
                        {
                            // Focuses #botLogin, then types real keystrokes through TypeUnicode,
                            // so the page receives keyboard input rather than a set value. The
                            // keystrokes go to whatever has focus at that moment.
                            string focusScript = "var el=document.querySelector('#botLogin'); if(el){el.focus(); 'focused'} else {'no'}";
                            string focusResult = await core.ExecuteScriptAsync(focusScript);
                            await Task.Delay(300);
                            TypeUnicode(_opt.TypeText);
                            await Task.Delay(300);
                            // Logs the active element's id and the field's value, read-only and
                            // disabled state, pointer-events, visibility and z-index after typing.
                            string diag = await core.ExecuteScriptAsync(
                                "(function(){var e=document.activeElement;var i=document.querySelector('#botLogin');" +
                                "var cs=i?getComputedStyle(i):null;return JSON.stringify({active:e?e.id:''," +
                                "val:i?i.value:'',ro:i?i.readOnly:null,dis:i?i.disabled:null,pe:cs?cs.pointerEvents:''," +
                                "vis:cs?cs.visibility:'',z:cs?cs.zIndex:''});})()");
                            Log.Info("UI ввод теста: focus=" + focusResult + " diag=" + diag);
                            // If the field is still empty after typing, sets 'test' and fires a
                            // bubbling input event so page listeners react.
                            await core.ExecuteScriptAsync(
                                "(function(){var i=document.querySelector('#botLogin');if(i&&!i.value){i.value='test';" +
                                "i.dispatchEvent(new Event('input',{bubbles:true}));}})()");
                        }
                        catch (Exception ex) { Log.Warn("UI ввод теста: " + ex.Message); }
                    }
                    if (!string.IsNullOrEmpty(_opt.Type2Text))
                    {
                        try
                        {
                            // The password is set directly and an input event is fired; no
                            // keystrokes are used here.
                            await core.ExecuteScriptAsync("(function(){var i=document.querySelector('#botPass'); if(i){i.focus(); i.value='test123'; i.dispatchEvent(new Event('input',{bubbles:true}));}})()");
                            await Task.Delay(200);
                            Log.Info("UI ввод теста пароля выполнен");
                            if (_opt.BotAuto)
                            {
                                // Opens the bot screen through botTopBtn unless it is already
                                // displayed as flex. It fills the form from the options, with
                                // defaults "test", "test123", "1", "", "farm", and "" for the
                                // remaining text fields. It ticks fRules by clicking it, so its
                                // handlers run, only when it is unchecked, then clicks fSave.
                                string setup = "(function(){var s=document.getElementById('botScreen'); if(s && s.style.display!=='flex'){var b=document.getElementById('botTopBtn'); if(b)b.click();} " +
                                    "var l=document.getElementById('fLogin'),p=document.getElementById('fPass'),c=document.getElementById('fChar'),m=document.getElementById('fMap'),ro=document.getElementById('fRole'); " +
                                    "if(l)l.value=" + J.Serialize(_opt.BotLogin ?? "test") + "; if(p)p.value=" + J.Serialize(_opt.BotPass ?? "test123") + "; if(c)c.value=" + J.Serialize(_opt.BotChar ?? "1") + "; if(m)m.value=" + J.Serialize(_opt.BotMap ?? "") + "; if(ro)ro.value=" + J.Serialize(_opt.BotRole ?? "farm") + "; " +
                                    "var fi=document.getElementById('fItems'),fz=document.getElementById('fZeny'); if(fi)fi.value=" + J.Serialize(_opt.BotFarmItems ?? "") + "; if(fz)fz.checked=" + (_opt.BotFarmZeny ? "true" : "false") + "; " +
                                    "var fa=document.getElementById('fAuto'); if(fa)fa.checked=" + (_opt.BotFarmAuto ? "true" : "false") + "; " +
                                    "var fs=document.getElementById('fSkill'); if(fs)fs.value=" + J.Serialize(_opt.BotAttackSkill ?? "") + "; " +
                                    "var r=document.getElementById('fRules'); if(r&&!r.checked)r.click(); " +
                                    "var sv=document.getElementById('fSave'); if(sv)sv.click();})()";
                                await core.ExecuteScriptAsync(setup);
                                await Task.Delay(900);
                                // Clicks fStart only if it is enabled. The waits around it leave
                                // time for the save and start to take effect.
                                await core.ExecuteScriptAsync("(function(){var b=document.getElementById('fStart'); if(b&&!b.disabled)b.click();})()");
                                await Task.Delay(1200);
                                if (_opt.BotTray)
                                {
                                    await core.ExecuteScriptAsync("(function(){var b=document.getElementById('fTray'); if(b)b.click();})()");
                                    await Task.Delay(1200);
                                    Log.Info("UI bot-tray: окно свёрнуто в трей, бот оставлен");
                                }
                                // Reports the password length rather than its value, together with
                                // screen state, rules, start state and log size.
                                string diagAuto = await core.ExecuteScriptAsync("(function(){var l=document.getElementById('fLogin'),p=document.getElementById('fPass'),s=document.getElementById('fStart'),r=document.getElementById('fRules'),sc=document.getElementById('botScreen'),lg=document.getElementById('fLog');return JSON.stringify({screen:sc?sc.style.display:'',login:l?l.value:'',passLen:p?p.value.length:0,rules:r?r.checked:null,startDisabled:s?s.disabled:null,logLen:lg?lg.textContent.length:0});})()");
                                Log.Info("UI bot-auto: " + diagAuto);
                            }
                        }
                        catch (Exception ex) { Log.Warn("UI ввод теста2: " + ex.Message); }
                    }
                    if (!string.IsNullOrEmpty(_opt.Shot2Path))
                    {
                        // A Shot2DelayMs of zero or below falls back to a 2500 ms wait.
                        int delay2 = _opt.Shot2DelayMs > 0 ? _opt.Shot2DelayMs : 2500;
                        await Task.Delay(delay2);
                        string dir2 = Path.GetDirectoryName(Path.GetFullPath(_opt.Shot2Path));
                        if (!string.IsNullOrEmpty(dir2) && !Directory.Exists(dir2)) Directory.CreateDirectory(dir2);
                        using (FileStream fs2 = new FileStream(_opt.Shot2Path, FileMode.Create, FileAccess.Write))
                        {
                            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs2);
                            await fs2.FlushAsync();
                        }
                        Log.Info("скриншот2: " + _opt.Shot2Path + " (" + new System.IO.FileInfo(_opt.Shot2Path).Length + " Б)");
                        if (_opt.BotAuto)
                        {
                            try
                            {
                                // Stops the bot started above only when BotAuto is set, then logs
                                // the last 400 characters of fLog and the fStatus text.
                                await core.ExecuteScriptAsync("(function(){var b=document.getElementById('fStop'); if(b&&!b.disabled)b.click();})()");
                                await Task.Delay(1200);
                                string diagStop = await core.ExecuteScriptAsync("(function(){var p=document.getElementById('fLog'),s=document.getElementById('fStatus');return JSON.stringify({logTail:p?p.textContent.slice(-400):'',status:s?s.textContent:''});})()");
                                Log.Info("UI bot-auto stop: " + diagStop);
                            }
                            catch (Exception stopEx) { Log.Warn("UI bot stop test: " + stopEx.Message); }
                        }
                    }
                }
                catch (Exception ex) { Log.Error("скриншот2: " + ex.Message); }
        }

        /// <summary>
        /// Sends each character as a key-down then a key-up with the Unicode flag and virtual key
        /// 0, sleeping 25 ms between characters. It blocks the calling thread, here the UI thread,
        /// for the whole text.
        /// </summary>
        static void TypeUnicode(string text)
        {
            const uint KEYEVENTF_UNICODE = 0x0004;
            const uint KEYEVENTF_KEYUP = 0x0002;
            foreach (char c in text)
            {
                keybd_event(0, (byte)c, KEYEVENTF_UNICODE, UIntPtr.Zero);
                keybd_event(0, (byte)c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP, UIntPtr.Zero);
                System.Threading.Thread.Sleep(25);
            }
        }

        [DllImport("user32.dll")]
        static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        // Перед выходом: если поставлено обновление — запускаем помощник-подмену exe.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks the bridge to prepare the pending update. Success and failure-with-reason are
            // logged, and an empty reason is silent. This is skipped when the bridge was never
            // created, for example when the form closes before the first navigation.
            Log.Info("UI: окно закрывается (" + e.CloseReason + ")");
            try
            {
                if (_bridge != null)
                {
                    string why;
                    if (_bridge.PrepareUpdateOnExit(out why))
                        Log.Info("самообновление: подмена exe выполнится после выхода");
                    else if (!string.IsNullOrEmpty(why))
                        Log.Warn("самообновление: помощник не запустился: " + why);
                }
            }
            catch (Exception ex) { Log.Warn("самообновление при закрытии: " + ex.Message); }
            base.OnFormClosing(e);
        }

        // Тянуть за самую границу frameless-окна: хит-тест по координатам мыши.
        protected override void WndProc(ref Message m)
        {
            // Handled only in the normal window state, so a maximized window gets no resize edges.
            // Base handling runs first, and the result is changed only when it is 1.
            if (m.Msg == 0x84 && WindowState == FormWindowState.Normal) // WM_NCHITTEST
            {
                base.WndProc(ref m);
                if ((IntPtr)m.Result == new IntPtr(1))
                {
                    long lp = m.LParam.ToInt64();
                    // LParam holds screen coordinates as signed 16-bit halves, so negative
                    // positions on monitors left of or above the primary one keep their sign. They
                    // are then converted to client coordinates.
                    Point p = PointToClient(new Point((int)(short)(lp & 0xFFFF), (int)(short)((lp >> 16) & 0xFFFF)));
                    const int B = 6;
                    // A point within 6 px of a side counts as that edge, and corners are checked
                    // before single edges. Example: in a 1500x915 client, (3,400) matches only L
                    // and gets 10; (1497,912) matches R and D and gets 17.
                    bool L = p.X <= B, R = p.X >= ClientSize.Width - B, T = p.Y <= B, D = p.Y >= ClientSize.Height - B;
                    if (T && L) { m.Result = new IntPtr(13); return; }
                    if (T && R) { m.Result = new IntPtr(14); return; }
                    if (D && L) { m.Result = new IntPtr(16); return; }
                    if (D && R) { m.Result = new IntPtr(17); return; }
                    if (L) { m.Result = new IntPtr(10); return; }
                    if (R) { m.Result = new IntPtr(11); return; }
                    if (T) { m.Result = new IntPtr(12); return; }
                    if (D) { m.Result = new IntPtr(15); return; }
                }
                // Returns without calling base again, whether or not the result was replaced.
                return;
            }
            base.WndProc(ref m);
        }
    }
}
