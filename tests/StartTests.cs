/*
 * These tests start Main with saved settings and in each start mode, then check the chosen skin,
 * scale, overlay and timers before any user action.
 */
using System.Drawing;
using Xunit;

namespace RimeMascot.Tests {
/// <summary>
/// Start and the start modes.
/// </summary>
public class StartTests {
  [Fact]
  public void StartUsesSavedMascotAndScaleHiddenWithTimersRunning() {
    App.Start("mascot=deepy\nscale=1.5\n");
    try {
      Assert.Same(Program.deepy, Program.cur);
      Assert.Same(Program.deepy, Program.overlay.skin);
      // 168 is round(112 * 1.5), which is the cell at the saved scale.
      Assert.Equal(168, Program.overlay.ScaledWidth());
      // With no bar running, the overlay stays hidden even though tracking is on.
      Assert.False(Program.overlay.Visible);
      Assert.Same(Program.icoDeepy, Program.tray.Icon);
      Assert.True(Program.track.Enabled && Program.anim.Enabled);
      Assert.Equal(50, Program.anim.Interval);
    } finally { App.Stop(); }
  }
  [Fact]
  public void ArgumentOverridesSavedMascotAndOutOfRangeScaleFallsBackToDpi() {
    // The argument wins over mascot=deepy. 9 is out of range, so the DPI-derived scale, 1 here, is
    // used, and 80 ms is the Clawd skin's frame time.
    App.Start("mascot=deepy\nscale=9\n", "clawd");
    try {
      Assert.Same(Program.clawd, Program.cur);
      Assert.Equal(1f, Program.overlay.scale);
      Assert.Equal(80, Program.anim.Interval);
    } finally { App.Stop(); }
  }
  [Fact]
  public void DemoShowsMascotAtFixedSpotWithoutTracking() {
    App.Start("", "demo");
    try {
      Assert.True(Program.overlay.Visible);
      // Demo mode puts the mascot at a fixed 360, 320 and leaves the track timer off.
      Assert.Equal(new Point(360, 320), Program.overlay.Location);
      Assert.False(Program.track.Enabled);
      Assert.True(Program.anim.Enabled);
    } finally { App.Stop(); }
  }
  [Fact]
  public void ScaleModeStartsTracking() {
    App.Start("", "scale");
    try { Assert.True(Program.track.Enabled); } finally { App.Stop(); }
  }
  [Fact]
  public void MenuModeOpensTheTrayMenuByItself() {
    App.Start("", "menu");
    try { Assert.True(App.Until(delegate { return Program.tray.ContextMenuStrip.Visible; })); } finally { App.Stop(); }
  }
}

} // namespace
