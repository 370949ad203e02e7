/*
 * These tests run candbar processes as candidate windows and check which window FindCandidate
 * picks and where Place puts the overlay. At scale 1 the idle anchor is 92, 100, so the overlay's
 * left is the bar's right + 4 - 92 and its top is the bar's top + 2 - 100. Demo runs keep the
 * track timer off, so the tests call FindCandidate and OnTrack themselves.
 */
using System;
using System.Drawing;
using Xunit;

namespace RimeMascot.Tests {
/// <summary>
/// Following the candidate bar, and the rules it rests on.
/// </summary>
public class TrackTests {
  /// <summary>
  /// FindCandidate runs on the loop thread through App.On, and its handle is carried out in a
  /// captured local.
  /// </summary>
  static IntPtr Find() { IntPtr h = IntPtr.Zero; App.On(delegate { h = (IntPtr)App.Call("FindCandidate"); }); return h; }
  static RECT Rect(int left, int top, int right, int bottom) {
    RECT r = new RECT(); r.Left = left; r.Top = top; r.Right = right; r.Bottom = bottom; return r;
  }

  [Fact]
  public void MascotSitsOnTheBarCornerFollowsItAndHidesWithIt() {
    App.Start("debug=1\n");
    try {
      using (Bar bar = new Bar("500 400 300 40")) {
        Assert.True(App.Until(delegate { return Program.overlay.Visible; }));
        // The bar's right edge is 800 and its top 400, so the overlay sits at 800 + 4 - 92 = 712
        // and 400 + 2 - 100 = 302.
        Assert.Equal(new Point(712, 302), Program.overlay.Location);
        bar.Send("move 600 500 300 40");
        Assert.True(App.Until(delegate { return Program.overlay.Location == new Point(812, 402); }));
        bar.Send("hide");
        Assert.True(App.Until(delegate { return !Program.overlay.Visible; }));
        // With debug=1 the hide is logged.
        Assert.Contains(" hide\n", App.Log());
        bar.Send("show");
        Assert.True(App.Until(delegate { return Program.overlay.Visible; }));
      }
    } finally { App.Stop(); }
  }
  [Fact]
  public void OnlyUntitledAtlWindowsOfBarSizeAreTaken() {
    App.Start("", "demo");
    try {
      using (Bar other = new Bar("100 100 300 40 Other"), titled = new Bar("100 200 300 40 ATL:A title"),
             narrow = new Bar("100 300 50 40"), tall = new Bar("500 100 300 400")) {
        // Each bar fails one rule: a class that is not ATL:, a title, 50 pixels wide or 400 pixels
        // high, so none is taken.
        Assert.Equal(IntPtr.Zero, Find());
        using (Bar good = new Bar("500 600 300 40")) Assert.Equal(good.Handle, Find());
      }
    } finally { App.Stop(); }
  }
  [Fact]
  public void FocusedBarWinsElseTheLargestWhoseClassIsLearned() {
    App.Start("", "demo");
    try {
      using (Bar a = new Bar("100 100 300 40 ATL:A"), b = new Bar("100 300 600 80 ATL:B")) {
        a.Send("focus");
        Assert.Equal(a.Handle, Find());
        Assert.Null(Program.learnedCls);
        a.Send("hide"); a.Send("show");   // the focus goes back to the root
        // With nothing focused, the largest bar, b, is taken and its class is learned.
        Assert.Equal(b.Handle, Find());
        Assert.Equal("ATL:B", Program.learnedCls);
        using (Bar c = new Bar("100 500 700 90 ATL:A"), d = new Bar("900 100 200 40 ATL:B")) {
          // Once ATL:B is learned, the larger ATL:A bar c is passed over whether focused or not. A
          // focused ATL:B bar wins, and the learned class is then cleared.
          Assert.Equal(b.Handle, Find());
          c.Send("focus");
          Assert.Equal(b.Handle, Find());
          d.Send("focus");
          Assert.Equal(d.Handle, Find());
          Assert.Null(Program.learnedCls);
        }
      }
    } finally { App.Stop(); }
  }
  [Fact]
  public void CachedBarIsKeptUntilItIsNoLongerBarSized() {
    App.Start("", "demo");
    try {
      using (Bar a = new Bar("100 100 300 40"), b = new Bar("100 300 600 80")) {
        // A cached handle that is still bar-sized is kept without a new search.
        App.On(delegate { Program.cached = a.Handle; App.Call("OnTrack", null, EventArgs.Empty); });
        Assert.Equal(a.Handle, Program.cached);
        a.Send("move 100 100 40 40");
        App.On(delegate { App.Call("OnTrack", null, EventArgs.Empty); });
        // At 40 by 40 the cached window no longer qualifies, so the search runs again and finds b.
        Assert.Equal(b.Handle, Program.cached);
      }
    } finally { App.Stop(); }
  }
  [Fact]
  public void PlaceDropsBelowABarAtTheTopAndKeepsTheMascotOnScreen() {
    App.Start("", "demo");
    try {
      App.On(delegate {
        Program.Place(Rect(500, 0, 800, 40));
        // The usual top, 0 + 2 - 100 = -98, would leave the screen, so y 3 is expected instead.
        Assert.Equal(new Point(712, 3), Program.overlay.Location);
        Program.Place(Rect(1100, 400, 1280, 440));
        // The usual left, 1280 + 4 - 92 = 1192, is pulled back to 1168, so the 112-wide window
        // ends at 1280. The top stays 302.
        Assert.Equal(new Point(1168, 302), Program.overlay.Location);
      });
    } finally { App.Stop(); }
  }
}

} // namespace
