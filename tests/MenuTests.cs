/*
 * These tests open the tray's context menu on the loop thread and act on it as a user would, then
 * check the overlay, the tray and config.ini from the test thread. A skin switch or a slider
 * change takes effect at once, while the menu stays open and the overlay is shown beside it as a
 * preview. The scale reaches config.ini only when the menu closes. Item clicks reopen the menu
 * unless closeAfterClick is set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RimeMascot.Tests {
/// <summary>
/// Switching, resizing, opening and exit through the tray menu that RebuildMenu builds,
/// and the rule that keeps it open.
/// </summary>
public class MenuTests {
  /// <summary>
  /// The tray's current strip is read fresh on each call, because closing can rebuild it.
  /// </summary>
  static ContextMenuStrip Menu() { return Program.tray.ContextMenuStrip; }
  static ToolStripItem Item(string text) { return App.Item(Menu().Items, text); }
  static string Config() { return File.ReadAllText(Path.Combine(App.Dir, "config.ini")); }

  [Fact]
  public void MascotItemSwitchesSkinIconAndSavesItWhileTheMenuStaysOpen() {
    App.Start("");
    try {
      App.On(delegate {
        Menu().Show(new Point(400, 300));
        Item("Deepy 蓝鲸").PerformClick();
        // An ItemClicked close is what follows a click, and the test expects the menu to stay up
        // through it.
        Menu().Close(ToolStripDropDownCloseReason.ItemClicked);
      });
      Assert.True(Menu().Visible);
      Assert.Same(Program.deepy, Program.overlay.skin);
      Assert.True(((ToolStripMenuItem)Item("Deepy 蓝鲸")).Checked && !((ToolStripMenuItem)Item("Clawd 螃蟹")).Checked);
      Assert.Same(Program.icoDeepy, Program.tray.Icon);
      Assert.Equal("小狼毫 · Deepy", Program.tray.Text);
      // 50 ms is the Deepy skin's frame time, which the anim timer now runs at.
      Assert.Equal(50, Program.anim.Interval);
      Assert.Equal("mascot=deepy\n", Config());
      Assert.True(Program.overlay.Visible);
      // The preview sits 10 pixels to the right of the menu's right edge.
      Assert.Equal(Menu().Bounds.Right + 10, Program.overlay.Left);
    } finally { App.Stop(); }
  }
  [Fact]
  public void SliderAndWheelResizeLiveAndScaleIsSavedWhenTheMenuCloses() {
    App.Start("");
    try {
      using (Bar bar = new Bar("500 400 300 40")) {
        Assert.True(App.Until(delegate { return Program.overlay.Visible; }));
        App.On(delegate {
          Menu().Show(new Point(100, 100));
          Program.scaleBar.Value = 150;
        });
        Assert.Equal("150%", Program.scalePct.Text);
        // The bar's right edge is 800 and its top 400. At 150% the idle anchor 92, 100 becomes
        // 138, 150, so left is 800 + 4 - 138 = 666 and top is 400 + 2 - 150 = 252. The 112-pixel
        // cell becomes 168.
        Assert.Equal(new Rectangle(800 + 4 - 138, 400 + 2 - 150, 168, 168), Program.overlay.Bounds);
        // The slider has moved the mascot, but nothing is saved while the menu is open.
        Assert.Equal("", Config());
        // One wheel notch of 120 adds 5 percentage points.
        App.On(delegate { App.Raise(Program.scaleHost.Control, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120)); });
        Assert.Equal("155%", Program.scalePct.Text);
        App.On(delegate {
          Program.scaleBar.Value = 298;
          App.Raise(Program.scaleHost.Control, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
        });
        // 298 plus 5 is held at the 300 maximum.
        Assert.Equal(300, Program.scaleBar.Value);
        App.On(delegate { Menu().Close(ToolStripDropDownCloseReason.Keyboard); });
        // Closing writes the scale as a factor, so 300% is stored as 3.
        Assert.Equal("scale=3\n", Config());
        Assert.False(Program.menuOpen);
      }
    } finally { App.Stop(); }
  }
  [Fact]
  public void ClosingKeepsTheMenuForItemClicksUnlessTheItemAsksAndClosedRebuildsIt() {
    App.Start("");
    try {
      ContextMenuStrip first = null;
      App.On(delegate {
        first = Menu();
        first.Show(new Point(100, 100));
        first.Close(ToolStripDropDownCloseReason.ItemClicked);
        first.Hide();   // as Mono does on the item's mouse-up
      });
      // The hide is undone: the same strip comes back visible, with the preview still shown.
      Assert.True(App.Until(delegate { return first.Visible; }));
      Assert.True(Program.menuOpen && Program.previewOnly && Program.overlay.Visible);
      App.On(delegate { first.Close(ToolStripDropDownCloseReason.ItemClicked); Program.closeAfterClick = true; });
      // With closeAfterClick set in the same loop turn, the close goes through and the tray gets a
      // new strip.
      Assert.True(App.Until(delegate { return !first.Visible && Menu() != first; }));
      Assert.False(Program.menuOpen || Program.previewOnly || Program.overlay.Visible);
    } finally { App.Stop(); }
  }
  [Fact]
  public void DoubleClickOpensTheMenuByTheCursorKeptOnScreen() {
    App.Start("");
    try {
      App.On(delegate {
        Cursor.Position = new Point(100, 50);
        App.Raise(Program.tray, "OnDoubleClick", EventArgs.Empty);
      });
      Assert.True(Menu().Visible);
      // The menu's left edge is held at 0, while its top keeps the cursor's 50.
      Assert.Equal(new Point(0, 50), Menu().Bounds.Location);
    } finally { App.Stop(); }
  }
  [Fact]
  public void ExitItemEndsTheProgramAndRemovesTheTrayIcon() {
    App.Start("");
    try {
      App.On(delegate { Menu().Show(new Point(100, 100)); Item("退出吉祥物").PerformClick(); });
      // The exit item ends Main, so Stop skips its own exit and only waits.
      Assert.True(App.Wait(delegate { return !App.running; }));
      Assert.False(Program.tray.Visible);
    } finally { App.Stop(); }
  }
}

} // namespace
