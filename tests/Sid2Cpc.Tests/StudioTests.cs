/*
 * The window's jobs through a shown Studio: its buttons are clicked, the message loop is pumped
 * while workers run, and Mono's dialogs are answered by a timer that finds them among the open
 * forms. Sound reaches the WAV named by SID2CPC_WAV through the winmm stand-in; settings go under
 * a temporary XDG_DATA_HOME, Mono's LocalApplicationData.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using IOPath = System.IO.Path;

namespace Sid2Cpc.Tests;

/// <summary>
/// Each test drives a real Studio on one shared UI thread and reaches its controls through private
/// field names, so a renamed field in Studio fails here at run time with MissingFieldException.
/// </summary>
public class StudioTests
{
    static readonly string dir = IOPath.Combine(IOPath.GetTempPath(), "studio" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The settings test checks Studio's settingsPath against this, which holds only because
    /// XDG_DATA_HOME points at dir.
    /// </summary>
    static readonly string settings = IOPath.Combine(dir, "SID2CPC-CSharp", "settings.xml");
    /// <summary>
    /// These are jobs for the UI thread; window() adds one and blocks until it finishes.
    /// </summary>
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    /// <summary>
    /// unexpected keeps the text of an error box that the guard closed, and pump fails while it is
    /// set.
    /// </summary>
    static string wav, unexpected;
    /// <summary>
    /// This is true while answer() still expects dialogs, so the guard leaves those open.
    /// </summary>
    static bool answering;

    /// <summary>
    /// The environment has to be set before any Studio reads it; a SID2CPC_WAV already set by the
    /// caller is kept.
    /// </summary>
    static StudioTests()
    {
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        wav = Environment.GetEnvironmentVariable("SID2CPC_WAV");
        if (string.IsNullOrEmpty(wav)) Environment.SetEnvironmentVariable("SID2CPC_WAV", wav = IOPath.Combine(dir, "out.wav"));
        // The thread is a background thread so that its endless job loop does not keep the process
        // alive, and it runs as STA as Windows Forms needs.
        var ui = new Thread(uiThread) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    /// <summary>
    /// One UI thread for all windows: Mono's WindowsFormsSynchronizationContext posts await
    /// continuations to one static control, so it is bound here, as on the program's main
    /// thread. A timer closes an unexpected error box (which would block) and keeps its text.
    /// </summary>
    static void uiThread()
    {
        // CreateControl gives the control a handle on this thread, and the ?. skips the binding if
        // Mono has no such field.
        var control = new Control(); control.CreateControl();
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, control);
        // Windows Forms timers tick only while messages are pumped, so the guard works during
        // pump, DoEvents and modal dialog loops, and not while the loop below waits for work.
        var guard = new System.Windows.Forms.Timer { Interval = 100 };
        guard.Tick += (_, _) =>
        {
            // ToList runs first because closing a form changes OpenForms.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !answering && f.GetType().Name == "MessageBoxForm").ToList())
            { unexpected = (string)field(f, "msgbox_text"); f.Close(); }
        };
        guard.Start();
        // Runs the jobs one after another on this thread; nothing completes the collection, so the
        // loop never ends.
        foreach (var action in work.GetConsumingEnumerable()) action();
    }

    /// <summary>
    /// Runs body against a shown Studio and then closes it, which is when settings are saved.
    /// </summary>
    static void window(Action<Studio> body, bool fresh = true)
    {
        if (fresh) File.Delete(settings);
        Exception error = null;
        var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            unexpected = null;
            // An error box closed during the body fails the test even when body itself passed.
            try { using (var s = new Studio()) { s.Show(); Application.DoEvents(); body(s); s.Close(); } Assert.Null(unexpected); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        // The whole job gets 60 s, and an exception from the UI thread is rethrown here with its
        // original stack trace.
        Assert.True(done.Wait(60000), "window thread hung");
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    static void pump(Func<bool> done)
    {
        // Polls every 5 ms for up to 30 s and handles UI messages between checks, so that worker
        // updates and timers reach the window; an error box or the deadline fails the test with
        // its text or "timed out".
        for (var until = DateTime.UtcNow.AddSeconds(30); !done(); Thread.Sleep(5))
        { Assert.True(unexpected == null && DateTime.UtcNow < until, unexpected ?? "timed out"); Application.DoEvents(); }
    }

    /// <summary>
    /// Answers the next dialogs in order, each as it shows in its modal loop.
    /// </summary>
    static void answer(params Action<Form>[] steps)
    {
        // handled.Add inside the search makes each dialog count once: a form already answered
        // returns false and is passed over, so the next new visible form that is not the Studio
        // becomes the next step.
        var handled = new HashSet<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // This must be called before the click that opens the first dialog, because the timer
        // ticks inside that dialog's modal loop.
        answering = true;
        timer.Tick += (_, _) =>
        {
            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && !(x is Studio) && handled.Add(x));
            if (f == null) return;
            // The timer stops and the guard is released before the last step runs, since that step
            // may close the final dialog. With two steps, the second new form stops the timer and
            // then runs steps[1].
            if (handled.Count == steps.Length) { timer.Stop(); answering = false; }
            steps[handled.Count - 1](f);
        };
        timer.Start();
    }
    /// <summary>
    /// Mono's file dialog form keeps its FileDialog in owner; check sees the dialog before the name
    /// is typed and confirmed.
    /// </summary>
    static Action<Form> fileAnswer(string path, Action<FileDialog> check = null) => f =>
    { var d = (FileDialog)field(f, "owner"); check?.Invoke(d); ((ComboBox)field(d, "fileNameComboBox")).Text = path; ((Button)field(d, "openSaveButton")).PerformClick(); };
    static Action<Form> folderAnswer(string path) => f =>
    { var d = (FolderBrowserDialog)field(f, "owner"); d.SelectedPath = path; ((Button)field(d, "okButton")).PerformClick(); };
    /// <summary>
    /// The &amp; that marks a mnemonic is stripped before the text is matched.
    /// </summary>
    static Action<Form> buttonAnswer(string text) => f => f.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();

    static object field(object o, string name)
    {
        // GetField does not return private fields declared in base types, so each type up the
        // chain is tried.
        for (var t = o.GetType(); t != null; t = t.BaseType)
            if (t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) is FieldInfo f) return f.GetValue(o);
        throw new MissingFieldException(o.GetType().Name, name);
    }
    static T get<T>(Studio s, string name) => (T)field(s, name);
    /// <summary>
    /// Checking Enabled first makes a disabled button fail the test with its name.
    /// </summary>
    static void click(Studio s, string name) { var b = get<Button>(s, name); Assert.True(b.Enabled, name + " disabled"); b.PerformClick(); }
    static Conversion.Result result(Studio s) => get<Conversion.Result>(s, "result");
    static bool busy(Studio s) => get<bool>(s, "busy");
    static void open(Studio s, string path) { answer(fileAnswer(path)); click(s, "open"); }
    /// <summary>
    /// The wait needs a result as well, because busy also clears after a cancel, which leaves
    /// result null.
    /// </summary>
    static void convert(Studio s, int seconds = 20)
    {
        get<NumericUpDown>(s, "duration").Value = seconds;
        click(s, "convert");
        pump(() => !busy(s) && result(s) != null);
    }
    /// <summary>
    /// The length is 0 until the first sound creates the file.
    /// </summary>
    static long wavLength() => File.Exists(wav) ? new FileInfo(wav).Length : 0;
    /// <summary>
    /// Whether a 16-bit sample of the WAV from byte offset from on exceeds 1/64 of full scale.
    /// </summary>
    static bool loud(long from)
    {
        byte[] b = File.ReadAllBytes(wav);
        // Starts past the 44-byte WAV header and on an even offset, so that each pair is one
        // little-endian 16-bit sample; 512 is 1/64 of 32768.
        for (long i = Math.Max(44, from) & ~1L; i + 1 < b.Length; i += 2)
            if (Math.Abs((short)(b[i] | b[i + 1] << 8)) > 512) return true;
        return false;
    }

    /// <summary>
    /// Three subtunes (start 1); voice 1 sawtooth notes every 8 frames, 4 intro notes and then
    /// 8 repeated (3.2 s, loop frame 32); counter: a rising pitch that does not repeat.
    /// </summary>
    static string tune(string name, bool counter = false, Action<byte[]> patch = null)
    {
        byte[] hex(string h) => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
        // The init and note player are the same as in ExporterTests.convert, with the tables at
        // $1042 right after play. The counter variant increments a 16-bit value at $FB/$FC on each
        // call and writes it as voice 1's frequency, so it never repeats.
        byte[] b = TestSid.psid(0x1000, hex("A90F8D18D4A9098D05D4A9008D06D4A90185FBA90085FC60"), hex(counter ? "E6FBD002E6FCA5FB8D00D4A5FC8D01D460"
            : "C6FBD025A90885FBA6FCBD42108D00D4BD4E108D01D4A9208D04D4A9218D04D4E8E00CD002A20486FC600080008000800080008000801113151619"
            + "1C1F2219161311"), songs: 3, title: "Studio Tune", author: "A. Tester");
        // Offset 86 is the PSID released field, which the metadata label shows.
        Encoding.ASCII.GetBytes("1987 Testers").CopyTo(b, 86);
        // patch edits the finished header just before the file is written.
        patch?.Invoke(b);
        string path = IOPath.Combine(dir, name);
        File.WriteAllBytes(path, b);
        return path;
    }

    [Fact]
    public void openShowsTheHeaderAndSetsSubtunesAndVoices()
    {
        window(s =>
        {
            var song = get<NumericUpDown>(s, "song");
            var voices = get<ComboBox[]>(s, "voices");
            var profile = get<ComboBox>(s, "profile");
            // Header bytes 16-17 hold the big-endian start song, so b[17] = 2 selects subtune 2.
            open(s, tune("open.sid", patch: b => b[17] = 2));
            foreach (var part in new[] { "Studio Tune", "A. Tester", "1987 Testers", "PSID", "3 hardware voices", "open.sid" })
                Assert.Contains(part, get<Label>(s, "metadata").Text);
            Assert.Equal(3, song.Maximum); Assert.Equal(2, song.Value);
            Assert.All(voices, v => Assert.Equal(3, v.Items.Count));
            Assert.Equal(new[] { 0, 1, 2 }, voices.Select(v => v.SelectedIndex));
            Assert.True(get<Button>(s, "convert").Enabled && voices[0].Enabled);
            // A version 3 header with byte 122 set declares a second SID, which doubles the voices
            // and adds SID 2 entries to each voice box.
            open(s, tune("dual.sid", patch: b => { b[5] = 3; b[122] = 0x42; }));
            Assert.Contains("6 hardware voices", get<Label>(s, "metadata").Text);
            Assert.Equal("SID 2 / C", voices[2].Items[5]);
            // Changing the magic to RSID switches to the Sample DAC profile and the first format,
            // and it disables voice selection.
            open(s, tune("r.sid", patch: b => b[0] = (byte)'R'));
            Assert.Contains("RSID", get<Label>(s, "metadata").Text);
            Assert.Equal("Sample DAC (8 kHz, mono)", profile.SelectedItem);
            Assert.Equal(0, get<ComboBox>(s, "format").SelectedIndex);
            Assert.False(voices[0].Enabled);
        });
    }

    [Fact]
    public void convertRunsOnAWorkerCancelStopsItAndSettingsClearTheResult()
    {
        window(s =>
        {
            var log = get<TextBox>(s, "log");
            open(s, tune("counter.sid", counter: true));
            // 7200 seconds keeps the capture running long enough to cancel it once the log shows
            // JEMU.
            get<NumericUpDown>(s, "duration").Value = 7200;
            click(s, "convert");
            Assert.True(busy(s) && !get<Button>(s, "convert").Enabled);
            pump(() => log.Text.Contains("JEMU"));
            click(s, "cancel");
            pump(() => !busy(s));
            Assert.Contains("Capture cancelled.", log.Text);
            Assert.Null(result(s));
            open(s, tune("loop.sid"));
            convert(s);
            Assert.Equal(100, get<ProgressBar>(s, "progress").Value);
            Assert.Contains("loop frame 32", log.Text);
            Assert.True(get<Button>(s, "export").Enabled && get<Button>(s, "listen").Enabled);
            // Changing the profile discards the finished result and disables listening.
            get<ComboBox>(s, "profile").SelectedIndex = 1;
            Assert.Null(result(s));
            Assert.False(get<Button>(s, "listen").Enabled);
            Assert.Equal("Settings changed - convert again", get<Label>(s, "status").Text);
        });
    }

    [Fact]
    public void exportHandsTheChosenFormatAndFolderToTheExporter()
    {
        string output = IOPath.Combine(dir, "export");
        Directory.CreateDirectory(output);
        window(s =>
        {
            open(s, tune("export.sid"));
            convert(s);
            var format = get<ComboBox>(s, "format");
            // Format index 1 writes a DSK and index 0 a CPR, and each file is checked by the magic
            // text it starts with.
            foreach (var (index, name, magic) in new[] { (1, "a.dsk", "MV - CPCEMU"), (0, "a.cpr", "RIFF") })
            {
                format.SelectedIndex = index;
                string path = IOPath.Combine(output, name);
                answer(fileAnswer(path)); click(s, "export");
                pump(() => !busy(s) && File.Exists(path));
                Assert.StartsWith(magic, Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 12));
            }
            // HQ DAC offers only the folder format, and one second keeps its capture short.
            get<ComboBox>(s, "profile").SelectedItem = "HQ DAC (4 MB, stereo)";
            Assert.Equal(new object[] { "Files / RAM folder" }, format.Items.Cast<object>());
            convert(s, 1);
            string code = IOPath.Combine(output, "CODE.BIN");
            answer(folderAnswer(output)); click(s, "export");
            pump(() => !busy(s) && File.Exists(code));
            // Marking the file shows whether the next two exports overwrite it.
            File.WriteAllText(code, "old");
            // Both answers run inside the click's modal loops, so No has already declined by the
            // time click returns. After Yes, the export runs in the background and is waited for.
            answer(folderAnswer(output), buttonAnswer("No")); click(s, "export");
            Assert.Equal("old", File.ReadAllText(code));
            answer(folderAnswer(output), buttonAnswer("Yes")); click(s, "export");
            pump(() => !busy(s) && new FileInfo(code).Length > 3);
        });
    }

    [Fact]
    public void originalSidPlaysTheLoadedTuneToTheDeviceAndTheDisplay()
    {
        window(s =>
        {
            open(s, tune("original.sid"));
            long before = wavLength();
            click(s, "original");
            // Twenty blocks of 3528 bytes past the earlier WAV length, together with a display
            // position beyond 100, show that sound reaches both outputs.
            pump(() => wavLength() > before + 20 * 3528 && (int)field(get<ChannelDisplay>(s, "display"), "position") > 100);
            Assert.True(loud(before), "silent");
            click(s, "stop");
            pump(() => get<Preview>(s, "preview").Completion.IsCompleted);
        });
    }

    [Fact]
    public void ayPreviewPlaysTheResultWithItsLoopAndVolumeAndStopControlIt()
    {
        window(s =>
        {
            open(s, tune("ay.sid"));
            convert(s);
            var preview = get<Preview>(s, "preview");
            long before = wavLength();
            click(s, "listen");
            // After its last frame (159) playback goes on from the loop frame (32), not from 0.
            int last = 0, after = int.MaxValue;
            // after is the lowest frame seen since the frame number first dropped, and the wait
            // ends once it is below 100 and playback is past 100 again; for example 158, 159, 33,
            // ... 101 leaves after = 33.
            pump(() => { int f = preview.Frame; if (f < last || after < int.MaxValue) after = Math.Min(after, f); last = f; return after < 100 && f > 100; });
            Assert.True(after >= 32, "restarted at " + after);
            Assert.True(loud(before), "silent");
            Assert.StartsWith("AY ", get<Label>(s, "status").Text);
            get<TrackBar>(s, "volume").Value = 0;
            // A volume of 0 sets a gain of 0 straight away; the settings test shows that 35 gives
            // 0.35.
            Assert.Equal(0f, preview.Gain);
            // Blocks rendered before the change (one being written, three queued) come first.
            long quiet = wavLength() + 5 * 3528;
            pump(() => wavLength() > quiet + 10 * 3528);
            Assert.False(loud(quiet), "volume 0 still sounds");
            click(s, "stop");
            pump(() => preview.Completion.IsCompleted);
        });
    }

    /// <summary>
    /// Paints every mode into a bitmap; counts pixels brighter than grid and background.
    /// </summary>
    static int[] paintModes(Studio s)
    {
        var display = get<ChannelDisplay>(s, "display");
        var counts = new int[5];
        // Selecting each entry of the visual box must set the display's mode to the same index.
        for (int mode = 0; mode < 5; mode++)
        {
            get<ComboBox>(s, "visual").SelectedIndex = mode;
            Assert.Equal(mode, display.Mode);
            using (var bitmap = new Bitmap(display.Width, display.Height))
            {
                display.DrawToBitmap(bitmap, new Rectangle(Point.Empty, display.Size));
                // Every second pixel in both directions is tested, a quarter of the bitmap, and
                // one whose brightest channel exceeds 100 counts as lit.
                for (int y = 0; y < bitmap.Height; y += 2)
                    for (int x = 0; x < bitmap.Width; x += 2)
                        if (bitmap.GetPixel(x, y) is var c && Math.Max(c.R, Math.Max(c.G, c.B)) > 100) counts[mode]++;
            }
        }
        return counts;
    }

    [Fact]
    public void everyDisplayModePaintsTheSamples()
    {
        window(s =>
        {
            open(s, tune("display.sid"));
            // Counts taken before any playback are each mode's baseline.
            int[] empty = paintModes(s);
            click(s, "original");
            // The tune plays until the display's divider passes 3 * 4096, and then playback is
            // stopped and awaited before painting.
            pump(() => (int)field(get<ChannelDisplay>(s, "display"), "divider") > 3 * 4096);
            click(s, "stop");
            pump(() => get<Preview>(s, "preview").Completion.IsCompleted);
            int[] drawn = paintModes(s);
            for (int mode = 0; mode < 5; mode++) Assert.True(drawn[mode] > empty[mode], "mode " + mode + ": " + drawn[mode] + " <= " + empty[mode]);
            // Silence after a loud stretch: the X-Y trace stays on the centre, above it is dark.
            var display = get<ChannelDisplay>(s, "display");
            // Feeds 3 * 1024 samples at full level and then 3 * 524 at zero straight into the
            // display.
            for (int i = 0; i < 3 * 1024; i++) display.Sample(1, 1, 1);
            for (int i = 0; i < 3 * 524; i++) display.Sample(0, 0, 0);
            get<ComboBox>(s, "visual").SelectedIndex = 2;
            using var bitmap = new Bitmap(display.Width, display.Height);
            display.DrawToBitmap(bitmap, new Rectangle(Point.Empty, display.Size));
            // This is the vertical middle of the top third; from y = 24 to 4 pixels above it, the
            // five centre columns must have green below 100.
            int middle = display.Height / 3 / 2;
            for (int y = 24; y < middle - 4; y++)
                for (int x = display.Width / 2 - 2; x <= display.Width / 2 + 2; x++)
                    Assert.True(bitmap.GetPixel(x, y).G < 100, "lit at " + x + "," + y);
        });
    }

    [Fact]
    public void folderVolumeAndDisplayModeAreSavedOnCloseAndRestoredOnStart()
    {
        // The tune gets its own folder so that the open dialog's initial folder can be told apart
        // from dir.
        string folder = IOPath.Combine(dir, "settings");
        Directory.CreateDirectory(folder);
        string file = tune("settings/s.sid");
        window(s =>
        {
            Assert.Equal(settings, get<string>(s, "settingsPath"));
            open(s, file);
            // These values are saved when window() closes the Studio.
            get<TrackBar>(s, "volume").Value = 35;
            get<ComboBox>(s, "visual").SelectedIndex = 3;
        });
        // fresh: false keeps the saved file for this second Studio.
        window(s =>
        {
            Assert.Equal(35, get<TrackBar>(s, "volume").Value);
            Assert.Equal(0.35f, get<Preview>(s, "preview").Gain);
            Assert.Equal(3, get<ComboBox>(s, "visual").SelectedIndex);
            Assert.Equal(3, get<ChannelDisplay>(s, "display").Mode);
            string initial = null;
            // check reads InitialDirectory as the dialog opens, and it must be the folder of the
            // file opened last.
            answer(fileAnswer(file, d => initial = d.InitialDirectory)); click(s, "open");
            Assert.Equal(folder, initial);
        }, fresh: false);
    }
}
