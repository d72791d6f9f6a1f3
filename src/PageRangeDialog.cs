/*
 * Dialog for choosing a page range between 1 and total, with both ends starting at the current
 * page; its buttons set DialogResult, and the caller reads FromPage and ToPage afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PiPdf;

sealed class PageRangeDialog : Form
{
    private readonly NumericUpDown numFrom;
    private readonly NumericUpDown numTo;

    public int FromPage => (int)numFrom.Value;
    public int ToPage => (int)numTo.Value;

    public PageRangeDialog(int current, int total)
    {
        Text = "导出页面";
        Font = new Font("Microsoft YaHei UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(280, 130);

        var lblFrom = new Label { Text = "起始页", Location = new Point(20, 18), AutoSize = true };
        // Value must already lie between 1 and total, because NumericUpDown throws when Value is
        // outside Minimum and Maximum.
        numFrom = new NumericUpDown { Location = new Point(90, 15), Width = 80, Minimum = 1, Maximum = total, Value = current };

        var lblTo = new Label { Text = "结束页", Location = new Point(20, 52), AutoSize = true };
        numTo = new NumericUpDown { Location = new Point(90, 49), Width = 80, Minimum = 1, Maximum = total, Value = current };

        // Keeps the start at or below the end. Raising From to 5 while To is 3 pushes To up to 5.
        // That assignment fires the other handler, which finds the pair in order and stops.
        numFrom.ValueChanged += (_, _) => { if (numTo.Value < numFrom.Value) numTo.Value = numFrom.Value; };
        numTo.ValueChanged += (_, _) => { if (numFrom.Value > numTo.Value) numFrom.Value = numTo.Value; };

        var btnOk = new Button { Text = "确定", Location = new Point(90, 88), Width = 80, DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "取消", Location = new Point(180, 88), Width = 80, DialogResult = DialogResult.Cancel };

        AcceptButton = btnOk;
        CancelButton = btnCancel;
        Controls.AddRange(new Control[] { lblFrom, numFrom, lblTo, numTo, btnOk, btnCancel });
    }
}
