/*
 * Launches Data\ReSeeder.exe beside this executable, passing along the same arguments, and shows a
 * Windows error box and returns 1 if it is missing or fails to start.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ReSeeder.Launcher;

static class Program
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    [STAThread]
    static int Main(string[] args)
    {
        // A null process path throws instead of guessing a directory.
        var dir = Path.GetDirectoryName(Environment.ProcessPath
            ?? throw new InvalidOperationException("Cannot determine own path"))!;
        var exe = Path.Combine(dir, "Data", "ReSeeder.exe");

        if (!File.Exists(exe))
        {
            MessageBox(0, $"Не найден файл:\n{exe}\n\nУбедитесь, что папка Data лежит рядом с ReSeeder.exe.",
                "ReSeeder", /*MB_ICONERROR*/ 0x10);
            return 1;
        }

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
        };
        // ArgumentList keeps each argument intact, so arguments with spaces need no manual
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);

        try
        {
            Process.Start(psi);
            // Success means only that the child started; the launcher does not wait for it to
            // exit.
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox(0, $"Не удалось запустить ReSeeder:\n{ex.Message}", "ReSeeder", 0x10);
            return 1;
        }
    }
}
