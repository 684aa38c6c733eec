/*
 * A Windows Forms window that loads a SID file, converts one subtune on a worker thread and hands
 * the result to preview and export. Open reads the file's metadata, then sets the subtune range
 * and the voice lists. ConvertAsync copies the current settings and runs Conversion.convert in the
 * background, storing the output in result. Export and AY preview are enabled only while result is
 * set, and any settings change clears it through InvalidateResult. busy, the conversion token and
 * closing are shared between UI handlers and background callbacks, which reach the controls only
 * through Ui.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Sid2Cpc;

sealed class Studio : Form
{
    readonly Button open = new() { Text = "Open SID…", AutoSize = true };
    readonly Button convert = new() { Text = "Convert", AutoSize = true };
    readonly Button export = new() { Text = "Export…", AutoSize = true };
    readonly Button original = new() { Text = "Original SID", AutoSize = true };
    readonly Button listen = new() { Text = "AY preview", AutoSize = true };
    readonly Button stop = new() { Text = "Stop", AutoSize = true };
    readonly Button cancel = new() { Text = "Cancel", AutoSize = true };
    /// <summary>
    /// Stays at 1 until Open raises Maximum to the file's song count.
    /// </summary>
    readonly NumericUpDown song = new() { Minimum = 1, Maximum = 1, Width = 75 };
    /// <summary>
    /// Capture limit in seconds, passed unchanged to Conversion.convert.
    /// </summary>
    readonly NumericUpDown duration = new() { Minimum = 1, Maximum = 7200, Value = 600, Width = 85 };
    readonly ComboBox profile = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 205 };
    readonly ComboBox format = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    readonly ComboBox visual = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    /// <summary>
    /// One selector per AY channel, each holding the index of the SID voice routed to it; SetVoices
    /// fills them.
    /// </summary>
    readonly ComboBox[] voices = new ComboBox[3];
    readonly CheckBox automatic = new() { Text = "Automatic voice reduction", AutoSize = true };
    readonly Label metadata = new() { Text = "Open a PSID or RSID file to begin.", AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(8) };
    readonly Label status = new() { AutoSize = true, Text = "Ready" };
    readonly TextBox log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    readonly TrackBar volume = new() { Minimum = 0, Maximum = 100, Value = 80, Width = 125, TickFrequency = 20, Height = 35 };
    readonly ProgressBar progress = new() { Width = 200 };
    readonly ChannelDisplay display = new() { Dock = DockStyle.Fill };
    readonly Preview preview = new();
    /// <summary>
    /// Ticks about 30 times a second to repaint the channel display and refresh the playback time.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 33 };
    /// <summary>
    /// Token source of the running conversion or export, null when idle; the Cancel button and
    /// FormClosing cancel through it.
    /// </summary>
    CancellationTokenSource? conversion;
    /// <summary>
    /// Output of the last conversion; null disables Export and AY preview.
    /// </summary>
    Conversion.Result? result;
    string? input;
    /// <summary>
    /// busy is true for the whole of a conversion or export; softwareVoices is set when
    /// TristarSoftSynth.matches accepts the loaded file and locks the voice selectors; closing
    /// makes Ui drop late callbacks.
    /// </summary>
    bool busy, softwareVoices, closing;
    string lastDirectory = "";
    readonly string settingsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SID2CPC-CSharp", "settings.xml");
    internal Studio()
    {
        Text = "SID2CPC — By BrivoTec — For fenveLia Wild Compo";
        ClientSize = new Size(950, 740);
        MinimumSize = new Size(820, 650);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(28, 30, 35);
        ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 9F);
        profile.Items.AddRange(new object[] { "SID-like", "SID Expressive", "SID Noise Gate", "Original", "Metal", "Sample DAC (8 kHz, mono)", "HQ DAC (4 MB, stereo)" });
        profile.SelectedIndex = 0;
        format.Items.AddRange(new object[] { "CPR (Plus)", "DSK (128K)" });
        format.SelectedIndex = 0;
        visual.Items.AddRange(new object[] { "Waveform", "Spectrum", "Orbit", "Level", "Spectrogram" });
        visual.SelectedIndex = 0;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(12) };
        // The first five rows are fixed; the display and log then share the remaining height
        // 65/35, and rows 7 and 8 are added as fixed rows further down.
        foreach (var h in new[] { 40, 82, 42, 42, 46 })
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.Controls.Add(Row(open, new Label { Text = "Subtune", AutoSize = true, Padding = new Padding(8, 7, 0, 0) }, song, new Label { Text = "Capture limit (seconds)", AutoSize = true, Padding = new Padding(14, 7, 0, 0) }, duration), 0, 0);
        root.Controls.Add(metadata, 0, 1);
        root.Controls.Add(Row(new Label { Text = "Profile", AutoSize = true, Padding = new Padding(0, 7, 5, 0) }, profile, format), 0, 2);
        var voiceRow = Row(automatic);
        for (var index = 0; index < 3; index++)
        {
            voices[index] = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            voiceRow.Controls.Add(voices[index]);
        }
        root.Controls.Add(voiceRow, 0, 3);
        root.Controls.Add(Row(convert, export, original, listen, stop, cancel, new Label { Text = "Volume", AutoSize = true, Padding = new Padding(7, 7, 0, 0) }, volume), 0, 4);
        root.Controls.Add(display, 0, 5);
        root.Controls.Add(log, 0, 6);
        root.Controls.Add(Row(visual, progress, status), 0, 7);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        root.Controls.Add(Row(new Label { Text = "By BrivoTec", AutoSize = true }, new Label { Text = "For fenveLia Wild Compo", AutoSize = true, Margin = new Padding(24, 0, 0, 0) }), 0, 8);
        Controls.Add(root);
        ApplyTheme(this);
        log.BackColor = Color.FromArgb(18, 20, 24);
        log.ForeColor = Color.Silver;
        open.Click += (_, _) => Open();
        convert.Click += async (_, _) => await ConvertAsync();
        export.Click += async (_, _) => await ExportAsync();
        original.Click += (_, _) => PlayOriginal();
        // Relies on this button being enabled only while result is set. Labels follow the result:
        // a centred HQ DAC plays on B, a stereo HQ DAC on A and C, the 8 kHz DAC on B, otherwise
        // three plain AY channels.
        listen.Click += (_, _) => { display.Clear(); display.Labels = result!.hq is not null ? result.hqCentered ? new[] { "AY A (silent)", "AY B / centered HQ DAC", "AY C (silent)" } : new[] { "AY A / left HQ DAC", "AY B (silent)", "AY C / right HQ DAC" } : result.dac is null ? new[] { "AY A", "AY B", "AY C" } : new[] { "AY A (silent)", "AY B / 8-kHz DAC", "AY C (silent)" }; preview.PlayAy(result, Error); };
        stop.Click += (_, _) => preview.Stop();
        cancel.Click += (_, _) => conversion?.Cancel();
        // Maps the 0-100 slider to a 0-1 gain, e.g. 80 gives 0.8.
        volume.ValueChanged += (_, _) => preview.Gain = volume.Value / 100f;
        visual.SelectedIndexChanged += (_, _) => display.Mode = visual.SelectedIndex;
        automatic.CheckedChanged += (_, _) => InvalidateResult();
        song.ValueChanged += (_, _) => InvalidateResult();
        duration.ValueChanged += (_, _) => InvalidateResult();
        foreach (var voice in voices) voice.SelectedIndexChanged += (_, _) => InvalidateResult();
        // Rebuilds the format list: HQ DAC allows only a folder export; leaving HQ restores the
        // two formats (found by the count not being 2); Sample DAC forces CPR.
        profile.SelectedIndexChanged += (_, _) =>
        {
            if ((string?)profile.SelectedItem == "HQ DAC (4 MB, stereo)")
            {
                format.Items.Clear(); format.Items.Add("Files / RAM folder"); format.SelectedIndex = 0;
            }
            else if (format.Items.Count != 2)
            {
                format.Items.Clear(); format.Items.AddRange(new object[] { "CPR (Plus)", "DSK (128K)" }); format.SelectedIndex = 0;
            }
            else if ((string?)profile.SelectedItem == "Sample DAC (8 kHz, mono)") format.SelectedIndex = 0;
        };
        // Registered after the format handler, so the format list is already rebuilt when
        // InvalidateResult calls UpdateControls.
        profile.SelectedIndexChanged += (_, _) => InvalidateResult();
        preview.Scope = (a, b, c) => display.Sample(a, b, c);
        timer.Tick += (_, _) =>
        {
            display.Invalidate();
            // Frames run at 50 per second, so frame 150 reads as 3.0 s.
            if (result is not null && !busy) status.Text = "AY " + (preview.Frame / 50.0).ToString("F1") + " s / " + (result.count() / 50.0).ToString("F1") + " s";
        };
        timer.Start();
        // Runs before SetVoices(3), which fills the selectors with one chip's three voices so they
        // hold items before any file is loaded.
        LoadSettings();
        SetVoices(3);
        UpdateControls();
        // Cancel work and stop audio first, then save state while the UI still exists.
        FormClosing += (_, _) => { closing = true; timer.Stop(); conversion?.Cancel(); preview.Dispose(); SaveSettings(); };
        FormClosed += (_, _) => timer.Dispose();
    }

    /// <summary>
    /// Lays controls left to right on one line without wrapping.
    /// </summary>
    static FlowLayoutPanel Row(params Control[] controls) { var p = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false }; p.Controls.AddRange(controls); return p; }
    /// <summary>
    /// Recurses into every nested container so buttons and input boxes at any depth get the dark
    /// colours.
    /// </summary>
    static void ApplyTheme(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is Button button) { button.BackColor = Color.FromArgb(48, 53, 63); button.ForeColor = Color.White; button.FlatStyle = FlatStyle.Flat; }
            else if (child is ComboBox or NumericUpDown) { child.BackColor = Color.FromArgb(42, 45, 52); child.ForeColor = Color.White; }
            ApplyTheme(child);
        }
    }

    // Safe UI callback: ignore calls after close/disposal and scheduling failures on a closing window.
    void Ui(Action action) { if (closing || IsDisposed) return; try { if (InvokeRequired) BeginInvoke(action); else action(); } catch (InvalidOperationException) { } }
    void Log(string text) => Ui(() => log.AppendText(text + Environment.NewLine));
    void Error(string text) => Ui(() => { Log(text); MessageBox.Show(this, text, "SID2CPC", MessageBoxButtons.OK, MessageBoxIcon.Error); });
    /// <summary>
    /// A selector with no selection (-1) counts as voice 0.
    /// </summary>
    int[] SelectedVoices() => new[] { Math.Max(0, voices[0].SelectedIndex), Math.Max(0, voices[1].SelectedIndex), Math.Max(0, voices[2].SelectedIndex) };
    /// <summary>
    /// Labels voice n as chip n/3+1 and channel n%3, e.g. voice 4 is "SID 2 / B"; each row starts
    /// on the voice with its own index, A to A and so on.
    /// </summary>
    void SetVoices(int count) { for (var row = 0; row < 3; row++) { voices[row].Items.Clear(); for (var voice = 0; voice < count; voice++) voices[row].Items.Add("SID " + (voice / 3 + 1) + " / " + (char)('A' + voice % 3)); voices[row].SelectedIndex = row; } }
    /// <summary>
    /// Ignored while busy, so control updates made during a job do not wipe the result being
    /// produced.
    /// </summary>
    void InvalidateResult() { if (busy) return; preview.Stop(); result = null; display.Clear(); status.Text = "Settings changed - convert again"; UpdateControls(); }

    void UpdateControls()
    {
        // A file counts as loaded once input is set; the buttons that need a file check this.
        var loaded = input is not null;
        open.Enabled = !busy;
        song.Enabled = loaded && !busy;
        duration.Enabled = !busy;
        profile.Enabled = !busy;
        format.Enabled = !busy && (string?)profile.SelectedItem != "HQ DAC (4 MB, stereo)";
        convert.Enabled = loaded && !busy;
        export.Enabled = result is not null && !busy;
        original.Enabled = loaded && !busy;
        listen.Enabled = result is not null && !busy;
        cancel.Enabled = busy;
        // Reduction and manual routing apply only to the AY profiles and are locked for
        // software-voice files; the manual selectors are also off while automatic reduction is
        // checked.
        automatic.Enabled = loaded && !busy && !softwareVoices && (string?)profile.SelectedItem != "HQ DAC (4 MB, stereo)" && (string?)profile.SelectedItem != "Sample DAC (8 kHz, mono)";
        foreach (var voice in voices) voice.Enabled = loaded && !busy && !softwareVoices && !automatic.Checked && (string?)profile.SelectedItem != "HQ DAC (4 MB, stereo)" && (string?)profile.SelectedItem != "Sample DAC (8 kHz, mono)";
    }

    void Open()
    {
        using var dialog = new OpenFileDialog { Filter = "SID music (*.sid)|*.sid|All files (*.*)|*.*", InitialDirectory = lastDirectory };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Both reads happen before any state changes, so a failing file leaves the previous
            // file and its settings in place.
            var file = Conversion.inspect(dialog.FileName);
            // Three hardware voices per chip, e.g. two chips give six.
            var hardwareVoices = Conversion.chipCount(dialog.FileName) * 3;
            preview.Stop();
            display.Clear();
            input = dialog.FileName; lastDirectory = System.IO.Path.GetDirectoryName(input)!; result = null;
            softwareVoices = TristarSoftSynth.matches(file);
            // Maximum is set before Value so the start song is within range; SetVoices also resets
            // each channel's routing.
            song.Maximum = file.getSongs(); song.Value = file.getStartSong(); SetVoices(hardwareVoices);
            metadata.Text = file.getTitle() + "\n" + file.getAuthor() + "  /  " + file.getReleased() + "\n" + (file.isRSID() ? "RSID" : "PSID") + "  |  " + hardwareVoices + " hardware voices" + (softwareVoices ? "  |  THCM: 4 software voices → 3 AY channels" : "") + "  |  " + System.IO.Path.GetFileName(input);
            // RSID files commonly install their own digi-player/IRQ routine.
            if (file.isRSID()) { profile.SelectedItem = "Sample DAC (8 kHz, mono)"; format.SelectedIndex = 0; }
            log.Clear(); Log("Loaded " + input);
            UpdateControls();
        }
        catch (Exception ex) { Error(ex.Message); }
    }

    async Task ConvertAsync()
    {
        preview.Stop();
        display.Clear();
        busy = true;
        result = null;
        progress.Value = 0;
        UpdateControls();
        // Control values are copied here on the UI thread because the worker must not read
        // controls.
        var token = new CancellationTokenSource();
        conversion = token;
        var file = input!;
        var mode = profile.SelectedItem!.ToString()!;
        var subtune = (int)song.Value;
        var seconds = (int)duration.Value;
        var selected = SelectedVoices();
        var reduce = automatic.Checked;
        try
        {
            // The token is handed to Cancellation inside the worker before converting; progress is
            // clamped to 0-100 and posted back through Ui.
            result = await Task.Run(() => { Cancellation.Token = token.Token; return Conversion.convert(file, subtune, seconds, mode, selected, reduce, Log, p => Ui(() => progress.Value = Math.Max(0, Math.Min(100, p)))); });
            // Skips the label once the window is closing.
            if (!closing) status.Text = result.count() + " frames; " + result.packed.Length + " bytes";
        }
        catch (OperationCanceledException) { Log("Capture cancelled."); }
        catch (Exception ex) { Error(ex.Message); }
        finally { conversion = null; token.Dispose(); busy = false; if (!closing) UpdateControls(); }
    }

    async Task ExportAsync()
    {
        // HQ results always go to a folder, whatever format is selected.
        if (result!.hq is not null) { await ExportFolderAsync(); return; }
        // Format index 0 is the cartridge and index 1 the disk image.
        var cpr = format.SelectedIndex == 0;
        using var dialog = new SaveFileDialog { Filter = cpr ? "Plus cartridge (*.cpr)|*.cpr" : "CPC disk (*.dsk)|*.dsk", FileName = System.IO.Path.GetFileNameWithoutExtension(input!) + (cpr ? ".cpr" : ".dsk"), InitialDirectory = lastDirectory };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        preview.Stop();
        busy = true;
        UpdateControls();
        var token = new CancellationTokenSource();
        conversion = token;
        // Runs in the background under the same cancellation scheme as conversion, so Cancel also
        // works during export.
        try { await Task.Run(() => { Cancellation.Token = token.Token; Exporter.export(result!, dialog.FileName, cpr, null, Log); }); }
        catch (OperationCanceledException) { Log("Export cancelled."); }
        catch (Exception ex) { Error(ex.Message); }
        finally { conversion = null; token.Dispose(); busy = false; if (!closing) UpdateControls(); }
    }

    async Task ExportFolderAsync()
    {
        using var dialog = new FolderBrowserDialog { Description = "Select a folder for the individual CPC player files", ShowNewFolderButton = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var folder = dialog.SelectedPath;
        var code = System.IO.Path.Combine(folder, "CODE.BIN");
        var music = System.IO.Path.Combine(folder, "MUSIC.BAS");
        // Asks before overwriting only when CODE.BIN or MUSIC.BAS is already in the chosen folder.
        if ((File.Exists(code) || File.Exists(music)) && MessageBox.Show(this, "Replace existing SID2CPC files in this folder?", "Existing export", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        preview.Stop();
        busy = true;
        UpdateControls();
        var token = new CancellationTokenSource();
        conversion = token;
        try { await Task.Run(() => { Cancellation.Token = token.Token; Exporter.exportFiles(result!, folder, Log); }); }
        catch (OperationCanceledException) { Log("Export cancelled."); }
        catch (Exception ex) { Error(ex.Message); }
        finally { conversion = null; token.Dispose(); busy = false; if (!closing) UpdateControls(); }
    }

    void PlayOriginal()
    {
        display.Clear();
        display.Labels = new[] { "SID voice A (pre-filter)", "SID voice B (pre-filter)", "SID voice C (pre-filter)" };
        // Plays the loaded file directly, using the current subtune and voice routing, with no
        // conversion needed.
        preview.PlayOriginal(input!, (int)song.Value, SelectedVoices(), Error);
    }
    void LoadSettings()
    {
        // A missing or unreadable settings file keeps the defaults; stored volume is clamped to
        // 0-100 and visual mode to 0-4.
        try { var e = XElement.Load(settingsPath); lastDirectory = (string?)e.Element("Directory") ?? ""; volume.Value = Math.Max(0, Math.Min(100, (int?)e.Element("Volume") ?? 80)); visual.SelectedIndex = Math.Max(0, Math.Min(4, (int?)e.Element("Visual") ?? 0)); }
        catch (IOException) { } catch (System.Xml.XmlException) { } catch (FormatException) { }
    }
    void SaveSettings()
    {
        // Creates the settings folder if needed; write failures are ignored so closing never
        // fails.
        try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(settingsPath)!); new XElement("SID2CPC", new XElement("Directory", lastDirectory), new XElement("Volume", volume.Value), new XElement("Visual", visual.SelectedIndex)).Save(settingsPath); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
