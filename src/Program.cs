/*
 * Starts MainForm on the message loop, handing it the first command-line argument as LoadedPdf.
 */
namespace PiPdf;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var form = new MainForm();
        if (args.Length > 0) form.LoadedPdf = args[0];
        Application.Run(form);
    }
}
