using Xunit;

namespace CameraTools.Tests;

/// <summary>001 MinimalFuji, 003 MinimalCanon, 004 TestProxyCapture and 005 ProxyCam.</summary>
public class PartsTests
{
    static readonly string MinimalFuji = RunningProgram.Path("001_MinimalFuji", "MinimalFuji.exe");
    static readonly string MinimalCanon = RunningProgram.Path("003_MinimalCanon", "MinimalCanon.exe");
    static readonly string TestProxyCapture = RunningProgram.Path("004_TestProxyCapture", "TestProxyCapture.exe");
    static readonly string ProxyCam005 = RunningProgram.Path("005_ProxyCam", "ProxyCam.exe");
    const string Webcam = "OBS Virtual Camera|@device:sw:{860BB310-5D01-11D0-BD3B-00A0C911CE86}|-|webcam";
    static readonly string Nikon = Rig.Camera("Nikon D750", "3012345", "04b0", "0441");

    /// <summary>
    /// The Fujifilm and Canon cameras are interleaved. MinimalFuji must open X-H2S then X-S20 over
    /// USB, in rig order, and X-T5 only through NET; MinimalCanon must count the two Canons.
    /// </summary>
    static Rig SdkRig() => new(
        Rig.Camera("Fujifilm X-H2S", "5543210", "04cb", "02f4"),
        Rig.Camera("Canon EOS 90D", "0823456", "04a9", "3295"),
        "Fujifilm X-T5|7712345|127.0.0.1|net",
        Rig.Camera("Fujifilm X-S20", "8812345", "04cb", "0305"),
        Rig.Camera("Canon EOS R6", "0934567", "04a9", "32f5"));

    /// <summary>
    /// Four lines for each camera opened: OpenEx with null must give -1, then OpenEx and XSDK_Open
    /// with the product name give 0.
    /// </summary>
    static IEnumerable<string> Opened(string product) =>
        new[] { "Found: " + product, "  OpenEx(null): -1", $"  OpenEx({product}): 0", $"  XSDK_Open({product}): 0" };

    [Fact]
    public void MinimalFujiFindsAndOpensTheUsbAndNetworkCameras()
    {
        using var rig = SdkRig();
        // Unlike the next test, this run passes the program's own folder as a third argument;
        // without it, only the banner is printed.
        using var program = new RunningProgram(MinimalFuji, rig, Path.GetDirectoryName(MinimalFuji));
        var expected = new[] { "=== MinimalFuji Check (XAPI - Open/Net) ===", "Calling XSDK_Init...", "XSDK_Init: 0", "Checking USB...", "XSDK_Append(USB): 0, Count: 2" }
            .Concat(Opened("X-H2S")).Concat(Opened("X-S20"))
            .Concat(new[] { "Checking NET...", "XSDK_Append(NET): 0, Count: 1" }).Concat(Opened("X-T5")).Append("Done.");
        Assert.Equal(expected, program.Finish());
    }

    [Fact]
    public void MinimalFujiStopsAfterItsBannerWithoutXapiInItsFolder()
    {
        using var rig = SdkRig();
        Assert.Equal(new[] { "=== MinimalFuji Check (XAPI - Open/Net) ===" }, RunningProgram.Run(MinimalFuji, rig));
    }

    [Fact]
    public void MinimalCanonCountsTheCanons()
    {
        using var rig = SdkRig();
        Assert.Equal(new[] { "MinimalCanon Check:", "EdsInitializeSDK: 0", "EdsGetCameraList: 0", "EdsGetChildCount: 0", "CAMERAS FOUND: 2", "Done." },
            RunningProgram.Run(MinimalCanon, rig));
    }

    [Fact]
    public void MinimalCanonReportsTheCrashWhenTheSdkCannotBeLoaded()
    {
        using var rig = SdkRig();
        // The program and its .config are copied into the rig folder, away from their own folder.
        // The second line must then start with CRASH:, and the program must still end with Done.
        string copy = Path.Combine(rig.Folder, "MinimalCanon.exe");
        File.Copy(MinimalCanon, copy);
        File.Copy(MinimalCanon + ".config", copy + ".config");
        var output = RunningProgram.Run(copy, rig);
        Assert.StartsWith("CRASH: ", output[1]);
        Assert.Equal("Done.", output[^1]);
    }

    [Fact]
    public void TestProxyCaptureSkipsTheWebcamAndRunsTheThreeCaptureTestsOnTheNikon()
    {
        using var rig = new Rig(Webcam, Nikon);
        var output = RunningProgram.Run(TestProxyCapture, rig);
        Assert.Contains("  [SKIP] OBS Virtual Camera (SN: @device:sw:{860BB310-5D01-11D0-BD3B-00A0C911CE86})", output);
        Assert.Contains("  [OK] Nikon D750 (SN: 3012345)", output);
        Assert.Contains("Selected: Nikon D750", output);
        Assert.Contains("Manufacturer: Nikon", output);
        Assert.Contains("ISO: 100", output);
        Assert.Contains("ShutterSpeed: 1/125", output);
        foreach (string test in new[] { "SdRam=false", "SdRam=true", "NoAf" })
            Assert.Contains($"Event fired ({test}): True", output);
        // There is one JPEG per capture test, three in all.
        var files = Directory.GetFiles(rig.Temp, "fuji_test_*.jpg");
        Assert.Equal(3, files.Length);
        Assert.All(files, f => Assert.True(RunningProgram.IsJpeg(f)));
        Assert.True(File.Exists(rig.Card("3012345", "DSC_0001.JPG")), "the first test stores on the card");
    }

    [Fact]
    public void TestProxyCaptureWithoutCameras()
    {
        Assert.Equal("No camera found.", RunningProgram.Run(TestProxyCapture, null)[^1]);
    }

    [Fact]
    public void TestProxyCaptureWithOnlyAWebcam()
    {
        using var rig = new Rig(Webcam);
        Assert.Equal("No physical camera found (only virtual devices).", RunningProgram.Run(TestProxyCapture, rig)[^1]);
    }

    [Fact]
    public void ProxyCam005ListsConnectsAndCaptures()
    {
        using var rig = new Rig(Nikon);
        string target = Path.Combine(rig.Folder, "shot.jpg");
        var replies = RunningProgram.Replies(RunningProgram.Run(ProxyCam005, rig,
            "ping", "connect", "capture " + target, "connect", "capture", "list", "what", "exit"));
        string temp = Path.Combine(rig.Temp, "DSC_0002.JPG");
        // "what" gives UNKNOWN_COMMAND, and exit adds no reply.
        Assert.Equal(new[] { "PROXY_STARTED", "PONG", "CONNECTING...", "CONNECTED:Nikon D750", "CAPTURING...", "SUCCESS:" + target,
            "CONNECTING...", "CONNECTED:Nikon D750", "CAPTURING...", "SUCCESS:" + temp, "CAMERA:Nikon D750|3012345", "LIST_DONE",
            "UNKNOWN_COMMAND" }, replies);
        Assert.True(RunningProgram.IsJpeg(target));
        Assert.True(RunningProgram.IsJpeg(temp));
    }

    [Fact]
    public void ProxyCam005ReportsAPictureThatCouldNotBeTransferredAndEndsWithItsInput()
    {
        using var rig = new Rig(Nikon);
        // The only reply checked is the error, which names the first shot, DSC_0001.JPG, joined to
        // the rig folder.
        Assert.Equal("CAPTURE_ERROR:File not found " + Path.Combine(rig.Folder, "DSC_0001.JPG"), RunningProgram.CaptureWithoutTempFolder(ProxyCam005, rig));
    }
}
