/*
 * Lets the user open a PDF, renders it once into page PNGs in a per-user work folder, and shows
 * one page at a time so the user can drag boxes on it in image-pixel coordinates. Right-clicking
 * inside a box crops that area from the page image and passes it to tesseract. The recognized text
 * is stored on the box, and the user can edit it in the side text box. The boxes are rewritten to
 * regions.json after every add, delete, edit or recognition, and data.json lists the page images
 * and their sizes so that reopening the same file skips rendering. The fields for page, selection,
 * drag and busy state are shared by the mouse handlers, painting and the status line; cur stays -1
 * until a page is shown. Export joins the non-empty box texts, page by page, into one text file.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;

namespace PiPdf;

// piPDF 主界面：源文件独立 + 框=事实源
//   打开一个 PDF → 《前处理》渲染（首次）→ 显示页图
//   框选一个区域 → 右键 = tesseract 只识别这一块（从页图裁出选中块）
//   切页等多次识别 = 每次 tesseract 只识别选中块；文本框可改
//   框数据存「用户家目录 \ piPDF」（软件目录只读，绝不往软件目录写数据）
sealed class MainForm : Form
{
    /// <summary>
    /// Locked means the file is encrypted and an empty password could not decrypt it; Failed means
    /// pdftoppm returned an error or produced no page images.
    /// </summary>
    enum PrepResult { Ok, Locked, Failed }

    // ---------- 控件 ----------
    readonly Button btnOpen = new() { Text = "打开PDF", AutoSize = true };
    readonly Button btnReprep = new() { Text = "重新处理", AutoSize = true };
    readonly Button btnPrev = new() { Text = "上一页", AutoSize = true };
    readonly Button btnNext = new() { Text = "下一页", AutoSize = true };
    readonly Label lblPage = new() { Text = "未打开", AutoSize = true, Padding = new Padding(6, 8, 0, 0) };
    readonly Button btnDelRegion = new() { Text = "删除框", AutoSize = true };
    readonly Button btnExport = new() { Text = "导出校对文本", AutoSize = true };
    readonly PictureBox pic = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    readonly Label lblRegion = new() { Dock = DockStyle.Top, Height = 30, Font = new Font("Microsoft YaHei UI", 10f), Text = "（未选中框）" };
    readonly TextBox txtRegion = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Microsoft YaHei UI", 11f), Enabled = false };
    readonly StatusStrip status = new();
    readonly ToolStripStatusLabel lblStatus = new() { Text = "就绪" };

    // ---------- 状态 ----------
    List<Page> pages = new();
    /// <summary>
    /// Holds the boxes of every page in creation order, and that order sets each box's number on
    /// its page, which box wins a hit test and the order within a page on export.
    /// </summary>
    readonly List<Region> regions = new();
    /// <summary>
    /// The box whose text fills txtRegion; null means nothing is selected, and the text box is then
    /// disabled.
    /// </summary>
    Region? selRegion;
    /// <summary>
    /// Index into pages of the page on screen, or -1 before any PDF is loaded; handlers check it
    /// before calling ViewMap, which indexes pages with it.
    /// </summary>
    int cur = -1;
    string pdfPath = "";
    /// <summary>
    /// Stays an empty string until a PDF is opened, and SaveRegions uses that to skip writing.
    /// </summary>
    string workDir = "";   // = 用户家目录 \ piPDF \ work \ <文件名-路径指纹>（源文件独立，每份源文件1个）
    /// <summary>
    /// Extra text appended to the status line; PrepNative sets it when a decrypted copy was or was
    /// not saved, and OpenPdf clears it on every open.
    /// </summary>
    string note = "";
    /// <summary>
    /// Set while SelectRegion fills txtRegion, so the TextChanged handler does not copy that text
    /// back into the box and rewrite regions.json.
    /// </summary>
    bool loadingRegionText;
    /// <summary>
    /// Makes RunRegionOcr ignore a right-click that arrives while a tesseract run is still in
    /// progress.
    /// </summary>
    bool ocrBusy;
    /// <summary>
    /// True only between a left press and its release on the picture.
    /// </summary>
    bool dragging;
    /// <summary>
    /// Press point of the current drag, in page-image pixels.
    /// </summary>
    PointF dragStartImg;
    /// <summary>
    /// Normalized rectangle of the current drag in image pixels; it stays empty until the mouse
    /// moves.
    /// </summary>
    Rectangle dragRectImg;

    /// <summary>
    /// A path set before the form appears; the Shown handler opens it once the window is visible.
    /// </summary>
    public string? LoadedPdf;

    public MainForm()
    {
        Text = "piPDF";
        Width = 1500; Height = 950;
        Font = new Font("Microsoft YaHei UI", 10f);
        AllowDrop = true;

        var topPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(6, 6, 0, 0) };
        topPanel.Controls.AddRange(new Control[] { btnOpen, btnReprep, btnPrev, btnNext, lblPage, btnDelRegion, btnExport });

        var rightPanel = new Panel { Dock = DockStyle.Fill };
        rightPanel.Controls.Add(txtRegion);
        rightPanel.Controls.Add(lblRegion);

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 900 };
        split.Panel1.Controls.Add(pic);
        split.Panel2.Controls.Add(rightPanel);

        status.Items.Add(lblStatus);
        Controls.Add(split);
        Controls.Add(topPanel);
        Controls.Add(status);

        pic.Paint += PicPaint;
        pic.MouseDown += PicMouseDown;
        pic.MouseMove += PicMouseMove;
        pic.MouseUp += PicMouseUp;

        btnOpen.Click += async (_, _) => await PickAndOpen();
        // Reprocessing reopens the same file with force, which deletes data.json and regions.json,
        // so every box and its text is lost and the pages are rendered again.
        btnReprep.Click += async (_, _) => { if (pdfPath != "") await OpenPdf(pdfPath, true); };
        btnPrev.Click += (_, _) => { if (cur > 0) ShowPage(cur - 1); };
        // The cur >= 0 check keeps Next inactive before any file is loaded.
        btnNext.Click += (_, _) => { if (cur >= 0 && cur < pages.Count - 1) ShowPage(cur + 1); };
        btnDelRegion.Click += (_, _) => DeleteSelectedRegion();
        btnExport.Click += (_, _) => Export();
        // Every keystroke in the text box rewrites the whole of regions.json.
        txtRegion.TextChanged += (_, _) =>
        {
            if (loadingRegionText || selRegion == null) return;
            selRegion.Text = txtRegion.Text;
            SaveRegions();
        };

        DragEnter += (_, e) =>
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
        };
        DragDrop += async (_, e) =>
        {
            // Only the first dropped file is used, and only if its name ends in .pdf with case
            // ignored; any other drop does nothing.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0
                && files[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                await OpenPdf(files[0], false);
            }
        };

        Shown += async (_, _) =>
        {
            if (LoadedPdf != null) await OpenPdf(LoadedPdf, false);
        };
    }

    // ---------- 打开PDF + 前处理 ----------
    async Task PickAndOpen()
    {
        using var dlg = new OpenFileDialog { Filter = "PDF文件|*.pdf" };
        if (dlg.ShowDialog() == DialogResult.OK) await OpenPdf(dlg.FileName, false);
    }

    /// <summary>
    /// If preparation fails, pdfPath, workDir and note are restored from prev, and pages and
    /// regions have not been replaced yet, so the document already open stays usable.
    /// </summary>
    async Task OpenPdf(string path, bool force)
    {
        var prev = (pdfPath, workDir, note);
        pdfPath = path;
        // 源文件独立：每份源文件一个唯一的工作目录
        //   = 文件名（去扩展名） + 路径算出来的短指纹（路径 MD5 的前8位）
        var pathKey = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(path))).Substring(0, 8);
        var nameKey = Path.GetFileNameWithoutExtension(path) + "-" + pathKey;
        // 工作目录放在 当前用户的家目录 \ piPDF（按用户隔离，不写软件目录）
        workDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "piPDF", "work", nameKey);

        Directory.CreateDirectory(workDir);
        var dataJson = Path.Combine(workDir, "data.json");

        note = "";
        // RegionsPath is built from the workDir just set, so forcing deletes only this document's
        // files.
        if (force)
        {
            if (File.Exists(dataJson)) File.Delete(dataJson);
            if (File.Exists(RegionsPath)) File.Delete(RegionsPath);
        }

        // The presence of data.json marks rendering as done; a folder that has page images but no
        // data.json is rendered again.
        if (!File.Exists(dataJson))
        {
            if (!await RunPrep(path)) { (pdfPath, workDir, note) = prev; return; }
        }

        LoadData(dataJson);
        LoadRegions();
        selRegion = null;
        if (pages.Count > 0) ShowPage(0);
        UpdateStatus();
    }

    // 《前处理》的渲染部分：qpdf检查/解密 + pdftoppm渲染（整份PDF压成页图）
    async Task<bool> RunPrep(string path)
    {
        lblStatus.Text = "正在准备（解密检查/渲染）...";
        var tools = Path.Combine(AppContext.BaseDirectory, "tools");
        var qpdf = Path.Combine(tools, "qpdf", "qpdf.exe");
        var pdftoppm = Path.Combine(tools, "poppler", "pdftoppm.exe");
        // Both tools must exist; a missing one is reported by its path and preparation stops.
        foreach (var f in new[] { qpdf, pdftoppm })
        {
            if (!File.Exists(f)) { MessageBox.Show("缺少工具文件：" + f); return false; }
        }

        try
        {
            // PrepNative runs on a pool thread so the window stays responsive; the note it writes
            // there is read by UpdateStatus on the UI thread after the await.
            var result = await Task.Run(() => PrepNative(path, qpdf, pdftoppm));
            if (result == PrepResult.Locked)
            {
                MessageBox.Show("这个PDF加密且空口令打不开，需要口令。按既定口径：不破解，停在这里。", "加密待口令");
                lblStatus.Text = "加密待口令，未处理。";
                return false;
            }
            if (result == PrepResult.Failed)
            {
                MessageBox.Show("处理失败。请确认PDF文件完好、工具文件齐全。");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("处理失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs qpdf and then pdftoppm synchronously, waiting for each, then writes data.json listing
    /// every page image with its pixel size.
    /// </summary>
    PrepResult PrepNative(string pdf, string qpdf, string pdftoppm)
    {
        var pgDir = Path.Combine(workDir, "pages");
        Directory.CreateDirectory(pgDir);

        var renderPdf = pdf; // 渲染用的那份：原文件没加密就是原文件，加密且空口令可解就是解密版

        // 第一步：qpdf 只检查/解密
        var enc = RunTool(qpdf, "--show-encryption", pdf);
        // Any output lacking "not encrypted", including a qpdf error, is treated as encrypted, so
        // decryption is tried and a failure then reports Locked.
        if ((enc.stdout + enc.stderr).Contains("not encrypted", StringComparison.OrdinalIgnoreCase) == false)
        {
            var decrypted = Path.Combine(workDir, "decrypted.pdf");
            // "--password=" passes an empty password; a nonzero exit or a missing output file
            // means the empty password does not open the file.
            var rd = RunTool(qpdf, "--password=", "--decrypt", pdf, decrypted);
            if (rd.code != 0 || !File.Exists(decrypted)) return PrepResult.Locked;

            // 复制到原文件同目录，原名+"-decrypted"后缀
            var savePath = Path.Combine(Path.GetDirectoryName(pdf)!, Path.GetFileNameWithoutExtension(pdf) + "-decrypted.pdf");
            try { File.Copy(decrypted, savePath, overwrite: true); note = "原文件加密、空口令可解，已存解密版在其原文件夹。"; }
            catch { note = "原文件加密、空口令可解，解密版未能存入其原文件夹。"; }
            renderPdf = decrypted;
        }

        // 第二步：整份PDF压成图（pdftoppm -png -r 150）
        var r1 = RunTool(pdftoppm, "-png", "-r", "150", renderPdf, Path.Combine(pgDir, "p"));
        if (r1.code != 0) return PrepResult.Failed;

        // 读页清单
        var imgs = Directory.GetFiles(pgDir, "*.png").OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (imgs.Count == 0) return PrepResult.Failed;

        // 结果写 data.json（宽高取自 PNG 头）
        var pages = new List<object>();
        foreach (var f in imgs)
        {
            using var fs = File.OpenRead(f);
            // A PNG begins with an 8-byte signature followed by the IHDR chunk's length and type,
            // so width and height are the big-endian 32-bit integers at bytes 16 and 20.
            var header = new byte[24];
            fs.ReadExactly(header);
            var iw = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16, 4));
            var ih = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20, 4));
            pages.Add(new { img = Path.GetFileName(f), iw, ih });
        }

        // Produces {"pages":[{"img","iw","ih"},...]}, and LoadData reads it back by exactly these
        // property names.
        var json = JsonSerializer.Serialize(new { pages });
        File.WriteAllText(Path.Combine(workDir, "data.json"), json, new UTF8Encoding(false));

        return PrepResult.Ok;
    }

    /// <summary>
    /// Replaces pages entirely; the stored names are joined to the current workDir, so workDir must
    /// already point at this document.
    /// </summary>
    void LoadData(string dataJson)
    {
        pages = new List<Page>();
        using var doc = JsonDocument.Parse(File.ReadAllText(dataJson));
        foreach (var p in doc.RootElement.GetProperty("pages").EnumerateArray())
        {
            pages.Add(new Page
            {
                Img = Path.Combine(workDir, "pages", p.GetProperty("img").GetString()!),
                Iw = p.GetProperty("iw").GetInt32(),
                Ih = p.GetProperty("ih").GetInt32(),
            });
        }
    }

    // ---------- 框存取（页pg / x / y / w / h 图像像素 / text） ----------
    string RegionsPath => Path.Combine(workDir, "regions.json");

    /// <summary>
    /// Rewrites the whole file with every box on every page; does nothing before a PDF is opened.
    /// </summary>
    void SaveRegions()
    {
        if (workDir == "") return;
        var list = regions.Select(r => new { pg = r.Page, x = r.X, y = r.Y, w = r.W, h = r.H, text = r.Text }).ToList();
        File.WriteAllText(RegionsPath, JsonSerializer.Serialize(new { regions = list }), new UTF8Encoding(false));
    }

    /// <summary>
    /// Must run after LoadData, because boxes whose page falls outside the loaded pages are
    /// dropped; a parse error or missing property ends the load, keeping the boxes read so far.
    /// </summary>
    void LoadRegions()
    {
        regions.Clear();
        if (!File.Exists(RegionsPath)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(RegionsPath));
            if (doc.RootElement.TryGetProperty("regions", out var arr))
            {
                foreach (var e in arr.EnumerateArray())
                {
                    var pg = e.GetProperty("pg").GetInt32();
                    if (pg < 0 || pg >= pages.Count) continue;

                    regions.Add(new Region
                    {
                        Page = pg,
                        X = e.GetProperty("x").GetInt32(),
                        Y = e.GetProperty("y").GetInt32(),
                        W = e.GetProperty("w").GetInt32(),
                        H = e.GetProperty("h").GetInt32(),
                        Text = e.GetProperty("text").GetString() ?? "",
                    });
                }
            }
        }
        catch { }
    }

    // ---------- 坐标换算（页图 <-> 控件坐标） ----------
    (float sc, float ox, float oy) ViewMap()
    {
        // Mirrors PictureBox Zoom mode, fitting the whole page and centering it. Example: a
        // 1275x1650 page in a 900x800 box gives sc = min(0.706, 0.485) = 0.485, a drawn width of
        // about 618, ox ≈ 141 and oy = 0.
        var p = pages[cur];
        var sc = Math.Min((float)pic.Width / p.Iw, (float)pic.Height / p.Ih);
        var ox = (pic.Width - p.Iw * sc) / 2f;
        var oy = (pic.Height - p.Ih * sc) / 2f;
        return (sc, ox, oy);
    }

    PointF ToImage(Point p)
    {
        var (sc, ox, oy) = ViewMap();
        var p0 = pages[cur];
        // Points in the margins are clamped to the page, so a drag that starts outside still gives
        // an in-page rectangle; the upper bound is Iw, one past the last pixel column.
        var x = Math.Clamp((p.X - ox) / sc, 0, p0.Iw);
        var y = Math.Clamp((p.Y - oy) / sc, 0, p0.Ih);
        return new PointF(x, y);
    }

    RectangleF ToView(Rectangle r)
    {
        var (sc, ox, oy) = ViewMap();
        // The inverse of ToImage, used to draw boxes stored in image pixels onto the control.
        return new RectangleF(ox + r.X * sc, oy + r.Y * sc, r.Width * sc, r.Height * sc);
    }

    /// <summary>
    /// Accepts the corners in any order; the casts truncate toward zero, so fractional pixels are
    /// dropped.
    /// </summary>
    static Rectangle Normalize(PointF a, PointF b) => Rectangle.FromLTRB(
        (int)Math.Min(a.X, b.X), (int)Math.Min(a.Y, b.Y), (int)Math.Max(a.X, b.X), (int)Math.Max(a.Y, b.Y));

    Region? RegionAt(PointF imgPt)
    {
        // Searches from the newest box, so where boxes overlap, the last one created wins; the
        // right and bottom edges are exclusive.
        for (var i = regions.Count - 1; i >= 0; i--)
        {
            var r = regions[i];
            if (r.Page != cur) continue;
            if (imgPt.X >= r.X && imgPt.X < r.X + r.W && imgPt.Y >= r.Y && imgPt.Y < r.Y + r.H) return r;
        }
        return null;
    }

    // ---------- 框选 / 右键识别 ----------
    async void PicMouseDown(object? sender, MouseEventArgs e)
    {
        if (cur < 0) return;
        var imgPt = ToImage(e.Location);

        // A right-click never starts a drag; it only selects and recognizes the box under the
        // cursor.
        if (e.Button == MouseButtons.Right)
        {
            var r = RegionAt(imgPt); // 要求先框，再在框内右键
            if (r != null)
            {
                SelectRegion(r);
                await RunRegionOcr(r);
            }
            else
            {
                lblStatus.Text = "先在页面上拖框圈出区域，再在框内右键识别。";
            }
            return;
        }

        if (e.Button == MouseButtons.Left)
        {
            dragging = true;
            dragStartImg = imgPt;
            dragRectImg = Rectangle.Empty;
        }
    }

    void PicMouseMove(object? sender, MouseEventArgs e)
    {
        if (!dragging || cur < 0) return;
        dragRectImg = Normalize(dragStartImg, ToImage(e.Location));
        pic.Invalidate();
    }

    void PicMouseUp(object? sender, MouseEventArgs e)
    {
        if (!dragging || e.Button != MouseButtons.Left || cur < 0) return;
        dragging = false;

        var r = dragRectImg;
        dragRectImg = Rectangle.Empty;

        var (sc, _, _) = ViewMap();
        // A drag under 4 screen pixels either way counts as a click, which selects the box under
        // the release point, or clears the selection if there is none.
        if (r.Width * sc < 4 || r.Height * sc < 4)
        {
            var hit = RegionAt(ToImage(e.Location));
            SelectRegion(hit);
            pic.Invalidate();
            return;
        }
        // Boxes also need at least 8 image pixels each way. At sc = 2, a 10-pixel screen drag
        // spans only 5 image pixels, so it passes the click test but is discarded here.
        if (r.Width < 8 || r.Height < 8)
        {
            pic.Invalidate();
            return;
        }

        // A new box starts with empty text and is saved immediately, before any recognition.
        var reg = new Region { Page = cur, X = r.X, Y = r.Y, W = r.Width, H = r.Height, Text = "" };
        regions.Add(reg);
        SaveRegions();
        SelectRegion(reg);
        pic.Invalidate();
        UpdateStatus();
    }

    // ---------- 绘制：只画框（框=事实源） ----------
    void PicPaint(object? sender, PaintEventArgs e)
    {
        if (cur < 0 || pic.Image == null) return;

        using var penG = new Pen(Color.DodgerBlue, 1.5f);
        using var penSel = new Pen(Color.Red, 2.5f);
        using var penDrag = new Pen(Color.Orange, 1.5f);

        // Boxes are numbered by their order in regions among this page's boxes, the same way
        // SelectRegion numbers its label.
        var idx = 0;
        foreach (var r in regions)
        {
            if (r.Page != cur) continue;
            idx++;
            var vr = ToView(new Rectangle(r.X, r.Y, r.W, r.H));
            e.Graphics.DrawRectangle(r == selRegion ? penSel : penG, vr.X, vr.Y, vr.Width, vr.Height);
            e.Graphics.DrawString(idx.ToString(), Font, Brushes.DodgerBlue, vr.X + 2, vr.Y + 2);
        }

        if (dragging && dragRectImg != Rectangle.Empty)
        {
            var vr = ToView(dragRectImg);
            e.Graphics.DrawRectangle(penDrag, vr.X, vr.Y, vr.Width, vr.Height);
        }
    }

    // ---------- 选中框 ----------
    void SelectRegion(Region? r)
    {
        selRegion = r;
        loadingRegionText = true;
        if (r == null)
        {
            lblRegion.Text = "（未选中框）";
            txtRegion.Text = "";
            txtRegion.Enabled = false;
        }
        else
        {
            // The 1-based position among this page's boxes, so it matches the number drawn by
            // PicPaint.
            var idx = regions.Where(x => x.Page == r.Page).ToList().IndexOf(r) + 1;
            lblRegion.Text = $"第{r.Page + 1}页 · 框{idx}（{r.Text.Length}字）";
            txtRegion.Text = r.Text;
            txtRegion.Enabled = true;
        }
        loadingRegionText = false;
        pic.Invalidate();
    }

    void DeleteSelectedRegion()
    {
        if (selRegion == null) return;
        // Later boxes on the same page move down one number in both the drawing and the label.
        regions.Remove(selRegion);
        SaveRegions();
        SelectRegion(null);
        UpdateStatus();
    }

    // ---------- 右键识别：只识别选中块（从页图裁出后交给 tesseract CLI） ----------
    //   切页多次识别 = 每次 tesseract 只识别选中块
    async Task RunRegionOcr(Region r)
    {
        if (ocrBusy) return;

        var tools = Path.Combine(AppContext.BaseDirectory, "tools");
        var tesseract = Path.Combine(tools, "tesseract", "tesseract.exe");
        var tessdata = Path.Combine(tools, "tessdata");

        if (!File.Exists(tesseract))
        {
            MessageBox.Show("缺少工具文件：" + tesseract);
            return;
        }

        ocrBusy = true;
        try
        {
            lblStatus.Text = "正在识别选中框...";
            // Uses the box's own page, which need not be the page on screen if the user has moved
            // on.
            var page = pages[r.Page];

            var ocrText = await Task.Run(() =>
            {
                // The page PNG is loaded again for each run, and the box coordinates are pixels of
                // this same image.
                using var bmp = new Bitmap(page.Img);
                var crop = new Rectangle(r.X, r.Y, r.W, r.H);
                using var sub = bmp.Clone(crop, bmp.PixelFormat);
                // The same crop.png is overwritten on every recognition.
                var tmp = Path.Combine(workDir, "crop.png");
                sub.Save(tmp, ImageFormat.Png);

                // "stdout" makes tesseract print the text instead of writing a file; --psm 6
                // treats the crop as one uniform block of text, read with the Simplified Chinese
                // and English models.
                var (code, stdout, _) = RunTool(tesseract, tmp, "stdout", "--tessdata-dir", tessdata, "-l", "chi_sim+eng", "--psm", "6");
                return code == 0 ? stdout : null;
            });

            if (ocrText == null)
            {
                MessageBox.Show("识别失败：引擎出错。");
                return;
            }

            // Strips the page-break form feed, trims, then collapses CRLF to LF before expanding
            // LF to CRLF, so existing CRLF pairs are not doubled in the text box.
            r.Text = ocrText.Replace("\f", "").Trim().Replace("\r\n", "\n").Replace("\n", "\r\n");
            SaveRegions();
        }
        catch (Exception ex)
        {
            MessageBox.Show("识别失败：" + ex.Message);
            return;
        }
        finally
        {
            ocrBusy = false;
        }

        // Reached only on success; reselecting shows the new text and character count, and
        // loadingRegionText keeps this from saving again.
        SelectRegion(r);
        UpdateStatus();
    }

    /// <summary>
    /// Blocks until the tool exits, so callers on the UI path use Task.Run; stdout is decoded as
    /// UTF-8.
    /// </summary>
    static (int code, string stdout, string stderr) RunTool(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both pipes are drained before WaitForExit, so a tool that fills one pipe's buffer cannot
        // stall while the other is being waited on.
        var sout = p.StandardOutput.ReadToEndAsync();
        var serr = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        return (p.ExitCode, sout.Result, serr.Result);
    }

    // ---------- 翻页 ----------
    void ShowPage(int i)
    {
        cur = i;
        selRegion = null;
        // The bitmap is built from an in-memory copy so the PNG file is not held open; GDI+ needs
        // that stream for the bitmap's whole lifetime.
        var ms = new MemoryStream(File.ReadAllBytes(pages[i].Img));
        pic.Image?.Dispose();
        pic.Image = new Bitmap(ms);

        lblPage.Text = $"第{i + 1}/{pages.Count}页";
        // Clears the side panel and disables the text box, since no box is selected on a newly
        // shown page.
        SelectRegion(null);
        UpdateStatus();
    }

    void UpdateStatus()
    {
        if (cur < 0) { lblStatus.Text = "就绪"; return; }
        // Counts this page's boxes; the drawing hint appears only when the page has none.
        var inPage = regions.Count(r => r.Page == cur);
        var hint = inPage == 0 ? " | 在页面上拖框圈出区域，框内右键识别" : "";
        lblStatus.Text = $"{Path.GetFileName(pdfPath)} | 本页框 {inPage} | 全文框 {regions.Count}{hint}" + (note == "" ? "" : " | " + note);
    }

    // ---------- 导出 ----------
    void Export()
    {
        // Does nothing before a document is loaded, and shows a hint instead of a dialog when
        // there are no boxes.
        if (pages.Count == 0) return;
        if (regions.Count == 0)
        {
            lblStatus.Text = "还没有框，先框选并识别。";
            return;
        }

        using var dlg = new SaveFileDialog
        {
            Filter = "文本文件|*.txt",
            FileName = Path.GetFileNameWithoutExtension(pdfPath) + "-校对.txt",
        };

        if (dlg.ShowDialog() != DialogResult.OK) return;

        var parts = new List<string>();
        // Output follows page order, then creation order within each page; whitespace-only texts
        // are skipped, and each block is separated from the next by a blank line.
        for (var p = 0; p < pages.Count; p++)
        {
            var regs = regions.Where(r => r.Page == p).ToList();
            foreach (var r in regs)
            {
                if (r.Text.Trim() != "") parts.Add(r.Text.Trim());
            }
        }
        var merged = string.Join("\r\n\r\n", parts);
        // The file is written as UTF-8 with a byte-order mark.
        File.WriteAllText(dlg.FileName, merged, new UTF8Encoding(true));

        lblStatus.Text = "已导出：" + dlg.FileName;
    }
}
