using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

class Program
{
    static void Main()
    {
        string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Check_Code");
        // Old screenshots are not removed, so files from earlier runs stay in the folder unless
        // the same port is captured again.
        if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

        List<int> retryPorts = new List<int>();

        Console.WriteLine("[INFO] Starting ADB...");
        ExecuteCommand("adb start-server");
        ExecuteCommand("adb devices");

        // Batch pertama
        retryPorts.AddRange(RunBatch(5501, 5522, folderPath));

        // Delay sebelum batch kedua
        Console.WriteLine("[WAIT] Waiting 10 seconds before next batch...");
        Thread.Sleep(10000);

        // Batch kedua
        retryPorts.AddRange(RunBatch(5523, 5544, folderPath));

        // Retry port gagal terakhir
        if (retryPorts.Count > 0)
        {
            Console.WriteLine("[RETRY] Retrying failed ports: " + string.Join(", ", retryPorts));
            Thread.Sleep(3000);
            // The failures from this retry pass are ignored, so a port that fails twice gets no
            // screenshot.
            RunBatchFromList(retryPorts, folderPath);
        }

        Console.WriteLine("[DONE] All screenshots captured. Opening first image...");
        OpenFirstImage(folderPath);

        // Tambahan: Membuka folder untuk melihat semua foto
        Process.Start("explorer.exe", folderPath);
    }

    static List<int> RunBatch(int startPort, int endPort, string folderPath)
    {
        // The count is end minus start plus one, so 5501 to 5522 gives 22 ports, both ends
        // included.
        List<int> ports = Enumerable.Range(startPort, endPort - startPort + 1).ToList();
        return RunBatchFromList(ports, folderPath);
    }

    static List<int> RunBatchFromList(List<int> ports, string folderPath)
    {
        Console.WriteLine("[INFO] Running batch for ports: " + string.Join(", ", ports));
        List<int> connectedPorts = new List<int>();
        List<int> failed = new List<int>();

        // Tahap 1: Disconnect + connect + cek semua port
        foreach (int port in ports)
        {
            string serial = $"127.0.0.1:{port}";
            // Dropping any existing session for this serial lets the connect below start fresh.
            ExecuteCommand($"adb disconnect {serial}");
            Thread.Sleep(200);

            bool connected = false;
            // The body runs once, and a port counts as connected only if adb devices lists it in
            // the device state after the connect.
            for (int attempt = 0; attempt < 1; attempt++)
            {
                ExecuteCommand($"adb connect {serial}");
                Thread.Sleep(500);
                if (IsPortAvailable(port))
                {
                    connected = true;
                    connectedPorts.Add(port);
                    Console.WriteLine($"[CONNECTED] Port {port} is ready");
                    break;
                }
                Console.WriteLine($"[RETRY] Port {port} not ready (Attempt {attempt + 1}/3)");
                Thread.Sleep(1000);
            }

            if (!connected)
            {
                Console.WriteLine($"[SKIP] Port {port} failed to connect. Skipping...");
                failed.Add(port);
            }
        }

        // Tahap 2: Launch game di semua port
        foreach (int port in connectedPorts)
        {
            string output = RunADBCommand($"-s 127.0.0.1:{port} shell monkey -p com.dts.freefireth -c android.intent.category.LAUNCHER 1");
            // Only the text "monkey aborted" marks a failed launch, so empty output counts as
            // success.
            if (!string.IsNullOrEmpty(output) && output.Contains("monkey aborted"))
            {
                Console.WriteLine($"[ERROR] Launch failed on port {port}");
                failed.Add(port);
            }
            else
                Console.WriteLine($"[LAUNCH] Started Free Fire on port {port}");
        }

        Console.WriteLine("[WAIT] Waiting 10 seconds for game to load...");
        // This wait is fixed, and nothing checks that the game has loaded before the taps.
        Thread.Sleep(10000);

        List<Task> tapTasks = new List<Task>();
        foreach (int port in connectedPorts)
        {
            // Each foreach iteration has its own port variable, so each task targets its own
            // serial.
            tapTasks.Add(Task.Run(() =>
            {
                // Each port gets four taps at (425,180), 300 ms apart, with all ports tapping in
                // parallel until WaitAll returns.
                for (int i = 0; i < 4; i++)
                {
                    RunADBCommand($"-s 127.0.0.1:{port} shell input tap 425 180");
                    Thread.Sleep(300);
                }
            }));
        }
        Task.WaitAll(tapTasks.ToArray());
        Console.WriteLine("[TAP] All ports tapped.");

        Thread.Sleep(500);

        List<Task> captureTasks = new List<Task>();
        foreach (int port in connectedPorts)
        {
            captureTasks.Add(Task.Run(() =>
            {
                // The screenshot is written to the device's sdcard and then pulled under the same
                // name, so a port's file is replaced on each run.
                string remotePath = $"/sdcard/screen_{port}.png";
                string localPath = Path.Combine(folderPath, $"screen_{port}.png");
                ExecuteCommand($"adb -s 127.0.0.1:{port} shell screencap -p {remotePath}");
                ExecuteCommand($"adb -s 127.0.0.1:{port} pull {remotePath} \"{localPath}\"");
                Console.WriteLine($"[CAPTURE] Captured screen from port {port}");
            }));
        }
        Task.WaitAll(captureTasks.ToArray());
        Console.WriteLine("[CAPTURE] All ports captured.");

        Thread.Sleep(1000);
        foreach (int port in connectedPorts)
        {
            RunADBCommand($"-s 127.0.0.1:{port} shell input keyevent KEYCODE_APP_SWITCH");
            Console.WriteLine($"[SWITCH] Sent APP_SWITCH to {port}");
        }

        // Distinct removes repeated entries, which appear only if the input list repeats a port.
        return failed.Distinct().ToList();
    }

    static void OpenFirstImage(string folderPath)
    {
        // Names have equal length, so string order puts the lowest port first, for example
        // screen_5501.png before screen_5523.png.
        var image = Directory.GetFiles(folderPath, "screen_*.png").OrderBy(f => f).FirstOrDefault();
        if (!string.IsNullOrEmpty(image))
        {
            Process.Start("explorer.exe", image);
        }
        else
        {
            Console.WriteLine("[INFO] No screenshot found to open.");
        }
    }

    static bool IsPortAvailable(int port)
    {
        string serial = $"127.0.0.1:{port}";
        string output = ExecuteCommand("adb devices");
        foreach (var line in output.Split('\n'))
        {
            var trimmed = line.Trim();
            // Trim removes the carriage return from each line so EndsWith sees "device", and lines
            // ending in offline or unauthorized fail the test.
            if (trimmed.StartsWith(serial) && trimmed.EndsWith("device"))
            {
                return true;
            }
        }
        return false;
    }

    static string ExecuteCommand(string command)
    {
        // Going through cmd.exe /c lets the shell parse the string, including the quoted local
        // path in pull, and only standard output is captured.
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + command)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using (Process process = new Process())
        {
            process.StartInfo = psi;
            process.Start();
            // ReadToEnd returns only once the command closes its output, which makes every call
            // synchronous.
            return process.StandardOutput.ReadToEnd();
        }
    }

    static string RunADBCommand(string command)
    {
        // Callers pass only the arguments, such as -s with a serial, because this method adds the
        // adb prefix.
        return ExecuteCommand($"adb {command}");
    }
}
