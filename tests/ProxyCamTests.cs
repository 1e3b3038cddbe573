/*
 * Runs the built ProxyCam program against fake camera rigs, sends it text commands and checks the
 * lines it prints. Each test builds a Rig whose cameras.txt lines have the form model|serial|USB
 * path|options. RunningProgram starts the proxy with that rig, writes the commands and closes the
 * input. The checks then work on one of two views of the output: the full printed output, or the
 * protocol replies, which leave out DEBUG and LV: lines. Most sequences end with "exit" so that
 * the process ends by itself before Finish asserts it.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CameraTools.Tests;

/// <summary>002 ProxyCam: each command on a rig made for it.</summary>
public class ProxyCamTests
{
    /// <summary>
    /// Resolves to &lt;solution root&gt;/002_ProxyCam/bin/ProxyCam.exe, where the root is the first
    /// parent folder that holds CameraTools.slnx.
    /// </summary>
    static readonly string ProxyCam = RunningProgram.Path("002_ProxyCam", "ProxyCam.exe");
    static readonly string NikonD750 = Rig.Camera("Nikon D750", "3012345", "04b0", "0441");
    static readonly string NikonD90 = Rig.Camera("Nikon D90", "6001234", "04b0", "0418");
    static readonly string Fujifilm = Rig.Camera("Fujifilm X-H2S", "5543210", "04cb", "02f4");
    /// <summary>
    /// The fourth field carries per-camera options for the rig; this is the only preset with one,
    /// "focus=20".
    /// </summary>
    static readonly string Canon = Rig.Camera("Canon EOS 90D", "0823456", "04a9", "3295", "focus=20");

    /// <summary>
    /// Appends "exit" and filters out DEBUG and LV: lines; a null rig starts the proxy without
    /// CAMERA_RIG, in the system temp folder.
    /// </summary>
    static List<string> Replies(Rig rig, params string[] commands) =>
        RunningProgram.Replies(RunningProgram.Run(ProxyCam, rig, commands.Append("exit").ToArray()));

    [Fact]
    public void AnswersPingUnknownWordsAndErrorsAndEndsOnExit()
    {
        // The second "ping" still answers after the failed liveview_cmd, so a bad argument does
        // not stop the command loop.
        Assert.Equal(new[] { "PROXY_STARTED", "PONG", "UNKNOWN_COMMAND", "ERROR:Could not find any recognizable digits.", "PONG" },
            Replies(null, "ping", "what", "liveview_cmd zz 1", "ping"));
    }

    [Fact]
    public void ConnectPicksTheNamedModelElseTheFirstPhysicalCamera()
    {
        // The order matters: the Z9 fallback must land on the first listed camera, the D90, not
        // the D750 listed last.
        using var rig = new Rig(NikonD90, Fujifilm, NikonD750);
        var output = RunningProgram.Run(ProxyCam, rig, "connect D750", "connect X-H2S", "connect Z9", "exit");
        Assert.Equal(new[] { "CONNECTED:Nikon D750", "CONNECTED:Fujifilm X-H2S", "CONNECTED:Nikon D90" },
            output.Where(l => l.StartsWith("CONNECTED:")));
        // CaptureInSdRam choices appear only as DEBUG lines, so they are read from the raw output
        // rather than from Replies.
        Assert.Equal(new[]
        {
            "DEBUG: CaptureInSdRam = true (Modern camera)",
            "DEBUG: CaptureInSdRam = false (Fuji SD-card mode)",
            "DEBUG: Requested 'Z9' not found. Falling back to physical camera: Nikon D90",
            "DEBUG: CaptureInSdRam = default (Old body: Nikon D90)",
        }, output.Where(l => l.StartsWith("DEBUG: CaptureInSdRam") || l.StartsWith("DEBUG: Requested")));

        // An empty cameras.txt, with "connect" given no model name.
        using var empty = new Rig();
        Assert.Contains("CONNECT_FAILED: No camera found", Replies(empty, "connect"));
    }

    [Fact]
    public void ListAddsNikonCanonAndSonyDevicesFromWpdOnlyWhenNoNikonOrCanonIsConnected()
    {
        // The fourth field "wpd" marks these entries for the WPD listing; their paths are built
        // the same way as the camera presets.
        string d90 = Rig.Usb("04b0", "0418", "6001234"), canon = Rig.Usb("04a9", "3295", "0823456"), sony = Rig.Usb("054c", "0c34", "4400001");
        using var rig = new Rig(Fujifilm, $"Nikon D90|6001234|{d90}|wpd", $"Canon EOS 90D|0823456|{canon}|wpd", $"Sony ILCE-7M3|4400001|{sony}|wpd");
        // Fujifilm is listed by serial, while WPD devices are listed by their USB path; Canon and
        // Sony get generic names, and the Nikon keeps its model.
        Assert.Equal(new[] { "PROXY_STARTED", "CAMERA:Fujifilm X-H2S|5543210", "CAMERA:Nikon D90|" + d90, "CAMERA:Canon Camera|" + canon,
            "CAMERA:Sony Camera|" + sony, "LIST_DONE" }, Replies(rig, "list"));

        // Once a Nikon is connected, the WPD D90 entry is left out entirely.
        using var withNikon = new Rig(NikonD750, $"Nikon D90|6001234|{d90}|wpd");
        Assert.Equal(new[] { "PROXY_STARTED", "CAMERA:Nikon D750|3012345", "LIST_DONE" }, Replies(withNikon, "list"));
    }

    [Fact]
    public void CaptureMovesThePictureAndSkipsAutofocusOnlyOnceAfterFocus()
    {
        using var rig = new Rig(NikonD750);
        // The space in the name checks that the whole rest of the capture line is taken as the
        // path.
        string target = Path.Combine(rig.Folder, "a b.jpg");
        // A bare "capture" keeps the camera's file name and saves it in rig.Temp, which the proxy
        // sees as TMPDIR.
        var output = RunningProgram.Run(ProxyCam, rig, "connect", "capture " + target, "focus", "capture", "capture", "reset", "exit");
        string second = Path.Combine(rig.Temp, "DSC_0002.JPG"), third = Path.Combine(rig.Temp, "DSC_0003.JPG");
        Assert.Equal(new[] { "PROXY_STARTED", "CONNECTING...", "CONNECTED:Nikon D750", "CAPTURING...", "SUCCESS:" + target, "FOCUS_OK",
            "CAPTURING...", "SUCCESS:" + second, "CAPTURING...", "SUCCESS:" + third, "RESET_OK" }, RunningProgram.Replies(output));
        Assert.True(RunningProgram.IsJpeg(target));
        Assert.True(RunningProgram.IsJpeg(second));
        // The skip must fall between FOCUS_OK and the second success and occur once, so the third
        // capture autofocuses again.
        int noAf = output.IndexOf("DEBUG: disparo sin autoenfoque (ya enfocado)");
        Assert.True(noAf > output.IndexOf("FOCUS_OK") && noAf < output.IndexOf("SUCCESS:" + second));
        Assert.Single(output, "DEBUG: disparo sin autoenfoque (ya enfocado)");
    }

    [Fact]
    public void RawPlusJpegBringsTheRawFileBackUntilJpegOnly()
    {
        using var rig = new Rig(NikonD750);
        string raw = Path.Combine(rig.Folder, "a.nef"), jpeg = Path.Combine(rig.Folder, "b.jpg");
        // After "jpegonly", the same connection must deliver a real JPEG again.
        var replies = Replies(rig, "connect", "set compression RAW + JPEG", "capture " + raw, "jpegonly", "capture " + jpeg);
        Assert.Contains("SUCCESS: set compression RAW + JPEG", replies);
        Assert.Contains("JPEGONLY_SET", replies);
        // The RAW file is expected to be exactly 320 × 240 × 3 = 230400 bytes.
        Assert.Equal(320 * 240 * 3, new FileInfo(raw).Length);
        Assert.True(RunningProgram.IsJpeg(jpeg));
    }

    [Fact]
    public void SetsEachPropertyAndListsTheOptions()
    {
        using var rig = new Rig(NikonD750);
        var replies = Replies(rig, "connect", "set iso 400", "set shutter 1/250", "set aperture 8.0", "set wb Daylight",
            "set exposurecomp +0.3", "set compression JPEG Basic", "set flash on", "list_options");
        // Skip(3) drops PROXY_STARTED, CONNECTING... and CONNECTED; every option list keeps a
        // trailing comma.
        Assert.Equal(new[]
        {
            "SUCCESS: set iso 400", "SUCCESS: set shutter 1/250", "SUCCESS: set aperture 8.0", "SUCCESS: set wb Daylight",
            "SUCCESS: set exposurecomp +0.3", "SUCCESS: set compression JPEG Basic", "ERROR: set flash failed (property null or invalid)",
            "OPTIONS_START", "ISO:100,200,400,800,1600,3200,", "SHUTTER:1/30,1/60,1/125,1/250,1/500,", "APERTURE:2.8,4.0,5.6,8.0,11,",
            "WB:Auto,Daylight,Cloudy,Tungsten,", "COMPRESSION:JPEG Basic,JPEG Normal,JPEG Fine,RAW + JPEG,", "OPTIONS_END",
        }, replies.Skip(3));
    }

    [Fact]
    public void WithoutCameraFocusSkipsAndCameraCommandsSayWhy()
    {
        // With no rig, focus skips quietly, while liveview_af reports no_lv rather than no_camera.
        Assert.Equal(new[] { "PROXY_STARTED", "FOCUS_SKIP", "ERROR: No camera connected", "LV_ERR:no_camera", "LV_ERR:no_camera",
            "LV_AF_ERR:no_lv", "RESET_OK" }, Replies(null, "focus", "pollfiles", "liveview_start", "liveview_frame", "liveview_af", "reset"));
    }

    [Fact]
    public void CaptureReportsAPictureThatCouldNotBeTransferredAndTheProxyEndsWithItsInput()
    {
        using var rig = new Rig(NikonD750);
        // The helper deletes rig.Temp and never sends "exit", so the proxy must end on closed
        // input; the missing file is reported in rig.Folder, the working directory.
        Assert.Equal("CAPTURE_ERROR:File not found " + Path.Combine(rig.Folder, "DSC_0001.JPG"), RunningProgram.CaptureWithoutTempFolder(ProxyCam, rig));
    }

    [Fact]
    public void CameraWithoutEventTimesOut()
    {
        // The "noevent" option keeps the capture event from arriving, so the last reply must be
        // the timeout.
        using var rig = new Rig(Rig.Camera("Nikon D750", "3012345", "04b0", "0441", "noevent"));
        Assert.Equal("TIMEOUT: Event not received", Replies(rig, "connect", "capture")[^1]);
    }

    [Fact]
    public void FujifilmAndSonyWithoutEventGetTheNewestJpegThroughWpdAndConnectAgain()
    {
        // The Sony preset adds "shoterror" on top of "noevent".
        foreach (string camera in new[] { Rig.Camera("Fujifilm X-H2S", "5543210", "04cb", "02f4", "noevent"),
                                          Rig.Camera("Sony ILCE-7M3", "4400001", "054c", "0c34", "noevent,shoterror") })
        {
            using var rig = new Rig(camera);
            // The serial is the second field; an older DSC_0007.JPG is placed on the card first,
            // so the proxy must fetch the newer DSC_0008.JPG.
            string serial = camera.Split('|')[1], older = rig.Card(serial, "DSC_0007.JPG");
            Directory.CreateDirectory(Path.GetDirectoryName(older));
            File.WriteAllBytes(older, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            string target = Path.Combine(rig.Folder, "shot.jpg");
            var replies = Replies(rig, "connect", "capture " + target, "focus");
            Assert.Equal(new[] { "CAPTURING...", "SUCCESS:" + target, "FOCUS_OK" }, replies.Skip(3));
            // A byte-for-byte comparison proves that the file fetched from the card was the one
            // saved.
            Assert.Equal(File.ReadAllBytes(rig.Card(serial, "DSC_0008.JPG")), File.ReadAllBytes(target));
        }
    }

    [Fact]
    public void PollFilesListsTheCardsJpegsAndConnectsAgain()
    {
        using var rig = new Rig(Fujifilm);
        // The RAF file must not be listed, so the count reads 2 from three files.
        foreach (string file in new[] { "DSC_0001.JPG", "DSC_0002.RAF", "DSC_0002.JPG" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(rig.Card("5543210", file)));
            File.WriteAllBytes(rig.Card("5543210", file), new byte[] { 1 });
        }
        string target = Path.Combine(rig.Folder, "after.jpg");
        // The capture after pollfiles shows the camera is usable again on the same run.
        var replies = Replies(rig, "connect", "pollfiles", "capture " + target);
        Assert.Equal(new[] { "FILE:DSC_0001.JPG|STORAGE/DCIM/100CAMERA/DSC_0001.JPG", "FILE:DSC_0002.JPG|STORAGE/DCIM/100CAMERA/DSC_0002.JPG",
            "POLLFILES_DONE:2", "CAPTURING...", "SUCCESS:" + target }, replies.Skip(3));
    }

    [Fact]
    public void NikonLiveViewThroughTheCameraLibrary()
    {
        using var rig = new Rig(NikonD750);
        // liveview_af after liveview_stop must fail with no_lv.
        var output = RunningProgram.Run(ProxyCam, rig, "connect", "liveview_start", "liveview_frame", "liveview_stop", "liveview_af", "exit");
        Assert.Equal(new[] { "LV_STARTED", "LV_STOPPED", "LV_AF_ERR:no_lv" }, RunningProgram.Replies(output).Skip(3));
        // Exactly one LV: frame line is expected, for the single liveview_frame.
        AssertJpegFrame(output.Single(l => l.StartsWith("LV:")));
    }

    [Fact]
    public void CanonLiveViewAndSdkCommandsThroughTheEdsdk()
    {
        using var rig = new Rig(Canon);
        var output = RunningProgram.Run(ProxyCam, rig, "connect", "liveview_start", "liveview_prop 500", "liveview_prop 50E 3", "liveview_prop 50E",
            "liveview_lens 2", "liveview_cmd 102 1", "liveview_cmd 104 0", "liveview_frame", "liveview_af_off", "liveview_stop", "liveview_prop 500", "exit");
        // Trailing " ms=<digits>" timings are stripped so the comparison does not depend on speed.
        var replies = RunningProgram.Replies(output).Skip(3).Select(l => Regex.Replace(l, " ms=\\d+$", "")).ToList();
        // Property 0x500 reads 2 while live view runs and 0 after the stop; cmd 0x104 returns
        // r=0x7 as shown.
        Assert.Equal(new[] { "LV_STARTED", "LV_PROP get id=0x500 r=0x0 v=2", "LV_PROP set id=0x50E v=3 r=0x0", "LV_PROP get id=0x50E r=0x0 v=3",
            "LV_LENS_OK", "LV_CMD cmd=0x102 p=1 r=0x0", "LV_CMD cmd=0x104 p=0 r=0x7", "LV_AF_OFF", "LV_STOPPED", "LV_PROP get id=0x500 r=0x0 v=0" }, replies);
        AssertJpegFrame(output.Single(l => l.StartsWith("LV:")));
    }

    [Fact]
    public void ContrastAutofocusBringsTheLensToTheSharpScene()
    {
        using var rig = new Rig(Canon);
        // 0x8003: nine positions farther, so that the quick focus starts far from sharp again.
        var output = RunningProgram.Run(ProxyCam, rig, "connect", "liveview_start", "liveview_af", "liveview_lens 32771", "liveview_lens 32771", "liveview_af_rapido", "exit");
        // One LV_AF_OK line from liveview_af and one from liveview_af_rapido; each carries inicio
        // and fin.
        var results = output.Where(l => l.StartsWith("LV_AF_OK")).Select(l => Regex.Match(l, @"inicio=(\d+) fin=(\d+)")).ToList();
        Assert.Equal(2, results.Count);
        // For example, inicio=10 passes only if fin is above 40.
        Assert.All(results, m => Assert.True(int.Parse(m.Groups[2].Value) > 4 * int.Parse(m.Groups[1].Value), m.Value));
    }

    [Fact]
    public void AutofocusOnAFlatZoneSaysPlanoAndAnAbortEndsItEarly()
    {
        using var rig = new Rig(Canon);
        // Created directly so that sends can be interleaved with WaitFor reads.
        using var program = new RunningProgram(ProxyCam, rig);
        program.Send("connect", "liveview_start", "liveview_af 3000 0 0 100 100");
        // These arguments must give a result ending in " plano".
        Assert.EndsWith(" plano", program.WaitFor(l => l.StartsWith("LV_AF")));
        program.Send("liveview_af 20000");
        // Waiting for a frame line means the abort is sent while the second run is still producing
        // output.
        program.WaitFor(l => l.StartsWith("LV:"));
        program.Send("liveview_af_abort");
        var result = Regex.Match(program.WaitFor(l => l.StartsWith("LV_AF")), @"^LV_AF_OK .* ms=(\d+) abortado");
        // The result must carry "abortado" and an ms value under 10000.
        Assert.True(result.Success && int.Parse(result.Groups[1].Value) < 10000, result.Value);
        program.Send("exit");
        // Finish fails the test if the proxy has not ended.
        program.Finish();
    }

    /// <summary>
    /// Substring(3) drops "LV:" and decodes the base64 into a temp file, since IsJpeg reads from
    /// disk; the file is deleted afterwards.
    /// </summary>
    static void AssertJpegFrame(string line)
    {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, Convert.FromBase64String(line.Substring(3)));
        Assert.True(RunningProgram.IsJpeg(file));
        File.Delete(file);
    }
}
