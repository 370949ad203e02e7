/*
 * The mascot's window: a per-pixel-alpha layered window that never takes focus or clicks. Each
 * frame of the current state is scaled into a 32-bit ARGB bitmap and handed to
 * UpdateLayeredWindow, so the art's transparent parts show what lies beneath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RimeMascot {
internal class Overlay : Form {
  const int WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20, WS_EX_TOPMOST = 0x8;
  public Skin skin;
  public float scale = 1f;
  public int anchorRX, anchorBY;
  public string state = "idle";
  public int FrameIndex, BobOffset;

  public Overlay() {
    FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
    StartPosition = FormStartPosition.Manual; TopMost = true;
  }
  /// <summary>
  /// Layered for UpdateLayeredWindow; transparent and no-activate so clicks and focus stay with the
  /// window being typed in; a tool window so it has no taskbar button.
  /// </summary>
  protected override CreateParams CreateParams {
    get {
      CreateParams cp = base.CreateParams;
      cp.ExStyle |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOPMOST | Program.WS_EX_TOOLWINDOW | Program.WS_EX_NOACTIVATE;
      return cp;
    }
  }
  protected override bool ShowWithoutActivation { get { return true; } }

  public int ScaledWidth() { return (int)Math.Round(skin.Cell * scale); }
  public int ScaledHeight() { return (int)Math.Round(skin.Cell * scale); }
  /// <summary>
  /// Shows the mascot with its top-left corner at x, y, without taking focus, and draws it.
  /// </summary>
  public void Place(int x, int y) {
    Bounds = new Rectangle(x, y, ScaledWidth(), ScaledHeight());
    if (!Visible) Show();
    Draw();
  }
  /// <summary>
  /// Called on every track tick while no bar is found, so it does nothing when already hidden.
  /// </summary>
  public void HideIfShown() { if (Visible) Hide(); }
  /// <summary>
  /// Steps to the next frame of state and draws it; true when it wrapped to the first frame, so
  /// the caller knows one pass has finished. A state the skin lacks counts as a finished pass.
  /// </summary>
  public bool Advance() {
    List<Bitmap> frames = skin.State(state);
    bool wrapped = ++FrameIndex >= frames.Count;
    if (wrapped) FrameIndex = 0;
    Draw();
    return wrapped;
  }
  void Draw() {
    List<Bitmap> frames = skin.State(state);
    if (frames.Count == 0) return;
    Bitmap frame = frames[FrameIndex < frames.Count ? FrameIndex : 0];
    int w = ScaledWidth(), h = ScaledHeight();
    using (Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
      using (Graphics g = Graphics.FromImage(bmp)) {
        g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(frame, new Rectangle(0, BobOffset, w, h));
      }
      IntPtr screen = NativeMethods.GetDC(IntPtr.Zero), mem = NativeMethods.CreateCompatibleDC(screen);
      IntPtr hbmp = bmp.GetHbitmap(Color.FromArgb(0)), old = NativeMethods.SelectObject(mem, hbmp);
      POINT dst = new POINT(); dst.X = Left; dst.Y = Top;
      POINT src = new POINT();
      SIZE size = new SIZE(); size.Width = w; size.Height = h;
      BLENDFUNCTION blend = new BLENDFUNCTION(); blend.Alpha = 255; blend.Format = 1;   // AC_SRC_ALPHA
      NativeMethods.UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src, 0, ref blend, 2);   // ULW_ALPHA
      NativeMethods.SelectObject(mem, old); NativeMethods.DeleteObject(hbmp);
      NativeMethods.DeleteDC(mem); NativeMethods.ReleaseDC(IntPtr.Zero, screen);
    }
  }
}

} // namespace
