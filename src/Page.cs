/*
 * Holds one page's Img name, defaulting to empty, plus Iw and Ih.
 */
namespace PiPdf;

sealed class Page
{
    public string Img { get; set; } = "";
    public int Iw { get; set; }
    public int Ih { get; set; }
}
