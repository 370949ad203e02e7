/*
 * These tests write the input method's install folder to the registry and click its submenu items
 * through the tray menu. They check the commands run through the log and pid file that the tools
 * folder's programs leave, or through the text of the message box an error path shows. Each test
 * gets a fresh instance, whose Dispose kills any server process still running so the next test
 * starts with none.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RimeMascot.Tests {
/// <summary>
/// Weasel's tools and restarting its server from the tray menu, with the stand-ins in
/// weasel/, and the error paths that end in a message box.
/// </summary>
public class WeaselTests : IDisposable {
  static string tools = Path.Combine(App.Dir, "weasel");

  /// <summary>
  /// Mono's file-backed registry is pointed at a folder under the test directory before any test in
  /// this class runs, so Install never writes the machine's registry.
  /// </summary>
  static WeaselTests() { Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(App.Dir, "registry")); }
  /// <summary>
  /// Records the install folder under name, as Weasel's installer does, or nothing for null.
  /// </summary>
  static void Install(string name, string dir) {
    // Passing false lets the delete succeed when the key is absent, so each call starts from an
    // empty key.
    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Rime", false);
    if (name != null) Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Rime\Weasel").SetValue(name, dir);
  }
  /// <summary>
  /// Opens the Weasel submenu, as the user does, and finds the item in it.
  /// </summary>
  static ToolStripItem Tool(string text) {
    ToolStripMenuItem ime = (ToolStripMenuItem)App.Item(Program.tray.ContextMenuStrip.Items, "小狼毫输入法");
    // The submenu's items are looked up after it is shown, as a user would reach them.
    ime.ShowDropDown();
    return App.Item(ime.DropDownItems, text);
  }
  static void Open() {
    App.On(delegate { Program.tray.ContextMenuStrip.Show(new System.Drawing.Point(100, 100)); });
    Assert.True(App.Until(delegate { return Program.menuOpen; }));
  }
  static void Click(string text) {
    Open();
    App.On(delegate { Tool(text).PerformClick(); });
    // Each tool item closes the menu, so menuOpen falling shows the click was handled.
    Assert.True(App.Until(delegate { return !Program.menuOpen; }));
  }
  static string Log() { return App.Read(Path.Combine(tools, "weasel.log")); }
  static Process Server() {
    Process[] all = Process.GetProcessesByName("WeaselServer");
    // This returns null unless exactly one server runs, so a new server overlapping an old one
    // does not count yet.
    return all.Length == 1 ? all[0] : null;
  }
  /// <summary>
  /// Clicks an item whose error path shows a message box, and returns the box's text once it is
  /// closed.
  /// </summary>
  static string Box(string text) {
    Open();
    bool done = false;
    // BeginInvoke is used rather than Invoke, because the click blocks in the message box's modal
    // loop and App.On would hang until the box closed.
    Program.overlay.BeginInvoke((MethodInvoker)delegate { Tool(text).PerformClick(); done = true; });
    Form box = null;
    // The box is found by its Mono type name among the open forms.
    Assert.True(App.Until(delegate { foreach (Form f in Application.OpenForms) if (f.GetType().Name == "MessageBoxForm") box = f; return box != null; }));
    App.On(delegate { box.Close(); });
    Assert.True(App.Wait(delegate { return done; }));   // the box's own loop has ended
    // The text is read from the box's private field after the box has closed.
    return (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
  }
  public void Dispose() { foreach (Process p in Process.GetProcessesByName("WeaselServer")) { p.Kill(); p.WaitForExit(); } }

  [Fact]
  public void ToolItemsRunTheirToolInTheInstallFolderAndCloseTheMenu() {
    Install("WeaselRoot", tools);
    // Deleting the log first keeps lines from an earlier run from matching.
    File.Delete(Path.Combine(tools, "weasel.log"));
    App.Start("");
    try {
      string[][] items = new string[][] {
        new string[] { "输入法设定…", "WeaselDeployer.exe" }, new string[] { "用户词典管理…", "WeaselDeployer.exe /dict" },
        new string[] { "用户资料同步", "WeaselDeployer.exe /sync" }, new string[] { "重新部署", "WeaselDeployer.exe /deploy" },
        new string[] { "退出小狼毫服务", "WeaselServer.exe /quit" } };
      foreach (string[] item in items) {
        Click(item[0]);
        // Each line holds the program and its arguments, then " in " and its working folder, so
        // this checks both the command and that it ran in the install folder.
        Assert.True(App.Wait(delegate { return Log().Contains(item[1] + " in " + tools + "\n"); }), Log());
      }
    } finally { App.Stop(); }
  }
  [Fact]
  public void RestartStartsANewServerAndKillsOneThatWillNotQuit() {
    Install("WeaselRoot", tools);
    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(tools, "WeaselServer.exe"));
    psi.UseShellExecute = false; psi.WorkingDirectory = tools;
    Process first = Process.Start(psi);
    App.Start("");
    try {
      // The first server has written server.pid before the restart is clicked.
      Assert.True(App.Wait(delegate { return File.Exists(Path.Combine(tools, "server.pid")); }));
      Click("重启小狼毫服务");
      // The restart made the first server exit within two seconds, and another server then
      // appears.
      Assert.True(first.WaitForExit(2000));
      Assert.True(App.Until(delegate { return Server() != null; }));
      Process second = Server();
      Assert.True(App.Wait(delegate { return File.Exists(Path.Combine(tools, "server.pid")); }));
      File.Delete(Path.Combine(tools, "server.pid"));   // /quit no longer reaches it
      Stopwatch sw = Stopwatch.StartNew();
      Click("重启小狼毫服务");
      // With the pid file gone, the click returns only after at least 2000 ms, and the old server
      // must then be gone within a second.
      Assert.True(sw.ElapsedMilliseconds >= 2000);
      Assert.True(second.WaitForExit(1000));
      Assert.True(App.Until(delegate { return Server() != null && Server().Id != second.Id; }));
    } finally { App.Stop(); }
  }
  [Fact]
  public void MissingInstallFolderOrToolIsReportedAndInstallDirIsUsedToo() {
    Install(null, null);
    App.Start("");
    try {
      // With no install key, the first error path is reported.
      Assert.Equal("没找到小狼毫安装目录，请重新安装或检查注册表。", Box("输入法设定…"));
      string partial = Path.Combine(Path.GetTempPath(), "weasel" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(partial);
      File.Copy(Path.Combine(tools, "WeaselServer.exe"), Path.Combine(partial, "WeaselServer.exe"));
      Install("InstallDir", partial);
      Assert.Equal("找不到 WeaselDeployer.exe", Box("输入法设定…"));
      // The deployer is missing, but the server path was still taken from InstallDir.
      Assert.Equal(Path.Combine(partial, "WeaselServer.exe"), Program.weaselServer);
    } finally { App.Stop(); }
  }
}

} // namespace
