/*
 * These tests check config.ini parsing, SetScale's clamping, rounding and write-back, and that the
 * debug log is written only while the debug setting is 1.
 */
using System.IO;
using Xunit;

namespace RimeMascot.Tests {
/// <summary>
/// Settings and log.
/// </summary>
public class SettingsTests {
  [Fact]
  public void ConfigLinesAreReadAndScaleIsClampedAndWrittenBack() {
    // Keys and values are trimmed, lines with no '=' or with an empty key are dropped, and a
    // repeated key keeps its last value.
    App.Start(" scale = 1.25 \nno equals sign\n=x\nmascot=clawd\nmascot=deepy\n");
    try {
      Assert.Equal("1.25", Program.Cfg("scale", ""));
      Assert.Equal("deepy", Program.Cfg("mascot", ""));
      Assert.Equal(2, Program.cfg.Count);
      App.On(delegate { Program.SetScale(5f); });
      // 5 is clamped to 3, and the file is rewritten with the keys in their first order.
      Assert.Equal("scale=3\nmascot=deepy\n", File.ReadAllText(Path.Combine(App.Dir, "config.ini")));
      App.On(delegate { Program.SetScale(1.254f); });
      // 1.254 is stored as 1.25.
      Assert.Equal("1.25", Program.Cfg("scale", ""));
      App.On(delegate { Program.SetScale(0.1f); });
      Assert.Equal(0.75f, Program.overlay.scale);
    } finally { App.Stop(); }
  }
  [Fact]
  public void DebugLogIsWrittenOnlyWithDebugOne() {
    App.Start("debug=0\n");
    try {
      Program.DbLog("quiet");
      Assert.Equal("", App.Log());
      // Changing cfg at run time is enough to turn logging on.
      Program.cfg["debug"] = "1";
      Program.DbLog("hello");
      Assert.Matches(@"^\d\d:\d\d:\d\d\.\d\d\d hello\n$", App.Log());
    } finally { App.Stop(); }
  }
}

} // namespace
