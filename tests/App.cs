/*
 * Runs the program as its Main joins it, on a thread of its own with its own message loop, and
 * reaches into it through that loop, as the timers and the menu do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RimeMascot.Tests {
internal static class App {
  public static string Dir = AppDomain.CurrentDomain.BaseDirectory;
  static Thread loop;
  static Queue<string[]> runs = new Queue<string[]>();
  /// <summary>
  /// True from Start until Main returns.
  /// </summary>
  public static volatile bool running;

  /// <summary>
  /// Writes config.ini, clears what an earlier run left in Program's static fields, starts Main
  /// with args and returns once its message loop answers. Every run uses one thread, since Mono
  /// hands X events to the thread that made the windows.
  /// </summary>
  public static void Start(string config, params string[] args) {
    File.WriteAllText(Path.Combine(Dir, "config.ini"), config);
    File.Delete(Path.Combine(Dir, "debug.log"));
    Program.cfg = new Dictionary<string, string>(); Program.anim = null;
    Program.cached = IntPtr.Zero; Program.learnedCls = null; Program.wasVisible = false; Program.hasRect = false;
    Program.menuOpen = false; Program.previewOnly = false; Program.weaselRoot = null; Program.weaselServer = null;
    running = true;
    lock (runs) { runs.Enqueue(args); Monitor.Pulse(runs); }
    if (loop == null) {
      loop = new Thread(Loop); loop.IsBackground = true;
      loop.SetApartmentState(ApartmentState.STA);
      loop.Start();
    }
    Wait(delegate { return Program.anim != null; });
    On(delegate {});
  }
  static void Loop() {
    while (true) {
      string[] args;
      lock (runs) { while (runs.Count == 0) Monitor.Wait(runs); args = runs.Dequeue(); }
      try { Call("Main", new object[] { args }); } catch (Exception e) { Console.Error.WriteLine(e); }
      running = false;
    }
  }
  /// <summary>
  /// Ends the message loop, unless the test has ended it, and waits for Main to return. The run's
  /// timers, tray icon and overlay go too, since the next run shares this thread.
  /// </summary>
  public static void Stop() {
    if (running) On(delegate { Program.overlay.Dispose(); Application.Exit(); });
    Assert.True(Wait(delegate { return !running; }));
    Program.track.Stop(); Program.anim.Stop(); Program.tray.Dispose();
  }
  public static void On(MethodInvoker a) { Program.overlay.Invoke(a); }
  /// <summary>
  /// Waits up to five seconds for f to come true.
  /// </summary>
  public static bool Wait(Func<bool> f) {
    for (int i = 0; i < 200 && !f(); i++) Thread.Sleep(25);
    return f();
  }
  /// <summary>
  /// Waits for the loop to see f come true.
  /// </summary>
  public static bool Until(Func<bool> f) { return Wait(delegate { bool ok = false; On(delegate { ok = f(); }); return ok; }); }
  /// <summary>
  /// Calls one of Program's methods by name, private ones included, on the calling thread.
  /// </summary>
  public static object Call(string name, params object[] a) {
    Type[] types = new Type[a.Length];
    for (int i = 0; i < a.Length; i++) types[i] = a[i] == null ? typeof(object) : a[i].GetType();
    MethodInfo m = typeof(Program).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
    try { return m.Invoke(null, a); } catch (TargetInvocationException e) { throw e.InnerException; }
  }
  /// <summary>
  /// Calls an instance method by name, as the toolkit does when the user acts.
  /// </summary>
  public static void Raise(object target, string name, object arg) {
    target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, new object[] { arg });
  }
  /// <summary>
  /// A file's text, empty until the program or a stand-in has written it.
  /// </summary>
  public static string Read(string path) { return File.Exists(path) ? File.ReadAllText(path) : ""; }
  public static string Log() { return Read(Path.Combine(Dir, "debug.log")); }
  /// <summary>
  /// The menu item with this text, as the user finds it.
  /// </summary>
  public static ToolStripItem Item(ToolStripItemCollection items, string text) {
    foreach (ToolStripItem i in items) if (i.Text == text) return i;
    return null;
  }
}

} // namespace
