/*
 * Adds an AutoCAD plug-in that hosts a web page in a dockable palette and exchanges drawings with
 * it as DXF text. Ribbon buttons and typed commands both end in Commands.Show, which creates the
 * single palette and WebPanel on first use and can ask the page to switch view. WebPanel starts a
 * WebView2 browser, limits in-panel navigation to the configured origin and a few listed hosts,
 * and talks to the page in JSON messages. The page's "hello" marks it ready and flushes messages
 * queued before it, "getDrawing" exports the active drawing, and "openDxf" saves the sent text and
 * opens it as a new drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PeltaVel
{
    /// <summary>
    /// Holds the version and the addresses the panel may load; Site and Origin are recomputed from
    /// the environment on every read, not cached.
    /// </summary>
    public static class Config
    {
        public const string Version = "0.1.0";

        // Overridable for testing: set PELTAVEL_URL to point the panel at a
        // local server instead of the production site.
        public static string Site
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("PELTAVEL_URL");
                // Blank or whitespace-only values fall back to the built-in site; otherwise
                // surrounding spaces are trimmed.
                string u = string.IsNullOrWhiteSpace(s) ? "https://www.peltavel.example/" : s.Trim();
                return u.EndsWith("/") ? u : u + "/";
            }
        }

        public static string Origin => new Uri(Site).GetLeftPart(UriPartial.Authority);

        // Other hosts the panel may load over https: the sign-in backend
        // (Supabase) and the Cloudflare captcha widget.
        public static readonly string[] AllowedHosts = new[]
        {
            "your-project-ref.supabase.co",
            "challenges.cloudflare.com",
        };
    }

    /// <summary>
    /// AutoCAD calls Initialize when the assembly is loaded and Terminate on shutdown.
    /// </summary>
    public class Plugin : IExtensionApplication
    {
        public void Initialize()
        {
            // No drawing may be open at load time, so the greeting is only written when an active
            // document exists.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
                doc.Editor.WriteMessage("\nMobius-Lab " + Config.Version + " loaded: see the PeltaVel ribbon tab, or type PELTAVEL.\n");
            try { MobiusRibbon.Init(); } catch { /* the tab is optional - never stop the plug-in loading */ }
        }
        public void Terminate() { }
    }

    /// <summary>
    /// Instance command methods share the static palette and panel, so every document and every
    /// command reuses one panel.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// Set once by Show together with panel; the null check on palette is what keeps a second
        /// palette from being created.
        /// </summary>
        static PaletteSet palette;
        static WebPanel panel;

        static WebPanel Show(string view)
        {
            if (palette == null)
            {
                // The fixed GUID identifies the palette set to AutoCAD so its size and docking are
                // remembered between sessions.
                palette = new PaletteSet("PeltaVel", "PELTAVEL", new Guid("6f1c9a52-3b7e-4d0a-9c1e-5a8d2b4f7e10"));
                palette.Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton |
                                PaletteSetStyles.ShowPropertiesMenu;
                palette.MinimumSize = new Size(380, 520);
                palette.DockEnabled = DockSides.Left | DockSides.Right;
                panel = new WebPanel();
                palette.Add("PeltaVel", panel);
            }
            palette.Visible = true;
            // A null view only reveals the palette; otherwise Go sends a "go" message, queued if
            // the page has not said hello yet.
            if (view != null) panel.Go(view);
            return panel;
        }

        [CommandMethod("PELTAVEL", CommandFlags.Session)]
        public void OpenPanel() { Show(null); }

        [CommandMethod("MLDRAINAGE", CommandFlags.Session)]
        public void Drainage() { Show("drain"); }

        [CommandMethod("MLSEWER", CommandFlags.Session)]
        public void Sewer() { Show("sewer"); }

        [CommandMethod("MLOSD", CommandFlags.Session)]
        public void Osd() { Show("osd"); }

        [CommandMethod("MLSLABBEAM", CommandFlags.Session)]
        public void SlabBeam() { Show("slabbeam"); }

        [CommandMethod("MLWATER", CommandFlags.Session)]
        public void Water() { Show("water"); }

        [CommandMethod("MLCOLUMN", CommandFlags.Session)]
        public void Column() { Show("column"); }

        [CommandMethod("MLSEND", CommandFlags.Session)]
        public void Send()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Errors from exporting or posting the drawing are printed on the command line instead
            // of escaping the command.
            try { Show(null).PushDrawing(doc); }
            catch (Exception e) { doc.Editor.WriteMessage("\nMobius-Lab: " + e.Message + "\n"); }
        }
    }

    /// <summary>
    /// The "PeltaVel" tab on the ribbon. It is added once the ribbon exists and
    /// again after a workspace change (WSCURRENT).
    /// </summary>
    public static class MobiusRibbon
    {
        /// <summary>
        /// Build looks this id up to avoid adding the tab a second time.
        /// </summary>
        const string TabId = "PELTAVEL_TAB";

        static readonly System.Windows.Media.Color Navy = System.Windows.Media.Color.FromRgb(0x12, 0x30, 0x4F);

        public static void Init()
        {
            // Build now if the ribbon is there, otherwise as soon as it is.
            if (Autodesk.Windows.ComponentManager.Ribbon != null)
                Build();
            else
                Autodesk.Windows.ComponentManager.ItemInitialized += OnItemInitialized;

            // A workspace change (WSCURRENT) may drop the tab; add it again.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSysVar;
        }

        /// <summary>
        /// ItemInitialized can fire many times; the handler waits until the ribbon exists, then
        /// unsubscribes so this path builds only once.
        /// </summary>
        static void OnItemInitialized(object sender, Autodesk.Windows.RibbonItemEventArgs e)
        {
            if (Autodesk.Windows.ComponentManager.Ribbon == null) return;
            Autodesk.Windows.ComponentManager.ItemInitialized -= OnItemInitialized;
            Build();
        }

        static void OnSysVar(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            // Build ignores a ribbon that already has the tab, so reacting to every WSCURRENT
            // change adds nothing twice.
            if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase)) Build();
        }

        static void Build()
        {
            Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon == null || ribbon.FindTab(TabId) != null) return;

            var tab = new Autodesk.Windows.RibbonTab { Title = "PeltaVel", Id = TabId };
            // Each button's command string must match a CommandMethod name in Commands, because
            // RibbonCommand runs it as typed input.
            tab.Panels.Add(Panel("PeltaVel",
                Button("Open panel", "PELTAVEL", "ML", Color.FromArgb(0xD9, 0x63, 0x1A),
                       "Open the PeltaVel panel"),
                Button("Send drawing", "MLSEND", "→", Color.FromArgb(0x1F, 0x7A, 0x4D),
                       "Send the open drawing to the design page shown in the panel")));
            tab.Panels.Add(Panel("Civil",
                Button("Drainage", "MLDRAINAGE", "DR", Color.FromArgb(0x2F, 0x6B, 0xC8),
                       "MSMA 2 stormwater drains, box and pipe culverts"),
                Button("OSD", "MLOSD", "OSD", Color.FromArgb(0x2F, 0x6B, 0xC8),
                       "MSMA 2 on-site detention tank"),
                Button("Sewer", "MLSEWER", "SW", Color.FromArgb(0x6B, 0x4F, 0xB0),
                       "MSIG gravity sewer"),
                Button("Ex. Water", "MLWATER", "WR", Color.FromArgb(0x13, 0x8A, 0x9C),
                       "SPAN water reticulation: peak and fire flow")));
            tab.Panels.Add(Panel("Structural",
                Button("Slab & Beam", "MLSLABBEAM", "SB", Color.FromArgb(0x5A, 0x68, 0x78),
                       "RC slab and beam layout (BS 8110 / EC2)"),
                Button("Column", "MLCOLUMN", "C", Color.FromArgb(0x5A, 0x68, 0x78),
                       "EC2 RC column N-M interaction")));
            ribbon.Tabs.Add(tab);
        }

        /// <summary>
        /// Wraps the buttons in a panel source, in the order given, and returns a panel showing
        /// them.
        /// </summary>
        static Autodesk.Windows.RibbonPanel Panel(string title, params Autodesk.Windows.RibbonButton[] buttons)
        {
            var source = new Autodesk.Windows.RibbonPanelSource { Title = title };
            foreach (var b in buttons) source.Items.Add(b);
            return new Autodesk.Windows.RibbonPanel { Source = source };
        }

        static Autodesk.Windows.RibbonButton Button(string text, string command, string mark,
                                                    Color color, string tip)
        {
            // The same mark and colour are drawn twice, at 32 px for the large image and 16 px for
            // the small one.
            var b = new Autodesk.Windows.RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = Autodesk.Windows.RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                LargeImage = Icon(mark, color, 32),
                Image = Icon(mark, color, 16),
                CommandParameter = command,
                CommandHandler = new RibbonCommand(),
            };
            // The tooltip ends with the command name, e.g. "MSMA 2 on-site detention tank
            // (MLOSD)".
            b.ToolTip = new Autodesk.Windows.RibbonToolTip { Title = text, Content = tip + " (" + command + ")" };
            return b;
        }

        /// <summary>A rounded swatch with a white mark, as a frozen WPF image.</summary>
        static System.Windows.Media.ImageSource Icon(string mark, Color color, int size)
        {
            using (var bmp = new Bitmap(size, size))
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Corner radius is 22% of the side: 7.04 px at 32, 3.52 px at 16.
                float r = size * 0.22f;
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                using (var fill = new SolidBrush(color))
                {
                    // Four quarter arcs run clockwise from the top-left corner and CloseFigure
                    // joins them with straight edges; the size - 1 offsets keep the right and
                    // bottom edges inside the bitmap, e.g. at 32 the right arcs start at x = 31 -
                    // 14.08 = 16.92.
                    path.AddArc(0, 0, r * 2, r * 2, 180, 90);
                    path.AddArc(size - 1 - r * 2, 0, r * 2, r * 2, 270, 90);
                    path.AddArc(size - 1 - r * 2, size - 1 - r * 2, r * 2, r * 2, 0, 90);
                    path.AddArc(0, size - 1 - r * 2, r * 2, r * 2, 90, 90);
                    path.CloseFigure();
                    g.FillPath(fill, path);
                }
                // Longer marks get smaller text: at 32 px "OSD" is 9.6 px, "DR" 12.8 px and "C" or
                // "→" 17.6 px.
                float font = size * (mark.Length >= 3 ? 0.30f : mark.Length == 2 ? 0.40f : 0.55f);
                using (var f = new Font("Segoe UI", font, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(mark, f, Brushes.White, new RectangleF(0, 0, size, size), sf);

                using (var ms = new MemoryStream())
                {
                    // The GDI+ bitmap is handed to WPF through a PNG in memory.
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                    var img = new System.Windows.Media.Imaging.BitmapImage();
                    img.BeginInit();
                    // OnLoad makes EndInit read the whole stream, so the image survives the
                    // MemoryStream being disposed when this block exits.
                    img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    img.StreamSource = ms;
                    img.EndInit();
                    // Freezing makes the image immutable and usable from threads other than the
                    // one that created it.
                    img.Freeze();
                    return img;
                }
            }
        }
    }

    /// <summary>
    /// Runs the command named in the clicked ribbon button's CommandParameter.
    /// </summary>
    public class RibbonCommand : System.Windows.Input.ICommand
    {
        /// <summary>
        /// CanExecute is always true, so there is never a change to announce and the event keeps no
        /// handlers.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
            // The ribbon passes the clicked button itself as the parameter; anything else is
            // ignored.
            var item = parameter as Autodesk.Windows.RibbonButton;
            if (item == null) return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The command is sent as if typed, e.g. "MLOSD" becomes "_MLOSD " where the trailing
            // space ends the input; nothing runs when no drawing is active.
            if (doc != null)
                doc.SendStringToExecute("_" + Convert.ToString(item.CommandParameter) + " ", true, false, true);
        }
    }

    /// <summary>
    /// Shows a status label until the browser starts, then the browser; all page traffic goes
    /// through Post, and Send adds queuing until the page is ready.
    /// </summary>
    public class WebPanel : UserControl
    {
        readonly WebView2 web;
        readonly Label status;
        /// <summary>
        /// Set by the page's "hello" and cleared when the panel navigates to a new page, so Send
        /// knows whether to post or queue.
        /// </summary>
        bool pageReady;
        /// <summary>
        /// Messages from Send while not ready, posted in order once "hello" arrives.
        /// </summary>
        readonly List<Dictionary<string, object>> queue = new List<Dictionary<string, object>>();
        /// <summary>
        /// Raised limit so whole DXF drawings fit in one JSON message.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public WebPanel()
        {
            Dock = DockStyle.Fill;
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                                 Text = "Loading PeltaVel…" };
            web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            // Both controls fill the panel; their visibility decides which one shows.
            Controls.Add(web);
            Controls.Add(status);
            // Init is async void and returns at its first await, so the constructor finishes
            // before the browser exists.
            Init();
        }

        async void Init()
        {
            try
            {
                // The browser profile lives in the user's Local AppData.
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                              "PeltaVel", "WebView2");
                // A fixed profile folder under Local AppData keeps cookies and sign-in between
                // AutoCAD sessions and is shared by every panel.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile);
                await web.EnsureCoreWebView2Async(env);
                CoreWebView2 core = web.CoreWebView2;
                // Appends a token with the version so the site can tell it is running inside the
                // plug-in.
                core.Settings.UserAgent = core.Settings.UserAgent + " PeltaVelAutoCAD/" + Config.Version;
                // DevTools are on only when PELTAVEL_DEVTOOLS is exactly "1".
                core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("PELTAVEL_DEVTOOLS") == "1";
                core.Settings.IsStatusBarEnabled = false;
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;
                core.WebMessageReceived += OnWebMessage;
                // The handlers are attached before the first navigation, so the start page passes
                // through the same checks.
                web.Source = new Uri(Config.Site + "#home");
                status.Visible = false;
                web.Visible = true;
            }
            catch (Exception e)
            {
                // Any failure here leaves the browser hidden and the label showing this text with
                // the exception message.
                status.Text = "PeltaVel could not start its browser panel.\n\n" +
                              "Install the Microsoft Edge WebView2 Runtime (free, from Microsoft) " +
                              "and type PELTAVEL again.\n\n" + e.Message;
            }
        }

        /// <summary>
        /// Accepts three cases: the configured origin, about/data/blob URIs, and https to a listed
        /// host; e.g. http to a listed host is refused because only https is allowed there.
        /// </summary>
        static bool IsAllowed(Uri u)
        {
            if (u.GetLeftPart(UriPartial.Authority).Equals(Config.Origin, StringComparison.OrdinalIgnoreCase)) return true;
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;
            foreach (string h in Config.AllowedHosts)
                if (u.Scheme == "https" && u.Host.Equals(h, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri u;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
            if (IsAllowed(u))
            {
                // A page that starts loading again is no longer one we have spoken to.
                if (e.IsUserInitiated || u.GetLeftPart(UriPartial.Authority).Equals(Config.Origin, StringComparison.OrdinalIgnoreCase))
                    pageReady = false;
                return;
            }
            // Other hosts open in the system browser; Google sign-in is
            // refused inside the panel with a notice to the page.
            e.Cancel = true;
            // EndsWith matches any subdomain such as a sign-in host under google.com; the page
            // gets a notice rather than a navigation.
            if (u.Host.EndsWith("google.com", StringComparison.OrdinalIgnoreCase))
                Post(new Dictionary<string, object> {
                    { "type", "notice" },
                    { "text", "Google does not allow its sign-in inside AutoCAD. Sign in with your email and password instead. If your account uses Google, choose Forgot password with the same email to add a password to it." } });
            else if (u.Scheme == "https" || u.Scheme == "http") OpenExternally(u);
        }

        void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;   // every "open in new tab" goes to the system browser
            Uri u;
            // Only http and https addresses are opened; any other new-window request is just
            // dropped.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http"))
                OpenExternally(u);
        }

        static void OpenExternally(Uri u)
        {
            // The shell opens the URL with the user's default handler; failures are swallowed so a
            // click never throws.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { /* no browser set up */ }
        }

        void Post(Dictionary<string, object> msg)
        {
            // Before the browser core exists the message is dropped, not queued; only Send queues.
            if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(msg));
        }

        // --- page → plug-in -------------------------------------------------

        void Reply(object id, string type, Dictionary<string, object> extra)
        {
            // Reuses the caller's dictionary and sets type and id last, so replies carry the
            // request's id (possibly null) for the page to match.
            Dictionary<string, object> m = extra ?? new Dictionary<string, object>();
            m["type"] = type;
            m["id"] = id;
            Post(m);
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri src;
            // Messages from any page whose origin is not Config.Origin are ignored without a
            // reply.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out src) ||
                !src.GetLeftPart(UriPartial.Authority).Equals(Config.Origin, StringComparison.OrdinalIgnoreCase))
                return;

            Dictionary<string, object> m;
            object id = null;
            try
            {
                // A non-object or malformed JSON body throws here and is answered with an "error"
                // reply whose id is null.
                m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                m.TryGetValue("id", out id);
                string type = m.ContainsKey("type") ? Convert.ToString(m["type"]) : "";
                // Unknown or missing types fall through the switch and get no reply.
                switch (type)
                {
                    case "hello":
                        Reply(id, "hello", new Dictionary<string, object> {
                            { "version", Config.Version },
                            { "cad", "AutoCAD " + Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major + "." +
                                     Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Minor } });
                        // The hello reply goes out first, then queued messages follow in the order
                        // they were added.
                        pageReady = true;
                        foreach (Dictionary<string, object> q in queue) Post(q);
                        queue.Clear();
                        break;
                    case "getDrawing":
                        SendDrawing(id);
                        break;
                    case "openDxf":
                        // A missing "name" or "text" key throws KeyNotFoundException, which
                        // becomes an "error" reply.
                        OpenDxf(id, Convert.ToString(m["name"]), Convert.ToString(m["text"]));
                        break;
                }
            }
            catch (Exception x)
            {
                // Every failure in handling, including ones thrown from SendDrawing and OpenDxf,
                // reaches the page as an "error" carrying the request's id.
                Reply(id, "error", new Dictionary<string, object> { { "text", x.Message } });
            }
        }

        void SendDrawing(object id)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                Reply(id, "error", new Dictionary<string, object> { { "text", "Open a drawing in AutoCAD first." } });
                return;
            }
            // Export errors propagate to OnWebMessage and come back as an "error" reply.
            Reply(id, "drawing", DrawingOf(doc));
        }

        // --- AutoCAD → page -------------------------------------------------

        public void Go(string view)
        {
            Send(new Dictionary<string, object> { { "type", "go" }, { "view", view } });
        }

        public void PushDrawing(Document doc)
        {
            Dictionary<string, object> m = DrawingOf(doc);
            // Carries the same name and text as a "drawing" reply but no id, since the page did
            // not ask for it.
            m["type"] = "pushDrawing";
            Send(m);
        }

        void Send(Dictionary<string, object> msg)
        {
            if (pageReady) Post(msg);
            else queue.Add(msg);
        }

        /// <summary>
        /// The drawing as ASCII DXF text, with a file name, for the page.
        /// </summary>
        static Dictionary<string, object> DrawingOf(Document doc)
        {
            // A GUID in "N" form (32 hex digits) gives each export its own temporary file.
            string tmp = Path.Combine(Path.GetTempPath(), "peltavel-" + Guid.NewGuid().ToString("N") + ".dxf");
            try
            {
                // The document is locked because the export runs from a session command or a web
                // message, not inside a document command.
                using (doc.LockDocument())
                {
                    // 16 decimal places of precision.
                    doc.Database.DxfOut(tmp, 16, Autodesk.AutoCAD.DatabaseServices.DwgVersion.AC1027);
                }
                // Only the stem of doc.Name is kept, e.g. "C:\jobs\site.dwg" gives "site.dxf"; the
                // file is read back as UTF-8.
                return new Dictionary<string, object> {
                    { "name", Path.GetFileNameWithoutExtension(doc.Name) + ".dxf" },
                    { "text", File.ReadAllText(tmp, System.Text.Encoding.UTF8) } };
            }
            finally
            {
                // The temporary file is removed whether the export succeeded or not.
                try { File.Delete(tmp); } catch { /* a temporary file left behind is harmless */ }
            }
        }

        void OpenDxf(object id, string name, string text)
        {
            // Text without "ENTITIES" is rejected before any file is written; the exception
            // becomes an "error" reply.
            if (string.IsNullOrEmpty(text) || text.IndexOf("ENTITIES", StringComparison.Ordinal) < 0)
                throw new InvalidOperationException("The page sent no drawing.");
            // Characters outside letters, digits, space, underscore, dot and hyphen become "_",
            // e.g. "Site plan (rev).dxf" gives "Site plan _rev_".
            string stem = System.Text.RegularExpressions.Regex.Replace(
                Path.GetFileNameWithoutExtension(name ?? "PeltaVel"), "[^A-Za-z0-9 _.-]", "_");
            // An empty stem, e.g. from a name of just ".dxf", falls back to "PeltaVel".
            if (stem.Length == 0) stem = "PeltaVel";
            string dir = Path.Combine(Path.GetTempPath(), "PeltaVel");
            Directory.CreateDirectory(dir);
            // A clock-time suffix distinguishes files, e.g. at 14:03:07 "Site plan
            // _rev__140307.dxf".
            string path = Path.Combine(dir, stem + "_" + DateTime.Now.ToString("HHmmss") + ".dxf");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
            // Never overwrites a design in progress: it reads the file into a new drawing.
            Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension
                .Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path, false);
            // Only the file name, not the full path, goes back to the page.
            Reply(id, "opened", new Dictionary<string, object> { { "name", Path.GetFileName(path) } });
        }
    }
}
