using System;
using System.Diagnostics;
using System.IO;

namespace RimeMascot.Tests {
/// <summary>
/// A candidate bar stand-in (stubs/candbar.c) in a process of its own, as the input method's is.
/// </summary>
internal class Bar : IDisposable {
  Process p;
  public IntPtr Handle;

  /// <summary>
  /// args: "X Y W H [CLASS [TITLE]]".
  /// </summary>
  public Bar(string args) {
    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(App.Dir, "candbar"), args);
    psi.UseShellExecute = false; psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true;
    p = Process.Start(psi);
    Handle = new IntPtr(long.Parse(p.StandardOutput.ReadLine()));
  }
  /// <summary>
  /// Returns once the X server has the command.
  /// </summary>
  public void Send(string command) { p.StandardInput.WriteLine(command); p.StandardOutput.ReadLine(); }
  public void Dispose() { p.Kill(); p.WaitForExit(); }
}

} // namespace
