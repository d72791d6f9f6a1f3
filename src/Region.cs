/*
 * One drawn box: its zero-based Page, X, Y, W, H and its Text, empty by default.
 */
namespace PiPdf;

sealed class Region
{
    public int Page { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public string Text { get; set; } = "";
}
