using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CameraTools.Tests;

/// <summary>A camera rig (cameras.txt) written into a new temporary folder, with a temp folder of its own.</summary>
sealed class Rig : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("rig").FullName;

    public Rig(params string[] cameras)
    {
        Directory.CreateDirectory(Temp);
        File.WriteAllLines(Path.Combine(Folder, "cameras.txt"), cameras);
    }

    public string Temp => Path.Combine(Folder, "tmp");

    public static string Usb(string vid, string pid, string serial) =>
        $@"\\?\usb#vid_{vid}&pid_{pid}#{serial}#{{6ac27878-a6fa-4155-ba85-f98f491d4f33}}";

    public static string Camera(string model, string serial, string vid, string pid, string options = "") =>
        $"{model}|{serial}|{Usb(vid, pid, serial)}|{options}";

    public string Card(string serial, string file) => Path.Combine(Folder, serial, "DCIM", "100CAMERA", file);

    public void Dispose() => Directory.Delete(Folder, true);
}

/// <summary>One of the built programs, run with mono: commands on its standard input, lines read from its standard output.</summary>
sealed class RunningProgram : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    readonly Process _process;
    readonly BlockingCollection<string> _lines = new();

    public readonly List<string> Output = new();

    public RunningProgram(string exe, Rig rig, string workingDirectory = null)
    {
        var start = new ProcessStartInfo("mono", exe)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory ?? rig?.Folder ?? System.IO.Path.GetTempPath(),
        };
        start.Environment.Remove("CAMERA_RIG");
        if (rig != null)
        {
            start.Environment["CAMERA_RIG"] = rig.Folder;
            start.Environment["TMPDIR"] = rig.Temp;
        }
        _process = Process.Start(start);
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        new Thread(() =>
        {
            for (string line; (line = _process.StandardOutput.ReadLine()) != null;) _lines.Add(line);
            _lines.CompleteAdding();
        }) { IsBackground = true }.Start();
    }

    public static string Path(string part, string file) => System.IO.Path.Combine(Root, part, "bin", file);

    /// <summary>Runs the program to its end with these commands and returns what it printed.</summary>
    public static List<string> Run(string exe, Rig rig, params string[] commands)
    {
        using var program = new RunningProgram(exe, rig);
        program.Send(commands);
        return program.Finish();
    }

    /// <summary>A proxy told to connect and capture with the rig's temp folder gone, then its input closed: its last reply.</summary>
    public static string CaptureWithoutTempFolder(string exe, Rig rig)
    {
        Directory.Delete(rig.Temp);
        using var program = new RunningProgram(exe, rig);
        program.Send("connect", "capture");
        return Replies(program.Finish(30))[^1];
    }

    /// <summary>The protocol's replies: the output less the DEBUG and live-view frame lines.</summary>
    public static List<string> Replies(List<string> output) =>
        output.Where(l => !l.StartsWith("DEBUG:") && !l.StartsWith("LV:")).ToList();

    public void Send(params string[] commands)
    {
        foreach (string command in commands) _process.StandardInput.WriteLine(command);
        _process.StandardInput.Flush();
    }

    /// <summary>Reads up to the first line that matches, and returns it.</summary>
    public string WaitFor(Func<string, bool> match, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (_lines.TryTake(out string line, TimeSpan.FromSeconds(Math.Max(0, (end - DateTime.Now).TotalSeconds))))
        {
            Output.Add(line);
            if (match(line)) return line;
        }
        throw new TimeoutException("No such line in: " + string.Join("\n", Output));
    }

    /// <summary>Closes the input, waits for the program to end and returns all that it printed.</summary>
    public List<string> Finish(int seconds = 120)
    {
        _process.StandardInput.Close();
        bool ended = _process.WaitForExit(seconds * 1000);
        if (ended) _process.WaitForExit();
        else _process.Kill(true);
        Output.AddRange(_lines.GetConsumingEnumerable());
        Assert.True(ended, "The program did not end: " + string.Join("\n", Output));
        return Output;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }

    public static bool IsJpeg(string file)
    {
        byte[] data = File.ReadAllBytes(file);
        return data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8 && data[^2] == 0xFF && data[^1] == 0xD9;
    }

    static string FindRoot(string folder) =>
        File.Exists(System.IO.Path.Combine(folder, "CameraTools.slnx")) ? folder : FindRoot(Directory.GetParent(folder).FullName);
}
