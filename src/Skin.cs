/*
 * A mascot's art: one PNG per state in the skin folder (idle.png, idle-wave.png, ...), each a
 * horizontal strip of cell x cell frames. The anchor is the point of the art that Place puts at
 * the candidate bar's top-right corner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RimeMascot {
internal class Skin {
  public string Name, Dir;
  public int Cell, FrameMs;
  /// <summary>
  /// Right and bottom edges of the opaque pixels of the idle frames, in cell pixels, so that the
  /// art itself, not the empty margin of its cell, touches the bar.
  /// </summary>
  public int AnchorRX, AnchorBY;
  Dictionary<string, List<Bitmap>> states = new Dictionary<string, List<Bitmap>>();

  /// <summary>
  /// Loads every strip at once; a missing folder or unreadable file leaves those states out.
  /// </summary>
  public Skin(string name, string dir, int cell, int frameMs) {
    Name = name; Dir = dir; Cell = cell; FrameMs = frameMs;
    AnchorRX = cell; AnchorBY = cell;
    if (!Directory.Exists(dir)) return;
    foreach (string f in Directory.GetFiles(dir, "*.png")) {
      try {
        List<Bitmap> frames = new List<Bitmap>();
        using (Bitmap strip = new Bitmap(f))
          for (int x = 0; x + cell <= strip.Width; x += cell)
            frames.Add(strip.Clone(new Rectangle(x, 0, cell, Math.Min(cell, strip.Height)), PixelFormat.Format32bppArgb));
        if (frames.Count > 0) states[Path.GetFileNameWithoutExtension(f)] = frames;
      } catch {}
    }
    if (!Has("idle")) return;
    int right = 0, bottom = 0;
    foreach (Bitmap b in State("idle"))
      for (int y = 0; y < b.Height; y++)
        for (int x = 0; x < b.Width; x++)
          if (b.GetPixel(x, y).A > 0) { if (x + 1 > right) right = x + 1; if (y + 1 > bottom) bottom = y + 1; }
    if (right > 0) { AnchorRX = right; AnchorBY = bottom; }
  }
  public bool Has(string state) { return states.ContainsKey(state); }
  /// <summary>
  /// The state's frames, empty when the skin lacks it.
  /// </summary>
  public List<Bitmap> State(string state) { List<Bitmap> l; return states.TryGetValue(state, out l) ? l : new List<Bitmap>(); }
}

} // namespace
