using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace PiPdf.Tests;

public class JobTests
{
    /// <summary>
    /// Lists the rendered images in the pages folder of a work directory; Directory.GetFiles throws
    /// if that folder does not exist.
    /// </summary>
    static string[] Pngs(string workDir) => Directory.GetFiles(Path.Combine(workDir, "pages"), "*.png");

    [Fact]
    public void Start_OpensThePdfGivenOnTheCommandLine() => Harness.Run(h =>
    {
        var pdf = h.Pdf("start", "One", "Two");
        // The timer writes this and the test asserts it after the message loop ends, so it holds
        // the last label seen.
        string shown = "";
        var clock = Stopwatch.StartNew();
        // A Forms timer ticks on the thread running the loop started by the entry point, so it can
        // find the form, read its label and close it; closing ends Application.Run and returns
        // control to the test.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            if (main == null) return;
            h.Form = main;
            shown = h.PageLabel;
            // Stops on the expected label or after 60 seconds, so a failed open still closes the
            // form instead of hanging the test.
            if (shown == "第1/2页" || clock.Elapsed.TotalSeconds > 60) { timer.Stop(); main.Close(); }
        };
        timer.Start();
        // Calls Main with a one-element args array, the path that sets LoadedPdf before
        // Application.Run.
        typeof(MainForm).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { pdf } });
        Assert.Equal("第1/2页", shown);
    });

    [Fact]
    public void Open_RendersEveryPageOfACopy() => Harness.Run(h =>
    {
        var pdf = h.Pdf("open", "One", "Two", "Three");
        h.Show();
        h.Answer(Harness.FileName(pdf));
        h.Click("btnOpen");
        // Opening completes after the click returns, so the test waits until the label shows page
        // 1 of 3.
        h.WaitFor(() => h.PageLabel == "第1/3页");

        Assert.Equal(3, Pngs(h.WorkDir).Length);
        using var data = JsonDocument.Parse(File.ReadAllText(Path.Combine(h.WorkDir, "data.json")));
        var first = data.RootElement.GetProperty("pages")[0];
        Assert.Equal(("p-1.png", 625, 417), (first.GetProperty("img").GetString(), first.GetProperty("iw").GetInt32(), first.GetProperty("ih").GetInt32()));
        Assert.Equal(3, data.RootElement.GetProperty("pages").GetArrayLength());
        // The working copy is byte-identical to the source, so opening does not change the PDF.
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(Path.Combine(h.WorkDir, "work.pdf")));
        Assert.StartsWith("open.pdf | 本页框 0 | 全文框 0", h.Status);
    });

    [Fact]
    public void Open_EncryptedPdf_DecryptsAnEmptyPasswordAndRefusesARealOne() => Harness.Run(h =>
    {
        var plain = h.Pdf("plain", "One", "Two");
        var open = Path.Combine(h.Dir, "open.pdf");
        var locked = Path.Combine(h.Dir, "locked.pdf");
        Assert.Equal(0, Harness.Tool("qpdf", "--encrypt", "", "owner", "256", "--", plain, open).Code);
        Assert.Equal(0, Harness.Tool("qpdf", "--encrypt", "secret", "owner", "256", "--", plain, locked).Code);

        // Opening open.pdf goes straight to its pages and writes open-decrypted.pdf beside it,
        // which qpdf then reports as not encrypted.
        h.Show(open);
        Assert.Equal("第1/2页", h.PageLabel);
        Assert.Contains("已存解密版", h.Status);
        Assert.Contains("not encrypted", Harness.Tool("qpdf", "--show-encryption", Path.Combine(h.Dir, "open-decrypted.pdf")).Out);

        // The file name answers the open dialog; Accept answers the password prompt, recorded as
        // the second dialog.
        h.Answer(Harness.FileName(locked), Harness.Accept);
        h.Click("btnOpen");
        h.WaitFor(() => h.Status.StartsWith("加密待口令"));
        Assert.StartsWith("加密待口令|", h.Dialogs[1]);
        // The locked file still gets its own locked-* work directory, but with no data.json and no
        // page images.
        var lockedDir = Directory.GetDirectories(Path.GetDirectoryName(h.WorkDir)!, "locked-*").Single();
        Assert.False(File.Exists(Path.Combine(lockedDir, "data.json")));
        Assert.Empty(Pngs(lockedDir));

        // The drag lands on open.pdf, so the earlier document stays loaded after the refused open
        // and no regions.json appears for the locked one.
        h.Drag(20, 20, 200, 150);
        Assert.StartsWith("open.pdf | 本页框 1", h.Status);
        Assert.Contains("已存解密版", h.Status);
        Assert.Single(h.SavedRegions());
        Assert.False(File.Exists(Path.Combine(lockedDir, "regions.json")));
    });

    [Fact]
    public void Open_WithoutItsTools_SaysWhichIsMissing() => Harness.Run(h =>
    {
        var pdftoppm = Path.Combine(AppContext.BaseDirectory, "tools", "poppler", "pdftoppm.exe");
        // A random suffix moves pdftoppm aside without clashing with another file; finally moves
        // it back even when an assertion fails.
        var away = pdftoppm + "." + Guid.NewGuid().ToString("N");
        File.Move(pdftoppm, away);
        try
        {
            var pdf = h.Pdf("notools", "One");
            h.Show();
            h.Answer(Harness.FileName(pdf), Harness.Accept);
            h.Click("btnOpen");
            // Dialogs[0] is the open dialog; the second is the message naming the full path of the
            // missing tool.
            h.WaitFor(() => h.Dialogs.Count == 2);
            Assert.Contains("缺少工具文件：" + pdftoppm, h.Dialogs[1]);
            Assert.Equal("未打开", h.PageLabel);
        }
        finally { File.Move(away, pdftoppm); }
    });

    [Fact]
    public void Reopen_KeepsPagesAndBoxes_AndReprocessDropsThem() => Harness.Run(h =>
    {
        var pdf = h.Pdf("reopen", "One", "Two");
        h.Show();
        var drop = new DataObject(DataFormats.FileDrop, new[] { pdf });
        // Raises the form's DragDrop with a file list, the same handler as dropping a file on the
        // window.
        Harness.Raise(h.Form, "DragDrop", new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        h.WaitFor(() => h.PageLabel == "第1/2页");
        h.Drag(20, 20, 200, 150);
        // Deleting one image proves that reopening the same file reuses the work directory rather
        // than rendering again.
        File.Delete(Path.Combine(h.WorkDir, "pages", "p-2.png"));

        h.Answer(Harness.FileName(pdf));
        h.Click("btnOpen");
        h.WaitFor(() => h.Status.Contains("全文框 1"));
        Assert.Single(Pngs(h.WorkDir));

        // btnReprep drops the boxes and regions.json and renders again, so both images are back.
        h.Click("btnReprep");
        h.WaitFor(() => h.Status.Contains("全文框 0"));
        Assert.Empty(h.Regions);
        Assert.False(File.Exists(Path.Combine(h.WorkDir, "regions.json")));
        Assert.Equal(2, Pngs(h.WorkDir).Length);
    });

    [Fact]
    public void TurnPages_StopsAtTheFirstAndLast() => Harness.Run(h =>
    {
        h.Show(h.Pdf("turn", "One", "Two", "Three"));
        var seen = new List<string>();
        // The first Prev is already on page 1 and the third Next on page 3; both leave the label
        // unchanged.
        foreach (var b in new[] { "btnPrev", "btnNext", "btnNext", "btnNext", "btnPrev" })
        {
            h.Click(b);
            seen.Add(h.PageLabel);
        }
        Assert.Equal(new[] { "第1/3页", "第2/3页", "第3/3页", "第3/3页", "第2/3页" }, seen);
    });

    [Fact]
    public void DrawBox_SavesAndSelectsIt_ClicksSelect_TinyDragsMakeNothing() => Harness.Run(h =>
    {
        h.Show(h.Pdf("draw", "One", "Two"));
        h.Click("btnNext");
        // The drag becomes a box on zero-based page 1 with W 220-20=200 and H 150-30=120, selected
        // at once.
        h.Drag(20, 30, 220, 150);
        var box = Assert.Single(h.Regions);
        Assert.Same(box, h.Selected);
        Assert.Equal((1, 20, 30, 200, 120), (box.Page, box.X, box.Y, box.W, box.H));
        Assert.Equal("{\"pg\":1,\"x\":20,\"y\":30,\"w\":200,\"h\":120,\"text\":\"\"}", Assert.Single(h.SavedRegions()).ToString());
        // The label counts pages from 1, so zero-based page 1 shows as 第2页.
        Assert.Equal("第2页 · 框1（0字）", h.Get<Label>("lblRegion").Text);

        // A 6-pixel drag is too small and adds no box.
        h.Drag(300, 300, 306, 306);
        Assert.Single(h.Regions);
        // A click with no movement outside every box clears the selection; one inside the 20,30 to
        // 220,150 box selects it again.
        h.Drag(400, 200, 400, 200);
        Assert.Null(h.Selected);
        h.Drag(100, 100, 100, 100);
        Assert.Same(box, h.Selected);
    });

    [Fact]
    public void OcrBox_ReadsOnlyThatBox() => Harness.Run(h =>
    {
        h.Show(h.Pdf("ocr", "Hello World"));
        // With no box yet, a right click gives a hint instead of recognizing.
        h.Mouse("MouseDown", MouseButtons.Right, 100, 180);
        Assert.StartsWith("先在页面上拖框圈出区域", h.Status);

        // The box covers only part of the page text, so recognition returns Hello, not the whole
        // line.
        h.Drag(20, 120, 224, 240);
        h.Mouse("MouseDown", MouseButtons.Right, 100, 180);
        h.WaitFor(() => h.TextPanel.Text != "");
        Assert.Equal("Hello", h.TextPanel.Text);
        Assert.Equal("Hello", h.SavedRegions()[0].GetProperty("text").GetString());
    });

    [Fact]
    public void Proofread_TypedTextIsSavedAtOnce() => Harness.Run(h =>
    {
        h.Show(h.Pdf("proof", "One"));
        h.Drag(20, 20, 200, 150);
        // Typing in the panel updates the selected region and regions.json at once, with no save
        // step.
        h.TextPanel.Text = "校对后";
        Assert.Equal("校对后", h.Regions[0].Text);
        Assert.Equal("校对后", h.SavedRegions()[0].GetProperty("text").GetString());
    });

    [Fact]
    public void DeleteBox_RemovesTheSelectedOne() => Harness.Run(h =>
    {
        h.Show(h.Pdf("delbox", "One"));
        h.Drag(20, 20, 100, 100);
        h.Drag(200, 20, 300, 100);
        var second = h.Selected;
        // This click falls inside the first box, selecting it for deletion.
        h.Drag(50, 50, 50, 50);
        h.Click("btnDelRegion");
        Assert.Same(second, Assert.Single(h.Regions));
        Assert.Null(h.Selected);
        Assert.Equal(200, Assert.Single(h.SavedRegions()).GetProperty("x").GetInt32());
    });

    [Fact]
    public void ExportText_PageByPageInBoxOrder_AndNothingWithoutBoxes() => Harness.Run(h =>
    {
        h.Show(h.Pdf("export", "One", "Two"));
        var txt = Path.Combine(h.Dir, "out.txt");
        // Without boxes no save dialog opens and the status says why.
        h.Click("btnExport");
        Assert.StartsWith("还没有框", h.Status);
        Assert.Empty(h.Dialogs);

        h.Click("btnNext");
        h.Drag(20, 20, 100, 100);
        h.TextPanel.Text = "Page two";
        h.Click("btnPrev");
        // The whitespace-only middle box is left out of the exported text.
        foreach (var text in new[] { "first", " ", "second" })
        {
            h.Drag(20, 20, 100, 100);
            h.TextPanel.Text = text;
        }
        h.Answer(Harness.FileName(txt));
        h.Click("btnExport");
        // Expected bytes: the UTF-8 BOM, then box texts joined by a blank line in drawing order,
        // page 1 before page 2 even though page 2's box was drawn first, with no trailing newline.
        Assert.Equal(new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes("first\r\n\r\nsecond\r\n\r\nPage two")),
                     File.ReadAllBytes(txt));
    });

    [Fact]
    public void DeletePage_DropsItsBoxesAndMovesLaterOnesUp_ButNotTheLastPageNorDuringOcr() => Harness.Run(h =>
    {
        h.Show(h.Pdf("delpage", "One", "Two", "Three"));
        foreach (var text in new[] { "one", "two", "three" })
        {
            h.Drag(20, 20, 100, 100);
            h.TextPanel.Text = text;
            h.Click("btnNext");
        }
        h.Click("btnPrev");
        // The right click starts recognition on page 2's box, so the delete that follows is
        // refused while it runs.
        h.Mouse("MouseDown", MouseButtons.Right, 50, 50);
        h.Click("btnDelPage");
        Assert.Equal("正在识别框，等识别完再删页。", h.Status);
        // ocrBusy is read from the form; the refused delete showed no confirmation.
        h.WaitFor(() => !h.Get<bool>("ocrBusy"));
        Assert.Empty(h.Dialogs);

        h.Answer(Harness.Accept);
        h.Click("btnDelPage");
        h.WaitFor(() => h.Status.StartsWith("已删除第2页"));

        var work = Path.Combine(h.WorkDir, "work.pdf");
        // Page 2 is gone from work.pdf; the later image keeps its p-3.png name, and the box on old
        // index 2 moves to index 1.
        Assert.Equal(new[] { "One", "Three" }, Harness.PageTexts(work));
        Assert.Equal(new[] { "p-1.png", "p-3.png" }, Pngs(h.WorkDir).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Contains("p-3.png", File.ReadAllText(Path.Combine(h.WorkDir, "data.json")));
        Assert.Equal(new[] { (0, "one"), (1, "three") }, h.Regions.Select(r => (r.Page, r.Text)));
        Assert.Equal(new[] { 0, 1 }, h.SavedRegions().Select(r => r.GetProperty("pg").GetInt32()));
        // The view stays at position 2, now the former third page.
        Assert.Equal("第2/2页", h.PageLabel);

        h.Answer(Harness.Accept);
        h.Click("btnDelPage");
        h.WaitFor(() => h.Status.StartsWith("已删除第2页") && h.PageLabel == "第1/1页");
        Assert.Equal(new[] { "One" }, Harness.PageTexts(work));
        // With one page left no confirmation is asked, so only the two earlier ones are recorded.
        h.Click("btnDelPage");
        Assert.Equal("只剩一页，不删。", h.Status);
        Assert.Equal(2, h.Dialogs.Count);
    });

    [Fact]
    public void ExportPages_WritesTheChosenRange() => Harness.Run(h =>
    {
        h.Show(h.Pdf("pages", "One", "Two", "Three"));
        var outPdf = Path.Combine(h.Dir, "range.pdf");
        // The end is set before the start, then the file name answers the save dialog, giving
        // pages 2 to 3.
        h.Answer(dlg =>
        {
            var range = (PageRangeDialog)dlg;
            range.Controls.OfType<NumericUpDown>().Last().Value = 3;
            range.Controls.OfType<NumericUpDown>().First().Value = 2;
        }, Harness.FileName(outPdf));
        h.Click("btnExportPages");
        h.WaitFor(() => h.Status.StartsWith("已导出第2-3页"));
        Assert.Equal(new[] { "Two", "Three" }, Harness.PageTexts(outPdf));
    });

    [Fact]
    public void PageRangeDialog_KeepsTheStartAtOrBelowTheEnd() => Harness.Run(_ =>
    {
        using var dlg = new PageRangeDialog(2, 5);
        var (from, to) = (dlg.Controls.OfType<NumericUpDown>().First(), dlg.Controls.OfType<NumericUpDown>().Last());
        // Raising the start above the end pulls the end up; lowering the end below the start pulls
        // the start down; raising the end alone leaves the start.
        from.Value = 4;
        Assert.Equal((4, 4), (dlg.FromPage, dlg.ToPage));
        to.Value = 3;
        Assert.Equal((3, 3), (dlg.FromPage, dlg.ToPage));
        to.Value = 5;
        Assert.Equal((3, 5), (dlg.FromPage, dlg.ToPage));
    });

    [Fact]
    public void SaveFile_CopiesTheWorkingCopyBesideTheOriginal() => Harness.Run(h =>
    {
        h.Show(h.Pdf("save", "One", "Two"));
        h.Answer(Harness.Accept, Harness.Accept);
        h.Click("btnDelPage");
        h.WaitFor(() => h.Status.StartsWith("已删除第1页"));
        // The working copy, now without page 1, is saved beside the source under its name plus
        // 处理后.
        h.Click("btnSavePdf");
        var saved = Path.Combine(h.Dir, "save-处理后.pdf");
        Assert.Equal("已保存：" + saved, h.Status);
        Assert.Equal(new[] { "Two" }, Harness.PageTexts(saved));
    });
}
