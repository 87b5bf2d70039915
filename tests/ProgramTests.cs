using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class ProgramTests
{
    // One run of the program as a user runs it, against stubs/emulator.py: 5501 and 5523 run the game,
    // 5502 runs without it, 5503 is still booting, every other port is empty.
    [Fact]
    public void CapturesReadyPortsRetriesFailedOnesAndShowsTheResult()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "emulator.py"))) root = Path.GetDirectoryName(root);
        string stubs = Path.Combine(root, "stubs");
        string home = Path.Combine(Path.GetTempPath(), "check_code_test_" + Guid.NewGuid().ToString("N"));
        string folderPath = Path.Combine(home, "Desktop", "Check_Code");
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));

        var emulatorLines = new List<string>();
        var emulator = new Process { StartInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true } };
        foreach (string arg in new[] { Path.Combine(stubs, "emulator.py"), "5501", "5523", "5502:nogame", "5503:booting" })
            emulator.StartInfo.ArgumentList.Add(arg);
        emulator.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (emulatorLines) emulatorLines.Add(e.Data); };
        emulator.Start();
        emulator.BeginOutputReadLine();
        string[] output;
        try
        {
            var program = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            program.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
            program.Environment["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            program.Environment["HOME"] = home;
            using (Process process = Process.Start(program))
            {
                output = process.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
        finally
        {
            emulator.Kill();
            emulator.WaitForExit();
        }

        // Capture
        foreach (int port in new[] { 5501, 5523 })
        {
            byte[] png = File.ReadAllBytes(Path.Combine(folderPath, $"screen_{port}.png"));
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png.Take(8));
            Assert.Equal(4, emulatorLines.Count(l => l == $"[{port}] input tap 425 180"));
            Assert.Equal(1, emulatorLines.Count(l => l == $"[{port}] input keyevent KEYCODE_APP_SWITCH"));
        }

        // Retry: 5502 (no game), 5503 (booting) and every empty port, each once
        string retry = Assert.Single(output, l => l.StartsWith("[RETRY] Retrying failed ports: "));
        var retried = retry.Substring("[RETRY] Retrying failed ports: ".Length).Split(", ").Select(int.Parse).OrderBy(p => p);
        Assert.Equal(Enumerable.Range(5502, 43).Where(p => p != 5523), retried);

        // Show: the program starts explorer.exe for the first screenshot, then for the folder; the two
        // stand-ins run side by side, so their lines may come in either order.
        var opened = output.Where(l => l.StartsWith("[EXPLORER] Opening ")).OrderBy(l => l.Length);
        Assert.Equal(new[] { "[EXPLORER] Opening " + folderPath, "[EXPLORER] Opening " + Path.Combine(folderPath, "screen_5501.png") }, opened);
        Directory.Delete(home, true);
    }
}
