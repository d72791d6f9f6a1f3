/*
 * Opens a scanned PDF and prepares it once into a work folder under the user profile. The folder
 * holds an encryption check through qpdf, a working copy work.pdf, 150 dpi PNG renders from
 * pdftoppm and a data.json page index. Pages are shown in a picture box, where the user drags
 * rectangles stored in image-pixel coordinates and right-clicks one to OCR its crop with
 * tesseract. Regions and their edited text are rewritten to regions.json after every change. Pages
 * and regions share the page index, so deleting a page renumbers regions and rewrites both JSON
 * files. OpenPdf must set workDir before anything loads or saves, and cur stays -1 until a page is
 * shown.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PiPdf;

// ─────────────────────────────────────────────────────────
//  piPDF —— 扫描版PDF框选OCR工具
//  依赖：同目录 tools/（qpdf、poppler、tesseract）均随程序发布
// ─────────────────────────────────────────────────────────

sealed class MainForm : Form
{
    /// <summary>
    /// Locked means qpdf did not report the file as unencrypted and could not decrypt it with an
    /// empty password; Failed covers copy, render or empty-output failures.
    /// </summary>
    enum PrepResult { Ok, Locked, Failed }

    readonly Button btnOpen = new() { Text = "打开PDF", AutoSize = true };
    readonly Button btnReprep = new() { Text = "重新处理", AutoSize = true };
    readonly Button btnPrev = new() { Text = "上一页", AutoSize = true };
    readonly Button btnNext = new() { Text = "下一页", AutoSize = true };
    readonly Label lblPage = new() { Text = "未打开", AutoSize = true, Padding = new Padding(6, 8, 0, 0) };
    readonly Button btnDelRegion = new() { Text = "删除框", AutoSize = true };
    readonly Button btnExport = new() { Text = "导出校对文本", AutoSize = true };
    readonly Button btnDelPage = new() { Text = "删除本页", AutoSize = true };
    readonly Button btnExportPages = new() { Text = "导出页面", AutoSize = true };
    readonly Button btnSavePdf = new() { Text = "保存文件", AutoSize = true };
    readonly PictureBox pic = new()
    {
        Dock = DockStyle.Fill,
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.White
    };
    readonly Label lblRegion = new()
    {
        Dock = DockStyle.Top,
        Height = 30,
        Font = new Font("Microsoft YaHei UI", 10f),
        Text = "（未选中框）"
    };
    readonly TextBox txtRegion = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        Font = new Font("Microsoft YaHei UI", 11f),
        Enabled = false
    };
    readonly StatusStrip status = new();
    readonly ToolStripStatusLabel lblStatus = new("就绪");

    /// <summary>
    /// Index in this list is the page number used by cur and Region.Page; its order follows the
    /// sorted PNG file names written by prep.
    /// </summary>
    List<Page> pages = new();
    readonly List<Region> regions = new();
    /// <summary>
    /// Holds a reference to an element of regions; painting compares by identity to pick the red
    /// pen.
    /// </summary>
    Region? selRegion;
    /// <summary>
    /// -1 means no page is shown; mouse, paint and page handlers return early on it.
    /// </summary>
    int cur = -1;
    /// <summary>
    /// note is set during prep and appended to the status line until the next open.
    /// </summary>
    string pdfPath = "", workDir = "", note = "";
    /// <summary>
    /// Set while SelectRegion fills the text box, so the TextChanged handler does not write back
    /// and re-save during a programmatic load.
    /// </summary>
    bool loadingRegionText;
    /// <summary>
    /// Allows one OCR at a time, because every OCR writes the same crop.png; it also blocks page
    /// deletion while a crop is in progress.
    /// </summary>
    bool ocrBusy;

    // 拖框创建
    bool dragging;
    /// <summary>
    /// Start point in image pixels, already clamped to the page bounds by ToImage.
    /// </summary>
    PointF dragStartImg;
    Rectangle dragRectImg;

    /// <summary>
    /// Set by the caller before the form is shown; the Shown handler opens it.
    /// </summary>
    public string? LoadedPdf;

    public MainForm()
    {
        Text = "piPDF";
        Width = 1500; Height = 950;
        Font = new Font("Microsoft YaHei UI", 10);
        AllowDrop = true;

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            Padding = new Padding(6, 6, 0, 0)
        };
        top.Controls.AddRange(new Control[]
        {
            btnOpen, btnReprep, btnPrev, btnNext, lblPage,
            btnDelRegion, btnExport, btnDelPage, btnExportPages, btnSavePdf
        });

        var rightPanel = new Panel { Dock = DockStyle.Fill };
        rightPanel.Controls.Add(txtRegion);
        rightPanel.Controls.Add(lblRegion);

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterDistance = 900
        };
        split.Panel1.Controls.Add(pic);
        split.Panel2.Controls.Add(rightPanel);

        status.Items.Add(lblStatus);
        Controls.Add(split);
        Controls.Add(top);
        Controls.Add(status);

        pic.Paint += PicPaint;
        pic.MouseDown += PicMouseDown;
        pic.MouseMove += PicMouseMove;
        pic.MouseUp += PicMouseUp;

        btnOpen.Click += async (_, _) => await PickAndOpen();
        btnReprep.Click += async (_, _) => { if (pdfPath != "") await OpenPdf(pdfPath, force: true); };
        btnPrev.Click += (_, _) => { if (cur > 0) ShowPage(cur - 1); };
        btnNext.Click += (_, _) => { if (cur >= 0 && cur < pages.Count - 1) ShowPage(cur + 1); };
        btnDelRegion.Click += (_, _) => DeleteSelectedRegion();
        btnExport.Click += (_, _) => Export();
        btnDelPage.Click += async (_, _) => await DeleteCurrentPage();
        btnExportPages.Click += async (_, _) => await ExportPages();
        btnSavePdf.Click += (_, _) => SavePdfFile();
        // Every keystroke copies the text into the selected region and rewrites regions.json.
        txtRegion.TextChanged += (_, _) =>
        {
            if (loadingRegionText || selRegion == null) return;
            selRegion.Text = txtRegion.Text;
            SaveRegions();
        };

        // 拖入PDF = 直接打开，不需要先点按钮
        DragEnter += (_, e) =>
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
                e.Effect = DragDropEffects.Copy;
        };
        DragDrop += async (_, e) =>
        {
            // Only the first dropped file is used, and only when its extension is .pdf in any
            // case.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] fs && fs.Length > 0 &&
                fs[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                await OpenPdf(fs[0]);
        };

        // Opening in Shown rather than the constructor lets the message boxes and status updates
        // of prep appear over a visible window.
        Shown += async (_, _) => { if (LoadedPdf != null) await OpenPdf(LoadedPdf); };
    }

    // ─────────────────────────────── 打开
    async Task PickAndOpen()
    {
        using var dlg = new OpenFileDialog { Filter = "PDF文件|*.pdf" };
        if (dlg.ShowDialog() == DialogResult.OK) await OpenPdf(dlg.FileName);
    }

    async Task OpenPdf(string path, bool force = false)
    {
        // Saved so a failed or locked prep restores the previous document's paths; the new work
        // folder created below is left on disk.
        var prev = (pdfPath, workDir, note);
        pdfPath = path;
        // The work folder name is the file name plus the first 8 hex digits of the MD5 of the full
        // path, so same-named files in different folders get separate folders, and reopening the
        // same path reuses its renders and regions.
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(path))).Substring(0, 8);
        var tag = Path.GetFileNameWithoutExtension(path) + "-" + hash;
        workDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               "piPDF", "work", tag);
        Directory.CreateDirectory(workDir);
        var dataJson = Path.Combine(workDir, "data.json");
        note = "";

        // A forced reprocess deletes data.json and regions.json, so prep runs again and every
        // saved region and its text is lost.
        if (force)
        {
            if (File.Exists(dataJson)) File.Delete(dataJson);
            if (File.Exists(RegionsPath)) File.Delete(RegionsPath);
        }

        // An existing data.json means prep already ran, so the cached PNGs are used without
        // starting any tool.
        if (!File.Exists(dataJson))
        {
            if (!await RunPrep(path)) { (pdfPath, workDir, note) = prev; return; }
        }

        // LoadData must come first, because LoadRegions drops regions whose page index is not
        // below pages.Count.
        LoadData(dataJson);
        LoadRegions();
        selRegion = null;
        if (pages.Count > 0) ShowPage(0);
        UpdateStatus();
    }

    // ─────────────────────────────── 准备
    async Task<bool> RunPrep(string path)
    {
        lblStatus.Text = "正在准备（解密检查/渲染）...";
        var tools = Path.Combine(AppContext.BaseDirectory, "tools");
        var qpdf = Path.Combine(tools, "qpdf", "qpdf.exe");
        var pdftoppm = Path.Combine(tools, "poppler", "pdftoppm.exe");
        // Both tools are checked before starting, so a missing file gives a clear message instead
        // of a process start exception.
        foreach (var req in new[] { qpdf, pdftoppm })
            if (!File.Exists(req)) { MessageBox.Show("缺少工具文件：" + req); return false; }
        try
        {
            // PrepNative runs on a pool thread so the window stays responsive; the message boxes
            // below run back on the UI thread after the await.
            var r = await Task.Run(() => PrepNative(path, qpdf, pdftoppm));
            if (r == PrepResult.Locked) { MessageBox.Show("这个PDF加密且空口令打不开，需要口令。按既定口径：不破解，停在这里。", "加密待口令"); lblStatus.Text = "加密待口令，未处理。"; return false; }
            if (r == PrepResult.Failed) { MessageBox.Show("处理失败。请确认PDF文件完好、工具文件齐全。"); return false; }
            return true;
        }
        catch (Exception e) { MessageBox.Show("处理失败：" + e.Message); return false; }
    }

    // 准备：解密检查 + 用poppler渲染为PNG + 写data.json
    PrepResult PrepNative(string pdf, string qpdf, string pdftoppm)
    {
        var pagesDir = Path.Combine(workDir, "pages");
        Directory.CreateDirectory(pagesDir);

        var src = pdf; // 实际参与流水线的"源"

        // 1. 解密检查（qpdf显示加密状态 → 未加密则直接用原PDF）
        var enc = RunTool(qpdf, "--show-encryption", pdf);
        // Decryption is skipped only when qpdf's combined output contains "not encrypted"; any
        // other output, tool errors included, takes the decrypt branch.
        if (!(enc.Out + enc.Err).Contains("not encrypted", StringComparison.OrdinalIgnoreCase))
        {
            var decWork = Path.Combine(workDir, "decrypted.pdf");
            // "--password=" tries an empty password only; a nonzero exit or no output file ends
            // prep as Locked.
            var rdec = RunTool(qpdf, "--password=", "--decrypt", pdf, decWork);
            if (rdec.Code != 0 || !File.Exists(decWork)) return PrepResult.Locked;
            // 成功解密 → 保存一份解密版到原文件夹（加后缀，原件不动）
            var savePath = Path.Combine(Path.GetDirectoryName(pdf) ?? "",
                Path.GetFileNameWithoutExtension(pdf) + "-decrypted.pdf");
            // The decrypted copy goes beside the original with a "-decrypted" suffix, overwriting
            // any earlier one; a failed copy only changes the note and prep continues.
            try { File.Copy(decWork, savePath, true); note = "原文件加密、空口令可解，已存解密版在其原文件夹。"; }
            catch { note = "原文件加密、空口令可解，解密版未能存入其原文件夹。"; }
            src = decWork;
        }

        // 把源文件复制到 work.pdf（流水线操作副本，不动原件）
        var work = Path.Combine(workDir, "work.pdf");
        // work.pdf is overwritten on every prep, so page deletions made earlier are discarded by a
        // reprocess.
        try { File.Copy(src, work, true); } catch { return PrepResult.Failed; }
        src = work;

        // 2. poppler 一次性渲染全部页为 PNG
        var code = RunTool(pdftoppm, "-png", "-r", "150", src, Path.Combine(pagesDir, "p")).Code;
        if (code != 0) return PrepResult.Failed;

        // 3. 收集渲染出的PNG并写 data.json（Ordinal 排序）
        var pngs = Directory.GetFiles(pagesDir, "*.png")
                            .OrderBy(f => f, StringComparer.Ordinal)
                            .ToList();
        // No PNG output counts as failure even when pdftoppm exited with 0.
        if (pngs.Count == 0) return PrepResult.Failed;

        var pageList = new List<object>();
        foreach (var p in pngs)
        {
            // 取PNG宽高：读IHDR（偏移16宽 偏移20高）
            int iw, ih;
            using (var fs = File.OpenRead(p))
            {
                // In a PNG the 8-byte signature, 4-byte chunk length and 4-byte "IHDR" type come
                // first, so width sits at offset 16 and height at 20, both big-endian; a file
                // shorter than 24 bytes throws, and RunPrep reports it.
                var buf = new byte[24];
                fs.ReadExactly(buf);
                iw = BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(16, 4));
                ih = BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(20, 4));
            }
            // Only the file name is stored; LoadData rebuilds the full path from workDir, so the
            // index stays valid wherever the folder lives.
            pageList.Add(new { img = Path.GetFileName(p), iw, ih });
        }
        var data = new { pages = pageList };
        File.WriteAllText(Path.Combine(workDir, "data.json"),
            JsonSerializer.Serialize(data), new UTF8Encoding(false));

        return PrepResult.Ok;
    }

    // ─────────────────────────────── 数据
    void LoadData(string dataJson)
    {
        // Replaces the list rather than clearing it; entries keep the order of the JSON array.
        pages = new();
        using var doc = JsonDocument.Parse(File.ReadAllText(dataJson));
        foreach (var p in doc.RootElement.GetProperty("pages").EnumerateArray())
        {
            pages.Add(new Page
            {
                Img = Path.Combine(workDir, "pages", p.GetProperty("img").GetString()!),
                Iw = p.GetProperty("iw").GetInt32(),
                Ih = p.GetProperty("ih").GetInt32()
            });
        }
    }

    /// <summary>
    /// Same JSON shape as PrepNative writes, so after a page deletion the index matches the PNGs
    /// that remain.
    /// </summary>
    void SaveData()
    {
        var data = new
        {
            pages = pages.Select(p => new { img = Path.GetFileName(p.Img), iw = p.Iw, ih = p.Ih }).ToList()
        };
        File.WriteAllText(Path.Combine(workDir, "data.json"),
            JsonSerializer.Serialize(data), new UTF8Encoding(false));
    }

    string RegionsPath => Path.Combine(workDir, "regions.json");

    void SaveRegions()
    {
        // Nothing is written before a PDF has been opened and workDir set.
        if (workDir == "") return;
        var list = regions.Select(r => new { pg = r.Page, x = r.X, y = r.Y, w = r.W, h = r.H, text = r.Text }).ToList();
        File.WriteAllText(RegionsPath, JsonSerializer.Serialize(new { regions = list }), new UTF8Encoding(false));
    }

    void LoadRegions()
    {
        regions.Clear();
        if (!File.Exists(RegionsPath)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(RegionsPath));
            foreach (var r in doc.RootElement.GetProperty("regions").EnumerateArray())
            {
                int pg = r.GetProperty("pg").GetInt32();
                // Regions pointing past the loaded page count are dropped silently.
                if (pg < 0 || pg >= pages.Count) continue;
                regions.Add(new Region
                {
                    Page = pg,
                    X = r.GetProperty("x").GetInt32(),
                    Y = r.GetProperty("y").GetInt32(),
                    W = r.GetProperty("w").GetInt32(),
                    H = r.GetProperty("h").GetInt32(),
                    Text = r.GetProperty("text").GetString() ?? ""
                });
            }
        }
        catch { /* regions文件损坏就忽略 */ }
    }

    // 图片像素 ↔ 视图坐标（图按 Zoom 模式等比居中）
    (float s, float ox, float oy) ViewMap()
    {
        var p = pages[cur];
        float s = Math.Min((float)pic.Width / p.Iw, (float)pic.Height / p.Ih);
        // Zoom mode scales by the smaller ratio and centres the image; for a 900x600 box and a
        // 1240x1754 page, s = 600/1754 ≈ 0.342, the image is about 424 px wide and ox ≈ 238, oy =
        // 0.
        float ox = (pic.Width - p.Iw * s) / 2;
        float oy = (pic.Height - p.Ih * s) / 2;
        return (s, ox, oy);
    }
    PointF ToImage(Point p)
    {
        var (s, ox, oy) = ViewMap();
        var p0 = pages[cur];
        // Clamping keeps drags that leave the image inside its bounds, so region rectangles never
        // extend past the page and the crop in RunRegionOcr stays within the bitmap.
        var x = Math.Clamp((p.X - ox) / s, 0, p0.Iw);
        var y = Math.Clamp((p.Y - oy) / s, 0, p0.Ih);
        return new PointF(x, y);
    }
    RectangleF ToView(Rectangle r)
    {
        var (s, ox, oy) = ViewMap();
        return new RectangleF(ox + r.X * s, oy + r.Y * s, r.Width * s, r.Height * s);
    }

    /// <summary>
    /// Accepts corners from any drag direction; coordinates are truncated to whole image pixels.
    /// </summary>
    static Rectangle Normalize(PointF a, PointF b) =>
        Rectangle.FromLTRB((int)Math.Min(a.X, b.X), (int)Math.Min(a.Y, b.Y),
                           (int)Math.Max(a.X, b.X), (int)Math.Max(a.Y, b.Y));

    Region? RegionAt(PointF imgPt)
    {
        // Searching from the end returns the most recently added region when regions overlap, the
        // one drawn last and therefore on top.
        for (int i = regions.Count - 1; i >= 0; i--)
        {
            var r = regions[i];
            if (r.Page == cur && imgPt.X >= r.X && imgPt.X < r.X + r.W
                              && imgPt.Y >= r.Y && imgPt.Y < r.Y + r.H)
                return r;
        }
        return null;
    }

    async void PicMouseDown(object? sender, MouseEventArgs e)
    {
        if (cur < 0) return;
        var imgPt = ToImage(e.Location);

        // A right click selects the region under the cursor and OCRs it; a left click starts a
        // drag.
        if (e.Button == MouseButtons.Right)
        {
            var hit = RegionAt(imgPt);
            if (hit != null) { SelectRegion(hit); await RunRegionOcr(hit); }
            else lblStatus.Text = "先在页面上拖框圈出区域，再在框内右键识别。";
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        dragging = true;
        dragStartImg = imgPt;
        dragRectImg = Rectangle.Empty;
    }

    void PicMouseMove(object? sender, MouseEventArgs e)
    {
        if (!dragging || cur < 0) return;
        // The draft rectangle is recomputed from the fixed start point on every move and repainted
        // as an orange outline.
        dragRectImg = Normalize(dragStartImg, ToImage(e.Location));
        pic.Invalidate();
    }

    void PicMouseUp(object? sender, MouseEventArgs e)
    {
        if (!dragging || e.Button != MouseButtons.Left || cur < 0) return;
        dragging = false;
        var r = dragRectImg;
        dragRectImg = Rectangle.Empty;

        // 极小拉动 → 当点击：命中已有框就选中，否则啥也不做
        var (s, _, _) = ViewMap();
        if (r.Width * s < 4 || r.Height * s < 4)
        {
            SelectRegion(RegionAt(ToImage(e.Location)));
            pic.Invalidate();
            return;
        }

        // A second minimum in image pixels: at s = 2 a 5x5 rectangle is 10 view pixels and passes
        // the click test, but is still discarded here.
        if (r.Width < 8 || r.Height < 8) { pic.Invalidate(); return; }

        // A new region starts with empty text and is saved and selected at once.
        var reg = new Region { Page = cur, X = r.X, Y = r.Y, W = r.Width, H = r.Height, Text = "" };
        regions.Add(reg);
        SaveRegions();
        SelectRegion(reg);
        pic.Invalidate();
        UpdateStatus();
    }

    void PicPaint(object? sender, PaintEventArgs e)
    {
        if (cur < 0 || pic.Image is null) return;
        using var pen = new Pen(Color.DodgerBlue, 1.5f);
        using var selPen = new Pen(Color.Red, 2.5f);
        using var draftPen = new Pen(Color.Orange, 1.5f);

        // n counts the current page's regions in list order, the same numbering SelectRegion uses
        // for its "框" label.
        int n = 0;
        foreach (var r in regions)
        {
            if (r.Page != cur) continue;
            n++;
            var rect = ToView(new Rectangle(r.X, r.Y, r.W, r.H));
            e.Graphics.DrawRectangle(r == selRegion ? selPen : pen, rect.X, rect.Y, rect.Width, rect.Height);
            e.Graphics.DrawString(n.ToString(), Font, Brushes.DodgerBlue, rect.X + 2, rect.Y + 2);
        }
        if (dragging && dragRectImg != Rectangle.Empty)
        {
            var rect = ToView(dragRectImg);
            e.Graphics.DrawRectangle(draftPen, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }

    // ─────────────────────────────── 框选中/文本
    void SelectRegion(Region? r)
    {
        selRegion = r;
        loadingRegionText = true;
        if (r is null)
        {
            lblRegion.Text = "（未选中框）";
            txtRegion.Text = "";
            txtRegion.Enabled = false;
        }
        else
        {
            // 1-based position among regions of the same page in list order, so deleting an
            // earlier region renumbers the later ones.
            int idx = regions.Where(x => x.Page == r.Page).ToList().IndexOf(r) + 1;
            lblRegion.Text = $"第{r.Page + 1}页 · 框{idx}（{r.Text.Length}字）";
            txtRegion.Text = r.Text;
            txtRegion.Enabled = true;
        }
        loadingRegionText = false;
        pic.Invalidate();
    }

    void DeleteSelectedRegion()
    {
        // Deleting renumbers the remaining boxes of that page; the file and the text box are
        // updated before the status.
        if (selRegion is null) return;
        regions.Remove(selRegion);
        SaveRegions();
        SelectRegion(null);
        UpdateStatus();
    }

    // ─────────────────────────────── 删除本页 / 导出页面 / 保存
    // 操作副本 work.pdf：任何改动（删页）都只落在副本上，原PDF文件永不动。
    // 保存文件导出的是"当前状态"——改动过就是处理后，没改动就是原文件。
    static string QpdfPath => Path.Combine(AppContext.BaseDirectory, "tools", "qpdf", "qpdf.exe");

    /// <summary>
    /// Prep normally creates work.pdf; otherwise it is copied from decrypted.pdf when present, else
    /// from the original, and the original itself is never written.
    /// </summary>
    string? EnsureWorkPdf()
    {
        var work = Path.Combine(workDir, "work.pdf");
        if (File.Exists(work)) return work;
        var src = Path.Combine(workDir, "decrypted.pdf");
        var from = File.Exists(src) ? src : pdfPath;
        try { File.Copy(from, work); return work; }
        catch { return null; }
    }

    async Task DeleteCurrentPage()
    {
        if (cur < 0) return;
        // Deleting a page shifts page indices and removes PNGs that an OCR in progress may still
        // be reading.
        if (ocrBusy) { lblStatus.Text = "正在识别框，等识别完再删页。"; return; }
        if (pages.Count <= 1) { lblStatus.Text = "只剩一页，不删。"; return; }

        int n = cur + 1;
        var ok = MessageBox.Show(
            $"确定删除第{n}页？该页的框与校对文字一起删，后面的页码顺移。\r\n" +
            "原PDF文件不动，点「重新处理」可恢复。",
            "删除本页", MessageBoxButtons.OKCancel);
        if (ok != DialogResult.OK) return;

        var work = EnsureWorkPdf();
        if (work == null || !File.Exists(QpdfPath)) { MessageBox.Show("工作副本不可用，删页未执行。"); return; }

        int total = pages.Count;
        var tmp = Path.Combine(workDir, "work-new.pdf");
        var args = new List<string> { work, "--pages" };
        // Builds the qpdf selection of pages to keep: with 5 pages and n = 3 this gives "work
        // --pages work 1-2 work 4-z -- tmp"; n = 1 keeps only "2-z", n = 5 only "1-4", and n = 2
        // writes the first range as "1".
        if (n > 1) { args.Add(work); args.Add(n - 1 == 1 ? "1" : $"1-{n - 1}"); }
        if (n < total) { args.Add(work); args.Add($"{n + 1}-z"); }
        args.Add("--"); args.Add(tmp);

        lblStatus.Text = $"正在删除第{n}页...";
        var r = await Task.Run(() => RunTool(QpdfPath, args.ToArray()));
        if (r.Code != 0 || !File.Exists(tmp))
        { MessageBox.Show("删页失败：" + r.Err.Trim()); UpdateStatus(); return; }

        // work.pdf is replaced only after qpdf succeeded, so a failed deletion leaves it
        // unchanged.
        File.Move(tmp, work, true);

        // data.json 是 pages/ 下真实PNG的索引——删页必须同步删PNG+条目
        var pngToDrop = pages[cur].Img;
        pages.RemoveAt(cur);
        try { File.Delete(pngToDrop); } catch { }
        SaveData();
        // cur still holds the deleted index here: that page's regions are removed and later ones
        // move down by one before ShowPage changes cur.
        regions.RemoveAll(x => x.Page == cur);
        foreach (var reg in regions) if (reg.Page > cur) reg.Page--;
        SaveRegions();
        // Math.Min keeps the index valid when the last page was deleted.
        ShowPage(Math.Min(cur, pages.Count - 1));
        lblStatus.Text = $"已删除第{n}页（原文件未动）。";
    }

    async Task ExportPages()
    {
        if (cur < 0) return;
        var work = EnsureWorkPdf();
        if (work == null || !File.Exists(QpdfPath)) { MessageBox.Show("工作副本不可用，导出未执行。"); return; }

        int f, t;
        using (var dlg = new PageRangeDialog(cur + 1, pages.Count))
        {
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // The dialog's FromPage and ToPage are used directly as 1-based qpdf page numbers.
            f = dlg.FromPage; t = dlg.ToPage;
        }
        using var save = new SaveFileDialog
        {
            Filter = "PDF文件|*.pdf",
            FileName = $"{Path.GetFileNameWithoutExtension(pdfPath)}-第{f}-{t}页.pdf"
        };
        if (save.ShowDialog() != DialogResult.OK) return;

        // A single page is passed as one number rather than a range.
        var range = f == t ? f.ToString() : $"{f}-{t}";
        var r = await Task.Run(() => RunTool(QpdfPath, work, "--pages", work, range, "--", save.FileName));
        if (r.Code != 0 || !File.Exists(save.FileName))
        { MessageBox.Show("导出失败：" + r.Err.Trim()); return; }
        lblStatus.Text = $"已导出第{f}-{t}页：{save.FileName}";
    }

    void SavePdfFile()
    {
        if (cur < 0) return;
        var work = EnsureWorkPdf();
        if (work == null) { MessageBox.Show("工作副本不可用，保存未执行。"); return; }
        using var save = new SaveFileDialog
        {
            Filter = "PDF文件|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(pdfPath) + "-处理后.pdf",
            InitialDirectory = Path.GetDirectoryName(pdfPath)
        };
        if (save.ShowDialog() != DialogResult.OK) return;
        // Copies work.pdf as it stands, with any page deletions, overwriting the chosen file.
        try { File.Copy(work, save.FileName, true); }
        catch (Exception e) { MessageBox.Show("保存失败：" + e.Message); return; }
        lblStatus.Text = "已保存：" + save.FileName;
    }

    // ─────────────────────────────── OCR
    async Task RunRegionOcr(Region r)
    {
        if (ocrBusy) return; // 正在识别时挡掉别的右键，防并发写 crop.png
        var tools = Path.Combine(AppContext.BaseDirectory, "tools");
        var tesseractExe = Path.Combine(tools, "tesseract", "tesseract.exe");
        var tessdata = Path.Combine(tools, "tessdata");
        if (!File.Exists(tesseractExe)) { MessageBox.Show("缺少工具文件：" + tesseractExe); return; }

        ocrBusy = true;
        try
        {
            lblStatus.Text = "正在识别选中框...";

            // The page is taken before the await, so the work runs on the entry that was current
            // when OCR started.
            var page = pages[r.Page];
            var text = await Task.Run(() =>
            {
                using var img = new Bitmap(page.Img);
                var rect = new Rectangle(r.X, r.Y, r.W, r.H);
                using var crop = img.Clone(rect, img.PixelFormat);
                var cropPath = Path.Combine(workDir, "crop.png");
                crop.Save(cropPath, ImageFormat.Png);

                // tesseract prints its text to standard output with the Simplified Chinese plus
                // English models from the bundled tessdata; --psm 6 treats the crop as one uniform
                // block of text.
                var ocr = RunTool(tesseractExe, cropPath, "stdout",
                                  "--tessdata-dir", tessdata, "-l", "chi_sim+eng", "--psm", "6");
                return ocr.Code == 0 ? ocr.Out : null;
            });

            if (text is null) { MessageBox.Show("识别失败：引擎出错。"); return; }

            // Removes the form feed tesseract ends its page output with, trims, then normalises
            // line ends to CRLF for the text box; "a\nb\n\f" becomes "a\r\nb".
            r.Text = text.Replace("\u000C", "").Trim().Replace("\r\n", "\n").Replace("\n", "\r\n");
            SaveRegions();
        }
        catch (Exception ex) { MessageBox.Show("识别失败：" + ex.Message); return; }
        finally { ocrBusy = false; }
        // SelectRegion reloads the text box with the write-back suppressed, so the OCR text is not
        // saved a second time.
        SelectRegion(r);
        UpdateStatus();
    }

    // ─────────────────────────────── 工具
    static (int Code, string Out, string Err) RunTool(string exe, params string[] args)
    {
        // Each argument is added through ArgumentList, so paths with spaces need no manual
        // quoting.
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before WaitForExit, so a full stderr or stdout pipe
        // cannot stall the child process.
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return (p.ExitCode, o.Result, e.Result);
    }

    // ─────────────────────────────── 显示
    void ShowPage(int i)
    {
        cur = i;
        selRegion = null;
        // Loading the bytes into memory leaves the PNG file free, so DeleteCurrentPage can delete
        // it; the stream stays open because the Bitmap keeps reading from it.
        var ms = new MemoryStream(File.ReadAllBytes(pages[i].Img));
        // The previous image is disposed before being replaced, releasing its memory.
        pic.Image?.Dispose();
        pic.Image = new Bitmap(ms);
        lblPage.Text = $"第{i + 1}/{pages.Count}页";
        SelectRegion(null);
        UpdateStatus();
    }

    void UpdateStatus()
    {
        if (cur < 0) { lblStatus.Text = "就绪"; return; }
        int n = regions.Count(r => r.Page == cur);
        // The drag-and-right-click hint is shown only while the current page has no regions.
        var ins = n == 0 ? " | 在页面上拖框圈出区域，框内右键识别" : "";
        lblStatus.Text = $"{Path.GetFileName(pdfPath)} | 本页框 {n} | 全文框 {regions.Count}{ins}"
                         + (note == "" ? "" : " | " + note);
    }

    // ─────────────────────────────── 导出
    void Export()
    {
        if (pages.Count == 0) return;
        if (regions.Count == 0) { lblStatus.Text = "还没有框，先框选并识别。"; return; }

        using var save = new SaveFileDialog
        {
            Filter = "文本文件|*.txt",
            FileName = Path.GetFileNameWithoutExtension(pdfPath) + "-校对.txt"
        };
        if (save.ShowDialog() != DialogResult.OK) return;

        var all = new List<string>();
        // Text is gathered page by page and, within a page, in creation order; blank regions are
        // skipped, blocks are separated by an empty line, and the file is UTF-8 with a byte order
        // mark.
        for (int p = 0; p < pages.Count; p++)
        {
            foreach (var r in regions.Where(x => x.Page == p))
                if (r.Text.Trim() != "") all.Add(r.Text.Trim());
        }
        File.WriteAllText(save.FileName, string.Join("\r\n\r\n", all), new UTF8Encoding(true));
        lblStatus.Text = "已导出：" + save.FileName;
    }
}
