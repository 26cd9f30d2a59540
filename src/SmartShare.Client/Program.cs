/*
 * Starts the WinForms app on Form1 and reports any exception that escapes it.
 */
namespace SmartShare.Client;
static class Program
{
    [STAThread]
    static void Main()
    {
        try
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
        catch (Exception e)
        {
            // The dialog shows the message and stack trace, then Main returns.
            MessageBox.Show("Terjadi kesalahan fatal:\n\n" + e.Message + "\n\n" + e.StackTrace, "SmartShare Crash Reporter", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
