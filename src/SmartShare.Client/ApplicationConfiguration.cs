using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    /// <summary>Menginisialisasi konfigurasi aplikasi WinForms standar .NET 10.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
