/*
 * The program runs an Overlay window and a tray icon on one Windows Forms message loop that has no
 * main form. A 70 ms track timer scans top-level windows for one that looks like the input
 * method's candidate bar, caches it, and places the Overlay at the bar's top-right corner, hiding
 * the Overlay when no bar is found. A second timer, paced by the current Skin's frame time,
 * advances frames and switches between idle variants and a rotation of the skin's other
 * animations. The tray menu switches between the two skins, resizes the mascot with a slider that
 * previews it beside the menu, and launches Weasel's deployer and server tools, which it finds
 * through the registry. Shared state lives in static fields, and settings persist as key=value
 * lines in config.ini. Main must create the overlay before BuildRotate, BuildTray and the timers,
 * because all of them use it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RimeMascot {
internal static class Program {
  /// <summary>
  /// Passed as the third argument to both Skin constructors in Main.
  /// </summary>
  public const int CELL = 112;
  /// <summary>
  /// Minimum milliseconds between rotation animations, measured from lastRotateTick. OnTrack also
  /// uses ROTATE_GAP + 6600 (8800 ms) as the threshold for resetting that tick.
  /// </summary>
  public const int ROTATE_GAP = 2200;
  /// <summary>
  /// Extended-style index and flags read by LooksLikeCandidate, which requires a candidate bar to
  /// carry at least one of the two flags.
  /// </summary>
  public const int GWL_EXSTYLE = -20;
  public const int WS_EX_TOOLWINDOW = 0x80;
  public const int WS_EX_NOACTIVATE = 0x08000000;
  public const float ScaleMin = 0.75f;
  public const float ScaleMax = 3f;
  public static readonly int[] ScaleSteps = new int[] { 75, 100, 125, 150, 200, 250, 300 };

  /// <summary>
  /// cur always refers to either clawd or deepy, and the code checks which one by ReferenceEquals.
  /// </summary>
  public static Skin clawd, deepy, cur;
  public static Overlay overlay;
  public static NotifyIcon tray;
  public static Icon icoClawd, icoDeepy;
  public static System.Windows.Forms.Timer track, anim;
  public static string baseDir, cfgPath;
  public static Dictionary<string, string> cfg = new Dictionary<string, string>();
  /// <summary>
  /// Candidate window found on an earlier tick. OnTrack reuses it while it is still a visible
  /// window larger than 40x18; otherwise it scans again.
  /// </summary>
  public static IntPtr cached = IntPtr.Zero;
  public static int lastCandTick = 0, lastVariantTick = 0, bobStep = 0;
  public static bool wasVisible = false;
  public static List<string> rotate = new List<string>();
  public static int rotateIdx = 0;
  /// <summary>
  /// True while a rotation animation plays. OnAnim returns to idle once that animation wraps.
  /// </summary>
  public static bool playingRotate = false;
  public static int lastRotateTick = 0;
  /// <summary>
  /// Last rectangle given to Place. SetScaleLive re-places against it, and every hide clears
  /// hasRect so a stale rectangle is not reused.
  /// </summary>
  public static RECT lastRect;
  public static bool hasRect = false;
  public static TrackBar scaleBar;
  public static Label scalePct;
  public static ToolStripControlHost scaleHost;
  /// <summary>
  /// Set while the overlay is shown beside the tray menu rather than at a candidate bar.
  /// </summary>
  public static bool previewOnly = false;
  /// <summary>
  /// While true, OnTrack does nothing, so tracking does not move the preview.
  /// </summary>
  public static bool menuOpen = false;
  /// <summary>
  /// Menu items that should dismiss the menu set this flag before acting. Otherwise the Closing
  /// handler cancels item-click closes.
  /// </summary>
  public static bool closeAfterClick = false;
  /// <summary>
  /// Idle state names. BuildRotate leaves them out of the rotation, and PickIdle chooses among the
  /// Clawd ones that the skin has.
  /// </summary>
  public static string[] clawdIdle = new string[]{"idle","idle-wave","idle-look"};
  public static string[] deepyIdle = new string[]{"idle"};
  public static Random rnd = new Random();
  public static string weaselRoot, weaselServer;
  public static uint myPid = 0;
  public static string learnedCls;

  /// <summary>
  /// Splits each line at its first '='; lines with no '=' or a leading '=' are skipped, and a later
  /// duplicate key overwrites an earlier one. For example, " scale = 1.25 " gives key "scale" and
  /// value "1.25". An exception keeps whatever was read before it.
  /// </summary>
  public static void LoadCfg() {
    try {
      if (!File.Exists(cfgPath)) return;
      foreach (string line in File.ReadAllLines(cfgPath)) {
        int eq = line.IndexOf('=');
        if (eq > 0) cfg[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
      }
    } catch {}
  }
  /// <summary>
  /// Rewrites the whole file from the dictionary, so lines that LoadCfg skipped are not written
  /// back. Write errors are ignored.
  /// </summary>
  public static void SaveCfg() {
    try {
      StringBuilder sb = new StringBuilder();
      foreach (KeyValuePair<string, string> kv in cfg) sb.AppendLine(kv.Key + "=" + kv.Value);
      File.WriteAllText(cfgPath, sb.ToString());
    } catch {}
  }
  public static void SaveNow() { SaveCfg(); }
  public static string Cfg(string key, string dflt) { string v; return cfg.TryGetValue(key, out v) ? v : dflt; }
  /// <summary>
  /// Writes only when the debug key is "1", appending a timestamped line to debug.log in baseDir.
  /// </summary>
  public static void DbLog(string what) {
    try {
      if (Cfg("debug", "0") != "1") return;
      File.AppendAllText(Path.Combine(baseDir, "debug.log"),
        DateTime.Now.ToString("HH:mm:ss.fff") + " " + what + Environment.NewLine);
    } catch {}
  }

  /// <summary>
  /// Returns 1 until the overlay exists.
  /// </summary>
  public static float CurrentScale { get { return overlay == null ? 1f : overlay.scale; } }
  /// <summary>
  /// Clamps to 0.75–3 and saves with the invariant culture, so 1.254 is stored as "1.25". It then
  /// hides the overlay and drops the rectangle, so the next track tick re-places it at the new
  /// size.
  /// </summary>
  public static void SetScale(float v) {
    if (v < ScaleMin) v = ScaleMin; if (v > ScaleMax) v = ScaleMax;
    overlay.scale = v;
    cfg["scale"] = v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    SaveCfg();
    overlay.HideIfShown(); hasRect = false;
  }
  // Live update: No flicker while dragging
  public static void SetScaleLive(float v) {
    // Same clamp as SetScale. The value is stored in cfg but written to disk only when the menu
    // closes.
    if (v < ScaleMin) v = ScaleMin; if (v > ScaleMax) v = ScaleMax;
    // For example, 1.25 shows as "125%".
    try { if (scalePct != null) scalePct.Text = ((int)Math.Round(v * 100)) + "%"; } catch {}
    overlay.scale = v;
    cfg["scale"] = v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    try {
      // If the mascot sits at a real candidate bar, it is re-placed on the same rectangle;
      // otherwise the menu-side preview is moved.
      if (overlay.Visible && hasRect && !previewOnly) Place(lastRect);
      else PreviewBesideMenu();
    } catch {}
  }
  /// <summary>
  /// Puts the overlay 10 px to the right of the menu, centred vertically, and flips it to the left
  /// if it would overflow the working area. For example, with the menu spanning x 1500–1800, a
  /// width of 200 and a right edge of 1920: 1810 + 200 &gt; 1920, so x becomes 1500 - 10 - 200 =
  /// 1290.
  /// </summary>
  static void PreviewBesideMenu() {
    if (tray == null || tray.ContextMenuStrip == null) return;
    Rectangle mb = tray.ContextMenuStrip.Bounds;
    if (mb.Width <= 0 || mb.Height <= 0) return;
    previewOnly = true;
    int w = overlay.ScaledWidth(), h = overlay.ScaledHeight();
    Rectangle wa = Screen.FromPoint(new Point(mb.Left, mb.Top)).WorkingArea;
    int x = mb.Right + 10, y = mb.Top + (mb.Height - h) / 2;
    if (x + w > wa.Right) x = mb.Left - 10 - w;
    if (x < wa.Left + 2) x = wa.Left + 2; if (x + w > wa.Right) x = wa.Right - w;
    if (y + h > wa.Bottom) y = wa.Bottom - h; if (y < wa.Top + 2) y = wa.Top + 2;
    overlay.Place(x, y);
  }
  // 96-DPI pixels to screen pixels
  static int DpiPx(int px) {
    // Scales a size given at 96 DPI by the desktop DPI. At 144 DPI, f = 1.5 and 300 becomes 450. A
    // factor outside 0.5–5 counts as 1, and the result is never below 1.
    float f = 1f;
    try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) f = g.DpiX / 96f; } catch { f = 1f; }
    if (f < 0.5f || f > 5f) f = 1f;
    int v = (int)Math.Round(px * f);
    return v < 1 ? 1 : v;
  }
  /// <summary>
  /// Does nothing unless a preview is showing.
  /// </summary>
  public static void EndPreview() { if (!previewOnly) return; previewOnly = false; overlay.HideIfShown(); hasRect = false; }

  /// <summary>
  /// Calls NotifyIcon's non-public ShowContextMenu instance method through reflection. If the
  /// method is not found or the call throws, the failure is logged and the menu is placed by hand.
  /// </summary>
  public static void ShowTrayMenu() {
    if (tray == null || tray.ContextMenuStrip == null) return;
    try {
      System.Reflection.MethodInfo m = typeof(System.Windows.Forms.NotifyIcon)
        .GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
      if (m != null) { m.Invoke(tray, null); return; }
    } catch (Exception e) { DbLog("menu:reflect-fail " + e.GetType().Name); }
    // Fallback: show the menu at the cursor ourselves.
    FallbackShowMenu();
  }
  // Opens the menu above and to the left of the cursor, kept on screen
  static void FallbackShowMenu() {
    ContextMenuStrip m = tray.ContextMenuStrip;
    if (m == null) return;
    Size sz = m.GetPreferredSize(Size.Empty);        // Whole menu, slider row included
    Point cursor = Cursor.Position;                  // tray cursor
    int x = cursor.X - sz.Width;                     // Right edge at the cursor
    int y = cursor.Y - sz.Height;                    // Bottom edge at the cursor
    // The screen is chosen from the centre the menu would have, and its full Bounds are used, not
    // its WorkingArea.
    Rectangle wa = System.Windows.Forms.Screen.FromPoint(new Point(x + sz.Width / 2, y + sz.Height / 2)).Bounds;
    // Off screen (rare, near a screen edge):
    if (y < wa.Top) { y = cursor.Y; }               // Too high: drop below the cursor
    else if (x < wa.Left) { x = cursor.X; }         // Too far left: left edge at the cursor
    // Example: cursor at (100, 50) with a 250x400 menu gives x = -150 and y = -350. y is too high,
    // so y = 50. The else branch is skipped, so x is clamped here to the left edge.
    if (x < wa.Left) x = wa.Left;
    if (y < wa.Top) y = wa.Top;
    if (x + sz.Width > wa.Right) x = wa.Right - sz.Width;
    if (y + sz.Height > wa.Bottom) y = wa.Bottom - sz.Height;
    m.Show(new Point(x, y));
  }

  // Place mascot on the candidate window
  public static void Place(RECT r) {
    // Remembers the rectangle so a live rescale can re-place the mascot against it.
    lastRect = r; hasRect = true;
    Rectangle wa = Screen.FromPoint(new Point((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2)).WorkingArea;
    int pw = overlay.ScaledWidth(), ph = overlay.ScaledHeight();
    // The skin's anchor point, scaled, lands 4 px right of the bar's right edge and 2 px below its
    // top. For example, Right 800, anchorRX 90 and scale 1.5 give px = 800 + 4 - 135 = 669.
    int px = r.Right + 4 - (int)Math.Round(overlay.anchorRX * overlay.scale);
    int py = r.Top + 2 - (int)Math.Round(overlay.anchorBY * overlay.scale);
    // If the mascot would rise above the working area, it drops below the bar instead, overlapping
    // the bar by a third of its own height.
    if (py < wa.Top + 2) py = r.Bottom - ph / 3;
    if (px < wa.Left + 2) px = wa.Left + 2;
    if (px + pw > wa.Right) px = wa.Right - pw;
    if (py + ph > wa.Bottom) py = wa.Bottom - ph;
    overlay.Place(px, py);
  }
  public static void Place(IntPtr hwnd) { RECT r; NativeMethods.GetWindowRect(hwnd, out r); Place(r); }

  // ---------------- track ----------------
  static void OnTrack(object sender, EventArgs e) {
    if (menuOpen) return;
    IntPtr h = IntPtr.Zero;
    // Reusing the cached handle avoids enumerating every top-level window on each 70 ms tick.
    if (cached != IntPtr.Zero && NativeMethods.IsWindow(cached) && NativeMethods.IsWindowVisible(cached)) {
      RECT r; NativeMethods.GetWindowRect(cached, out r);
      if ((r.Right - r.Left) > 40 && (r.Bottom - r.Top) > 18) h = cached; else cached = IntPtr.Zero;
    }
    // The scan result is cached even when it is zero.
    if (h == IntPtr.Zero) { h = FindCandidate(); cached = h; }
    int now = Environment.TickCount;
    // No bar found: the overlay hides, and wasVisible makes the "hide" log entry appear only once
    // per disappearance.
    if (h == IntPtr.Zero) {
      if (lastCandTick < 0) lastCandTick = now;
      if (wasVisible) { wasVisible = false; DbLog("hide"); }
      overlay.HideIfShown();
      return;
    }
    if (!wasVisible) {                                // 刚出现：先 idle，偶尔才放本子
      wasVisible = true; playingRotate = false;
      // After more than 8800 ms since the last rotation, the tick is reset to now, so a rotation
      // never starts the moment the bar appears.
      if (now - lastRotateTick > (ROTATE_GAP + 6600)) lastRotateTick = now;
      PickIdle();
    }
    lastCandTick = now;
    // Finding a real bar ends any menu-side preview.
    previewOnly = false;
    Place(h);
  }

  /// <summary>
  /// A candidate is visible, belongs to another process, has a class beginning "ATL:", carries a
  /// tool-window or no-activate style, has no title text, and measures 60–1600 wide by 24–320 tall.
  /// cls is filled in as soon as the class is read.
  /// </summary>
  static bool LooksLikeCandidate(IntPtr h, out string cls) {
    cls = null;
    if (!NativeMethods.IsWindowVisible(h)) return false;
    uint pid; NativeMethods.GetWindowThreadProcessId(h, out pid);
    if (pid == myPid) return false;
    StringBuilder sb = new StringBuilder(256);
    NativeMethods.GetClassNameW(h, sb, 256); cls = sb.ToString();
    if (cls == null || !cls.StartsWith("ATL:")) return false;
    if ((NativeMethods.GetWindowLong(h, GWL_EXSTYLE) & (WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE)) == 0) return false;
    if (NativeMethods.GetWindowTextLength(h) > 0) return false;
    RECT r; if (!NativeMethods.GetWindowRect(h, out r)) return false;
    int w = r.Right - r.Left, hh = r.Bottom - r.Top;
    if (w < 60 || hh < 24 || w > 1600 || hh > 320) return false;
    return true;
  }
  /// <summary>
  /// Prefers the largest match owned by the foreground process. Failing that, it takes the largest
  /// match anywhere and learns its class, so later scans ignore other classes until a foreground
  /// match clears what was learned.
  /// </summary>
  static IntPtr FindCandidate() {
    IntPtr fg = NativeMethods.GetForegroundWindow(); uint fgPid = 0;
    NativeMethods.GetWindowThreadProcessId(fg, out fgPid);
    IntPtr best = IntPtr.Zero, bestAny = IntPtr.Zero;
    int bestArea = 0, bestAnyArea = 0; string anyCls = null;
    NativeMethods.EnumWindows(delegate(IntPtr h, IntPtr p) {
      string cls;
      if (!LooksLikeCandidate(h, out cls)) return true;
      if (learnedCls != null && cls != learnedCls) return true;  // 已学过：锁定这一种类，逐字母不增残影
      uint pid; NativeMethods.GetWindowThreadProcessId(h, out pid);
      RECT r; if (!NativeMethods.GetWindowRect(h, out r)) return true;
      int area = (r.Right - r.Left) * (r.Bottom - r.Top);
      if (pid == fgPid && area > bestArea) { best = h; bestArea = area; }        // 优先：前台同进程的行内编码栏
      else if (area > bestAnyArea) { bestAny = h; bestAnyArea = area; anyCls = cls; }  // 否则：面积最大的候选条
      return true;
    }, IntPtr.Zero);
    // A foreground match clears the learned class.
    if (best != IntPtr.Zero) { learnedCls = null; return best; }                  // 前台进程有：行内编码栏
    if (bestAny != IntPtr.Zero) learnedCls = anyCls;                              // 候选条：学会此 class，下次只认它
    return bestAny;
  }

  // ---------------- animate ----------------
  static void OnAnim(object sender, EventArgs e) {
    // Frames advance only while the overlay is visible. Advance's result marks the end of a full
    // pass.
    if (!overlay.Visible) return;
    bool wrapped = overlay.Advance();
    // Clawd 呼吸
    if (object.ReferenceEquals(cur, clawd) && overlay.state.StartsWith("idle")) {
      bobStep++;
      if (bobStep >= 5) { bobStep = 0; overlay.BobOffset = (overlay.BobOffset == 0) ? -1 : 0; }
    } else if (overlay.BobOffset != 0) { overlay.BobOffset = 0; bobStep = 0; }
    if (!wrapped) return;                            // 一轮没放完不打断，不做下一幕
    int now = Environment.TickCount;
    if (playingRotate) {                             // 放完 → 回 idle，休息一会
      playingRotate = false; lastRotateTick = now; overlay.state = "idle"; PickIdle();
      return;
    }
    // From idle, a new variant is picked after 3200 ms, and a rotation starts after ROTATE_GAP.
    // PlayNextRotate runs after PickIdle, so it can override the chosen state.
    if (overlay.state.StartsWith("idle")) {
      if (now - lastVariantTick > 3200) PickIdle();                    // Ordinary idle rotation
      if (rotate.Count > 0 && (now - lastRotateTick) > ROTATE_GAP)     // 间隔够久才放 rotate
        PlayNextRotate(now);
    }
  }
  /// <summary>
  /// Non-Clawd skins always use "idle". Clawd picks at random among the clawdIdle states its skin
  /// has, falling back to "idle". Either way the frame resets to 0 and the variant tick restarts.
  /// </summary>
  static void PickIdle() {
    lastVariantTick = Environment.TickCount;
    if (!object.ReferenceEquals(cur, clawd)) { overlay.state = "idle"; overlay.FrameIndex = 0; DbLog("idle"); return; }
    List<string> pool = new List<string>();
    for (int i = 0; i < clawdIdle.Length; i++) if (cur.Has(clawdIdle[i])) pool.Add(clawdIdle[i]);
    string s = pool.Count == 0 ? "idle" : pool[rnd.Next(pool.Count)];
    overlay.state = s; overlay.FrameIndex = 0; DbLog(s);
  }
  /// <summary>
  /// Steps through rotate in order and wraps rotateIdx. A name the skin lacks is skipped, but it
  /// still restarts the gap.
  /// </summary>
  static void PlayNextRotate(int now) {
    if (rotate.Count == 0) return;
    if (rotateIdx >= rotate.Count) rotateIdx = 0;
    string s = rotate[rotateIdx++];
    if (!cur.Has(s)) { lastRotateTick = now; return; }
    overlay.state = s; overlay.FrameIndex = 0;
    playingRotate = true; lastRotateTick = now;
    DbLog("ROTATE " + s + " frames=" + cur.State(s).Count);
  }
  /// <summary>
  /// Every PNG name in the skin folder, except the idle names, is sorted ordinally into a fixed
  /// playing order. A missing folder gives an empty list, which turns rotation off. Setting
  /// lastRotateTick makes the first rotation wait a full gap.
  /// </summary>
  static void BuildRotate(Skin s) {
    List<string> names = new List<string>();
    try {
      HashSet<string> idles = new HashSet<string>();
      for (int i = 0; i < clawdIdle.Length; i++) idles.Add(clawdIdle[i]);
      for (int i = 0; i < deepyIdle.Length; i++) idles.Add(deepyIdle[i]);
      foreach (string f in Directory.GetFiles(s.Dir, "*.png")) {
        string n = Path.GetFileNameWithoutExtension(f); if (!idles.Contains(n)) names.Add(n);
      }
      names.Sort(StringComparer.Ordinal);
    } catch {}
    rotate = names; rotateIdx = 0; lastRotateTick = Environment.TickCount;
  }

  // ---------------- tray ----------------
  static void BuildTray() {
    icoClawd = LoadIcon("tray_clawd.ico", Application.ExecutablePath);
    icoDeepy = LoadIcon("tray_deepy.ico", Application.ExecutablePath);
    tray = new NotifyIcon();
    // The icon follows the current skin, and Switch swaps it later.
    tray.Icon = object.ReferenceEquals(cur, deepy) ? icoDeepy : icoClawd;
    tray.Text = "Rime 吉祥物";
    tray.Visible = true;
    RebuildMenu();
    // Double-clicking the tray icon opens the same menu.
    tray.DoubleClick += delegate(object s, EventArgs e) { ShowTrayMenu(); };
    // Hides and disposes the tray icon when the application exits.
    Application.ApplicationExit += delegate(object s, EventArgs e) { try { tray.Visible = false; tray.Dispose(); } catch {} };
  }
  // icons/<file>, else the exe's icon, else the default one
  static Icon LoadIcon(string file, string fallbackExe) {
    try {
      string ip = Path.Combine(Path.Combine(baseDir, "icons"), file);
      if (File.Exists(ip)) return new Icon(ip, SystemInformation.SmallIconSize);
    } catch {}
    try { if (File.Exists(fallbackExe)) return Icon.ExtractAssociatedIcon(fallbackExe); } catch {}
    return SystemIcons.Application;
  }
  /// <summary>
  /// Builds a fresh ContextMenuStrip each time. The Closed handler calls this again, so the checks
  /// and slider reflect the current state when the menu next opens.
  /// </summary>
  static void RebuildMenu() {
    ContextMenuStrip cm = new ContextMenuStrip();
    cm.ShowImageMargin = true;

    // ----- mascot options -----
    ToolStripMenuItem miClawd = new ToolStripMenuItem("Clawd 螃蟹");
    miClawd.Checked = object.ReferenceEquals(cur, clawd);
    cm.Items.Add(miClawd);
    ToolStripMenuItem miDeepy = new ToolStripMenuItem("Deepy 蓝鲸");
    miDeepy.Checked = object.ReferenceEquals(cur, deepy);
    cm.Items.Add(miDeepy);
    // Mascot clicks keep the menu open, so the size can still be adjusted
    miClawd.Click += delegate(object s, EventArgs e) {
      // Passes false so the menu shown on screen is not swapped out; the checks are updated in
      // place instead.
      if (!object.ReferenceEquals(cur, clawd)) Switch(clawd, false);
      miClawd.Checked = object.ReferenceEquals(cur, clawd); miDeepy.Checked = object.ReferenceEquals(cur, deepy);
      // With no bar on screen, the new skin is previewed beside the menu.
      if (!overlay.Visible) PreviewBesideMenu();
    };
    miDeepy.Click += delegate(object s, EventArgs e) {
      if (!object.ReferenceEquals(cur, deepy)) Switch(deepy, false);
      miClawd.Checked = object.ReferenceEquals(cur, clawd); miDeepy.Checked = object.ReferenceEquals(cur, deepy);
      if (!overlay.Visible) PreviewBesideMenu();
    };
    cm.Items.Add(new ToolStripSeparator());

    // ----- Size slider: 75% – 300% -----
    ToolStripMenuItem miSizeHdr = new ToolStripMenuItem("大小（拖动调节 75% – 300%）");
    miSizeHdr.Enabled = false;   // Grey title: shows the meaning but is not clickable
    cm.Items.Add(miSizeHdr);
    BuildSliderRow(cm);
    cm.Items.Add(new ToolStripSeparator());

    // ----- input method management -----
    ToolStripMenuItem imeHdr = new ToolStripMenuItem("小狼毫输入法");
    ToolStripMenuItem miSettings = new ToolStripMenuItem("输入法设定…");
    // Each Weasel entry sets closeAfterClick so the menu closes, then runs the named tool from the
    // install folder with the given argument.
    miSettings.Click += delegate(object s, EventArgs e) { closeAfterClick = true; RunWeasel("WeaselDeployer.exe", ""); };
    imeHdr.DropDownItems.Add(miSettings);
    ToolStripMenuItem miDict = new ToolStripMenuItem("用户词典管理…");
    miDict.Click += delegate(object s, EventArgs e) { closeAfterClick = true; RunWeasel("WeaselDeployer.exe", "/dict"); };
    imeHdr.DropDownItems.Add(miDict);
    ToolStripMenuItem miSync = new ToolStripMenuItem("用户资料同步");
    miSync.Click += delegate(object s, EventArgs e) { closeAfterClick = true; RunWeasel("WeaselDeployer.exe", "/sync"); };
    imeHdr.DropDownItems.Add(miSync);
    ToolStripMenuItem miDeploy = new ToolStripMenuItem("重新部署");
    miDeploy.Click += delegate(object s, EventArgs e) { closeAfterClick = true; RunWeasel("WeaselDeployer.exe", "/deploy"); };
    imeHdr.DropDownItems.Add(miDeploy);
    imeHdr.DropDownItems.Add(new ToolStripSeparator());
    ToolStripMenuItem miRestart = new ToolStripMenuItem("重启小狼毫服务");
    miRestart.Click += delegate(object s, EventArgs e) { closeAfterClick = true; RestartWeasel(); };
    imeHdr.DropDownItems.Add(miRestart);
    ToolStripMenuItem miQuit = new ToolStripMenuItem("退出小狼毫服务");
    miQuit.Click += delegate(object s, EventArgs e) { closeAfterClick = true; RunWeasel("WeaselServer.exe", "/quit"); };
    imeHdr.DropDownItems.Add(miQuit);
    cm.Items.Add(imeHdr);
    cm.Items.Add(new ToolStripSeparator());

    ToolStripMenuItem miExit = new ToolStripMenuItem("退出吉祥物");
    miExit.Click += delegate(object s, EventArgs e) { closeAfterClick = true; Application.Exit(); };
    cm.Items.Add(miExit);

    // Pauses tracking, resets closeAfterClick, and previews the mascot beside the menu when it is
    // not already visible.
    cm.Opened += delegate(object s, EventArgs e) { menuOpen = true; closeAfterClick = false; if (overlay != null && !overlay.Visible) PreviewBesideMenu(); };
    // Keep the menu open for ordinary item clicks, while still closing via timers, outside clicks, or Escape
    cm.Closing += delegate(object s, ToolStripDropDownClosingEventArgs e) {
      // Only item-click closes are cancelled, and only when the item did not ask to close.
      if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked && !closeAfterClick) e.Cancel = true;
    };
    // Mono raises Closing before the item's Click handler sets closeAfterClick, and hides the menu
    // on the item's mouse-up even when Closing was cancelled: once the click is handled, close the
    // menu or show it again where it was, as on Windows.
    cm.Closing += delegate(object s, ToolStripDropDownClosingEventArgs e) {
      if (e.Cancel) BeginInvokeSafe(delegate {
        if (closeAfterClick) cm.Close(ToolStripDropDownCloseReason.ItemClicked); else if (!cm.Visible) cm.Show(cm.Bounds.Location);
      });
    };
    // Resumes tracking, saves slider changes held in cfg, hides the overlay, and schedules a menu
    // rebuild through the overlay's message loop.
    cm.Closed += delegate(object s, ToolStripDropDownClosedEventArgs e) { menuOpen = false; previewOnly = false; SaveCfg(); if (overlay != null) { overlay.HideIfShown(); hasRect = false; } BeginInvokeSafe(delegate { RebuildMenu(); }); };
    tray.ContextMenuStrip = cm;
    // Replaces the tooltip set in BuildTray with one naming the current skin.
    tray.Text = !object.ReferenceEquals(cur, deepy) ? "小狼毫 · Clawd" : "小狼毫 · Deepy";
  }
  /// <summary>
  /// Any exception from scheduling or running the delegate is ignored.
  /// </summary>
  static void BeginInvokeSafe(MethodInvoker mi) {
    // Defer through the overlay's message loop when its handle exists,
    // otherwise run right away.
    try { if (overlay != null && overlay.IsHandleCreated) overlay.BeginInvoke(mi); else mi(); } catch {}
  }

  // Scale slider, 75%–300%; dragging takes effect at once
  static void BuildSliderRow(ContextMenuStrip menu) {
    // Sizes are given at 96 DPI and scaled by DpiPx. The panel is hosted in the menu through a
    // ToolStripControlHost.
    Panel p = new Panel();
    p.Width = DpiPx(300); p.Height = DpiPx(64);
    // percentage text
    scalePct = new Label();
    scalePct.AutoSize = false;
    scalePct.Font = new Font("Segoe UI", 10, FontStyle.Bold);
    scalePct.TextAlign = ContentAlignment.MiddleLeft;
    scalePct.SetBounds(DpiPx(4), DpiPx(2), DpiPx(56), DpiPx(22));
    p.Controls.Add(scalePct);
    // Scale slider
    scaleBar = new TrackBar();
    scaleBar.Minimum = 75; scaleBar.Maximum = 300;       // 75%..300%,刻度盘 25%
    scaleBar.TickFrequency = 25; scaleBar.SmallChange = 5; scaleBar.LargeChange = 25;
    scaleBar.SetBounds(DpiPx(0), DpiPx(20), DpiPx(292), DpiPx(42));
    // The starting position comes from the current scale, clamped. For example, 0.75 becomes 75.
    int ip = (int)Math.Round(CurrentScale * 100);
    if (ip < 75) ip = 75; if (ip > 300) ip = 300;
    scaleBar.Value = ip;
    scalePct.Text = ip + "%";
    // Every change, whether from a drag, the keyboard or the wheel, goes through SetScaleLive.
    scaleBar.ValueChanged += delegate(object s, EventArgs e) { SetScaleLive(scaleBar.Value / 100f); };
    p.Controls.Add(scaleBar);
    ToolStripControlHost h = new ToolStripControlHost(p);
    h.Margin = new Padding(DpiPx(2), DpiPx(0), DpiPx(2), DpiPx(2));
    h.AutoSize = false; h.Size = p.Size;
    menu.Items.Add(h);
    scaleHost = h;
    // Mouse wheel also available → 5% steps
    p.MouseWheel += delegate(object s, MouseEventArgs e) {
      // Each wheel notch moves 5 points, clamped. For example, 298 up gives 303, which becomes
      // 300.
      int v = scaleBar.Value + (e.Delta > 0 ? 5 : -5);
      if (v < 75) v = 75; if (v > 300) v = 300;
      scaleBar.Value = v;     // ValueChanged also updates the percentage
    };
  }
  // Rebuild the tray menu from outside, ignoring failures
  public static void RebuildMenuPublic() {
    try { if (tray != null) RebuildMenu(); } catch {}
  }
  static void Switch(Skin s) { Switch(s, true); }
  static void Switch(Skin s, bool rebuildMenu) {
    // Does nothing for null or for the skin already in use.
    if (s == null || object.ReferenceEquals(s, cur)) return;
    cur = s;
    overlay.skin = s;
    overlay.anchorRX = s.AnchorRX; overlay.anchorBY = s.AnchorBY;
    // The animation timer takes the new skin's frame time.
    overlay.FrameIndex = 0; anim.Interval = s.FrameMs;
    // Stored in lower case, which matches the "deepy" comparison in Main.
    cfg["mascot"] = s.Name.ToLowerInvariant();
    SaveCfg();
    tray.Icon = object.ReferenceEquals(s, deepy) ? icoDeepy : icoClawd;
    tray.Text = !object.ReferenceEquals(s, deepy) ? "小狼毫 · Clawd" : "小狼毫 · Deepy";
    // Rotation is rebuilt from the new folder and the idle state reset. Hiding the overlay lets
    // the next track tick or preview place it with the new anchors.
    BuildRotate(s);
    PickIdle();
    if (rebuildMenu) RebuildMenu();
    overlay.HideIfShown(); hasRect = false;
  }

  // ---------------- Weasel launchers ----------------
  static void FindWeasel() {
    // Once the root is found, the registry is not read again.
    if (weaselRoot != null && weaselRoot != "") return;
    try {
      // Reads the WOW6432Node key first, then the plain key. It takes WeaselRoot, or InstallDir if
      // that is absent, and accepts it only when the directory exists.
      Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Rime\Weasel");
      if (k == null) k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Rime\Weasel");
      if (k != null) {
        object v = k.GetValue("WeaselRoot"); if (v == null) v = k.GetValue("InstallDir");
        if (v != null) { string s = v.ToString(); if (s != "" && Directory.Exists(s)) weaselRoot = s; }
        k.Close();
      }
    } catch {}
    if (weaselRoot == null || weaselRoot == "") return;
    string exe = Path.Combine(weaselRoot, "WeaselServer.exe");
    // weaselServer is set only when the executable is present.
    if (File.Exists(exe)) weaselServer = exe;
  }
  /// <summary>
  /// A missing install root or executable is reported in a message box. The tool starts through the
  /// shell, with the install root as its working directory.
  /// </summary>
  static void RunWeasel(string exe, string args) {
    FindWeasel();
    if (weaselRoot == null || weaselRoot == "") {
      MessageBox.Show("没找到小狼毫安装目录，请重新安装或检查注册表。", "Rime 吉祥物");
      return;
    }
    string path = Path.Combine(weaselRoot, exe);
    if (!File.Exists(path)) { MessageBox.Show("找不到 " + exe, "Rime 吉祥物"); return; }
    try {
      ProcessStartInfo psi = new ProcessStartInfo();
      psi.UseShellExecute = true; psi.WorkingDirectory = weaselRoot; psi.FileName = path; psi.Arguments = args;
      Process.Start(psi);
    } catch (Exception ex) { MessageBox.Show("启动失败：" + ex.Message, "Rime 吉祥物"); }
  }
  static void RestartWeasel() {
    FindWeasel();
    if (weaselServer == null || weaselServer == "") {
      MessageBox.Show("没找到 WeaselServer.exe", "Rime 吉祥物");
      return;
    }
    // Quit politely, wait for the old one to die, then start it again.
    RunWeasel("WeaselServer.exe", "/quit");
    // Checks every 100 ms, up to 20 times, for any WeaselServer process. On the last round,
    // survivors are killed and the code waits 200 ms more before relaunching.
    for (int i = 0; i < 20; i++) {                    // up to ~2s for the quit
      System.Threading.Thread.Sleep(100);
      if (Process.GetProcessesByName("WeaselServer").Length == 0) break;
      if (i == 19) {                                  // still alive -> force it
        foreach (Process p in Process.GetProcessesByName("WeaselServer")) { try { p.Kill(); } catch {} }
        System.Threading.Thread.Sleep(200);
      }
    }
    try {
      ProcessStartInfo psi = new ProcessStartInfo();
      psi.UseShellExecute = true; psi.WorkingDirectory = weaselRoot; psi.FileName = weaselServer;
      Process.Start(psi);
    } catch (Exception ex) { MessageBox.Show("重启失败：" + ex.Message, "Rime 吉祥物"); }
  }

  // ---------------- main ----------------
  [STAThread]
  static void Main(string[] args) {
    // DPI Awareness first (positioning is all in physical pixels)
    try { NativeMethods.SetProcessDpiAwarenessContext(NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
    catch { try { NativeMethods.SetProcessDPIAware(); } catch {} }

    // Used by LooksLikeCandidate to skip this program's own windows.
    myPid = (uint)Process.GetCurrentProcess().Id;
    baseDir = AppDomain.CurrentDomain.BaseDirectory;
    cfgPath = Path.Combine(baseDir, "config.ini");
    LoadCfg();
    clawd = new Skin("Clawd", Path.Combine(baseDir, "clawd"), CELL, 80);
    deepy = new Skin("Deepy", Path.Combine(baseDir, "deepy"), CELL, 50);
    bool demo = args.Length > 0 && args[0] == "demo";
    bool scaleMode = args.Length > 0 && args[0] == "scale";
    bool trayTest = args.Length > 0 && args[0] == "menu";
    // A first argument other than the three mode words names the mascot. Otherwise the saved
    // "mascot" value is used, with "clawd" as the default.
    string want = (args.Length > 0 && args[0] != "demo" && args[0] != "scale" && args[0] != "menu") ? args[0] : Cfg("mascot", "clawd");
    // Deepy is used only if its folder exists; any other value selects Clawd.
    cur = (want == "deepy" && Directory.Exists(deepy.Dir)) ? deepy : clawd;

    int dpi = 96;
    // On any failure, dpi stays 96.
    try { IntPtr sdc = NativeMethods.GetDC(IntPtr.Zero); dpi = NativeMethods.GetDeviceCaps(sdc, 88); NativeMethods.ReleaseDC(IntPtr.Zero, sdc); } catch {}
    float autoS = (dpi >= 144) ? 0.75f : 1.0f;       // Smaller default on high-DPI screens
    // The user's slider value takes priority over the automatic value
    string cs = Cfg("scale", "");
    float fs;
    // Accept a saved value in a sane range, then clamp it to 75%–300%
    if (cs != "" && float.TryParse(cs, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fs) && fs > 0.3f && fs < 4f) autoS = fs;
    if (autoS < ScaleMin) autoS = ScaleMin;
    if (autoS > ScaleMax) autoS = ScaleMax;

    overlay = new Overlay();
    overlay.skin = cur;
    overlay.anchorRX = cur.AnchorRX; overlay.anchorBY = cur.AnchorBY;
    overlay.scale = autoS;
    overlay.Show();           // Create handle
    // Hidden at once. The handle created by Show lets BeginInvokeSafe defer work through it.
    overlay.Visible = false;

    BuildRotate(cur);
    // Demo mode never starts tracking, so the mascot stays at this fixed point.
    if (demo) { PickIdle(); overlay.Place(360, 320); }    // Demo: show at a fixed spot
    BuildTray();

    track = new System.Windows.Forms.Timer(); track.Interval = 70; track.Tick += OnTrack;
    if (!demo && !scaleMode) track.Start();

    anim = new System.Windows.Forms.Timer(); anim.Interval = cur.FrameMs; anim.Tick += OnAnim;
    anim.Start();

    // Scale mode starts tracking here, after the animation timer.
    if (scaleMode) track.Start();
    if (trayTest) {
      // Pop up the tray menu a little after the message loop has started.
      System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer(); tm.Interval = 400;
      tm.Tick += delegate { tm.Stop(); ShowTrayMenu(); };
      tm.Start();
    }
    // Runs without a main form until Application.Exit is called from the menu.
    Application.Run();
  }
}

} // namespace
