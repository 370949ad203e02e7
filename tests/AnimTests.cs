/*
 * Animation is driven on the program's own loop thread. A demo run with logging must show an idle
 * pass, a jump rotation and idle again. The skin must cut its strips into cells and find its
 * anchor. Advance must wrap, and idle variants and the rotation list must come only from what the
 * skin folder holds. The tests that set state write Program's static fields inside App.On, so
 * OnAnim, PickIdle, BuildRotate and PlayNextRotate see them on the thread that owns the overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RimeMascot.Tests {
/// <summary>
/// Animation, and the skin and rotation rules it rests on.
/// </summary>
public class AnimTests {
  /// <summary>
  /// A skin folder of copies of Clawd's strips under the given names; a name ending in ".txt.png"
  /// gets a file that is no image.
  /// </summary>
  static string SkinDir(params string[] names) {
    // Each call gets a fresh folder named with a dashless GUID, so no skin from an earlier test
    // mixes in.
    string d = Path.Combine(Path.GetTempPath(), "skin" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(d);
    foreach (string n in names)
      if (n.EndsWith(".txt.png")) File.WriteAllText(Path.Combine(d, n), "no image");
      else File.Copy(Path.Combine(App.Dir, "clawd", "jump.png"), Path.Combine(d, n));
    return d;
  }

  [Fact]
  public void ShownMascotAdvancesFramesAndPlaysTheRotation() {
    App.Start("debug=1\n", "demo");
    try {
      // A rotation starts only after an idle pass wraps, and idle comes back only after it wraps.
      string played = @"^\d\d:\d\d:\d\d\.\d\d\d idle.*\n(.*\n)*.* ROTATE jump frames=6\n.* idle";
      // The log is passed as the failure message, so a timeout shows what was logged.
      Assert.True(App.Wait(delegate { return Regex.IsMatch(App.Log(), played); }), App.Log());
    } finally { App.Stop(); }
  }
  [Fact]
  public void SkinCutsStripsIntoCellsAndAnchorsOnTheIdleArt() {
    Skin s = new Skin("Clawd", Path.Combine(App.Dir, "clawd"), Program.CELL, 80);
    Assert.Equal(6, s.State("jump").Count);
    Assert.Equal(4, s.State("idle").Count);
    // The idle art's opaque pixels end at x 92 and y 100 inside the cell, so these are the anchor
    // rather than the cell size.
    Assert.Equal(92, s.AnchorRX); Assert.Equal(100, s.AnchorBY);
    // A folder that does not exist yields a skin with no states, and State then returns an empty
    // list rather than null.
    Skin none = new Skin("Deepy", Path.Combine(App.Dir, "nowhere"), Program.CELL, 50);
    Assert.False(none.Has("idle"));
    Assert.Empty(none.State("idle"));
  }
  [Fact]
  public void AdvanceWrapsAfterTheLastFrameAndClawdBobsOnlyWhileIdle() {
    App.Start("", "demo");
    try {
      App.On(delegate {
        // At frame 4 of six, the first Advance reaches 5 without wrapping, and the second passes
        // the last frame and wraps to 0.
        Program.overlay.state = "jump"; Program.overlay.FrameIndex = 4;
        Assert.False(Program.overlay.Advance());
        Assert.True(Program.overlay.Advance());
        Assert.Equal(0, Program.overlay.FrameIndex);
        Program.overlay.state = "idle"; Program.bobStep = 0; Program.overlay.BobOffset = 0;
        // Five anim ticks from bob step 0 leave the idle art one pixel up, and one tick in a
        // non-idle state puts it back at 0.
        for (int i = 0; i < 5; i++) App.Call("OnAnim", null, EventArgs.Empty);
        Assert.Equal(-1, Program.overlay.BobOffset);
        Program.overlay.state = "jump";
        App.Call("OnAnim", null, EventArgs.Empty);
        Assert.Equal(0, Program.overlay.BobOffset);
      });
    } finally { App.Stop(); }
  }
  [Fact]
  public void IdleVariantsComeOnlyFromStatesTheSkinHas() {
    App.Start("", "demo");
    try {
      App.On(delegate {
        Program.clawd = Program.cur = new Skin("Clawd", SkinDir("idle.png", "idle-look.png"), Program.CELL, 80);
        HashSet<string> seen = new HashSet<string>();
        // Forty picks make missing a variant unlikely, and the set must hold exactly the two
        // states the folder has.
        for (int i = 0; i < 40; i++) { App.Call("PickIdle"); seen.Add(Program.overlay.state); }
        Assert.Equal(new HashSet<string>(new string[] { "idle", "idle-look" }), seen);
        // Once cur is Program.deepy, the pick is expected to be plain idle.
        Program.cur = Program.deepy;
        App.Call("PickIdle");
        Assert.Equal("idle", Program.overlay.state);
      });
    } finally { App.Stop(); }
  }
  [Fact]
  public void RotationLeavesOutIdleNamesSkipsMissingStatesAndReturnsToIdle() {
    App.Start("", "demo");
    try {
      App.On(delegate {
        Skin s = new Skin("Clawd", SkinDir("idle.png", "idle-wave.png", "typing.png", "jump.png", "bad.txt.png"), Program.CELL, 80);
        Program.clawd = Program.cur = Program.overlay.skin = s;
        App.Call("BuildRotate", s);
        // Names starting with idle are left out, but the unloadable bad.txt is kept, so the list
        // follows file names rather than loaded states; the expected order is by name.
        Assert.Equal(new string[] { "bad.txt", "jump", "typing" }, Program.rotate.ToArray());
        Program.overlay.state = "idle";
        // The first entry, bad.txt, is a state the skin lacks, so nothing plays and the state
        // stays idle, though the tick is still recorded.
        App.Call("PlayNextRotate", 1234);
        Assert.Equal("idle", Program.overlay.state);
        Assert.Equal(1234, Program.lastRotateTick);
        App.Call("PlayNextRotate", 5678);
        Assert.Equal("jump", Program.overlay.state);
        Assert.True(Program.playingRotate);
        // Six ticks run jump's six frames, and the wrap ends the rotation. A pick between idle and
        // idle-wave follows, hence StartsWith.
        for (int i = 0; i < 6; i++) App.Call("OnAnim", null, EventArgs.Empty);
        Assert.False(Program.playingRotate);
        Assert.StartsWith("idle", Program.overlay.state);
      });
    } finally { App.Stop(); }
  }
}

} // namespace
