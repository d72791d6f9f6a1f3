using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PiPdf.Tests;

// Drives the real MainForm as a user does, on a UI thread of its own, with the PDFs of one test in a
// folder of their own; answers the modal dialogs while they are open.
sealed class Harness : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "piPDF-test-" + Guid.NewGuid().ToString("N"));
    public readonly List<string> Dialogs = new();
    static readonly string Work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "piPDF", "work");
    readonly string[] workBefore = Directory.Exists(Work) ? Directory.GetDirectories(Work) : new string[0];
    public MainForm Form = null!;
    readonly Queue<Action<Form>> fills = new();
    readonly System.Windows.Forms.Timer dialogs = new() { Interval = 100 };
    Form? lastDialog;

    // Mono's WinForms posts every await's continuation to the thread that made its first control, so
    // all tests share one UI thread.
    static readonly BlockingCollection<Action> uiWork = new();

    static Harness()
    {
        // Mono's file dialog falls back to the desktop folder when the folder it last showed is gone.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        var ui = new Thread(() =>
        {
            foreach (var work in uiWork.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    public static void Run(Action<Harness> body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        uiWork.Add(() =>
        {
            try { using var h = new Harness(); body(h); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    Harness()
    {
        Directory.CreateDirectory(Dir);
        dialogs.Tick += AnswerDialog;
        dialogs.Start();
    }

    // A PDF with one page a text, in Helvetica, 300×200 pt (625×417 px at 150 dpi); the text starts
    // near image pixel (42, 150).
    public string Pdf(string name, params string[] texts)
    {
        var font = 3 + 2 * texts.Length;
        var objs = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", texts.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {texts.Length} >>"
        };
        foreach (var t in texts)
        {
            var s = $"BT /F1 36 Tf 20 100 Td ({t}) Tj ET";
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << /Font << /F1 {font} 0 R >> >> /Contents {objs.Count + 2} 0 R >>");
            objs.Add($"<< /Length {s.Length} >>\nstream\n{s}\nendstream");
        }
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(Dir, name + ".pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    public static (int Code, string Out) Tool(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public static string[] PageTexts(string pdf) =>
        Tool("pdftotext", pdf, "-").Out.Split('\f').Select(t => t.Trim()).Where(t => t != "").ToArray();

    public JsonElement[] SavedRegions()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(WorkDir, "regions.json")));
        return doc.RootElement.GetProperty("regions").EnumerateArray().Select(r => r.Clone()).ToArray();
    }

    // Shows the window, as Program does, and waits until it shows the given PDF.
    public void Show(string? pdf = null)
    {
        Form = new MainForm { LoadedPdf = pdf };
        Form.Show();
        if (pdf != null) WaitFor(() => PageLabel.StartsWith("第1/"));
    }

    public T Get<T>(string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

    public string PageLabel => Get<Label>("lblPage").Text;
    public string Status => Get<ToolStripStatusLabel>("lblStatus").Text;
    public string WorkDir => Get<string>("workDir");
    public List<Region> Regions => Get<List<Region>>("regions");
    public Region? Selected => Get<Region?>("selRegion");
    public TextBox TextPanel => Get<TextBox>("txtRegion");

    public void Click(string button) => Get<Button>(button).PerformClick();

    public void WaitFor(Func<bool> done, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out; status: " + Status + "; dialogs: " + string.Join(", ", Dialogs));
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    // Fills and accepts the next dialogs in turn; a dialog that no test asked for is cancelled.
    public void Answer(params Action<Form>[] fills)
    {
        foreach (var fill in fills) this.fills.Enqueue(fill);
    }

    void AnswerDialog(object? sender, EventArgs e)
    {
        var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f is not MainForm && f.Visible && f != lastDialog);
        if (dlg?.AcceptButton == null) return;
        lastDialog = dlg;
        var message = dlg.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        Dialogs.Add(dlg.Text + "|" + message?.GetValue(dlg));
        var button = fills.Count == 0 ? dlg.CancelButton ?? dlg.AcceptButton : dlg.AcceptButton;
        if (fills.Count > 0) fills.Dequeue()(dlg);
        // Pressed after this tick, so that the timer goes on answering a dialog that the press opens.
        dlg.BeginInvoke(new Action(button.PerformClick));
    }

    public static readonly Action<Form> Accept = _ => { };

    // Fills a file dialog's file name.
    public static Action<Form> FileName(string path) => dlg =>
        dlg.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;

    // Mouse events on the page, at image pixels, as PictureBoxSizeMode.Zoom lays the page out.
    public void Mouse(string evt, MouseButtons button, float x, float y)
    {
        var pic = Get<PictureBox>("pic");
        var page = Get<List<Page>>("pages")[Get<int>("cur")];
        float s = Math.Min((float)pic.Width / page.Iw, (float)pic.Height / page.Ih);
        var at = new Point((int)Math.Ceiling((pic.Width - page.Iw * s) / 2 + x * s), (int)Math.Ceiling((pic.Height - page.Ih * s) / 2 + y * s));
        Raise(pic, evt, new MouseEventArgs(button, 1, at.X, at.Y, 0));
    }

    // Raises a control's event as Windows Forms does, through its protected On<evt> method.
    public static void Raise(Control control, string evt, EventArgs args) =>
        typeof(Control).GetMethod("On" + evt, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, new object[] { args });

    public void Drag(float x0, float y0, float x1, float y1)
    {
        Mouse("MouseDown", MouseButtons.Left, x0, y0);
        Mouse("MouseMove", MouseButtons.Left, x1, y1);
        Mouse("MouseUp", MouseButtons.Left, x1, y1);
    }

    public void Dispose()
    {
        dialogs.Dispose();
        if (Form != null && !Form.IsDisposed) Form.Close();
        var made = Directory.Exists(Work) ? Directory.GetDirectories(Work).Except(workBefore) : new string[0];
        foreach (var d in made.Append(Dir)) Directory.Delete(d, true);
    }
}
