/*
 * Fetches a JSON version manifest over HTTP, compares its version with the built-in one and, if
 * the user agrees, downloads and launches a newer installer before ending the process. Both check
 * methods fetch and parse the manifest the same way: "version" and "downloadUrl" are required and
 * "releaseNotes" is optional. The automatic check stays silent when already up to date or on any
 * error, while the manual check reports both outcomes. IsNewerVersion decides whether to prompt at
 * all, and DownloadAndInstallUpdate only runs after a Yes answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SmartShare;

/// <summary>Modul Auto-Update OTA untuk mengecek dan mengunduh versi terbaru SmartShare.</summary>
public static class AutoUpdater
{
    /// <summary>
    /// Parsed with System.Version, so it must stay purely dotted-numeric, as in "1.2.1".
    /// </summary>
    public const string CURRENT_VERSION = "1.2.1";
    
    /// <summary>
    /// Read once when the class is first used, so a later change to the environment variable needs
    /// a restart; its scheme, host and port also decide which download links are accepted.
    /// </summary>
    private static readonly string UPDATE_URL = Environment.GetEnvironmentVariable("SMARTSHARE_UPDATE_URL") ?? "https://update-server.example/update/version.json";

    /// <summary>Memeriksa apakah versi baru tersedia secara asinkron.</summary>
    public static async Task CheckForUpdatesAsync()
    {
        // A timeout, HTTP error, malformed JSON or missing required property all land in the empty
        // catch, so this check never shows an error.
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            var json = await client.GetStringAsync(UPDATE_URL);
            
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            
            // GetProperty throws when the key is absent, which the catch absorbs.
            string latestVersion = root.GetProperty("version").GetString()!;
            string downloadUrl = root.GetProperty("downloadUrl").GetString()!;
            // An absent "releaseNotes" becomes an empty string, so the dialog shows an empty notes
            // section.
            string releaseNotes = root.TryGetProperty("releaseNotes", out var notesElement) ? notesElement.GetString()! : "";
            
            if (IsNewerVersion(latestVersion, CURRENT_VERSION))
            {
                // ServiceNotification lets the box appear on the active desktop without an owner
                // form.
                var res = MessageBox.Show(
                    $"Versi baru SmartShare tersedia ({latestVersion}).\n\nCatatan Rilis:\n{releaseNotes}\n\nApakah Anda ingin memperbarui sekarang?",
                    "Update Tersedia",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.ServiceNotification);

                if (res == DialogResult.Yes)
                {
                    await DownloadAndInstallUpdate(downloadUrl);
                }
            }
        }
        catch (Exception)
        {
            // Abaikan error jaringan agar tidak mengganggu operasional sesi
        }
    }

    /// <summary>Pengecekan pembaruan versi secara manual dengan feedback pop-up dialog sistem.</summary>
    public static async Task CheckForUpdatesManualAsync()
    {
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            var json = await client.GetStringAsync(UPDATE_URL);
            
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            
            string latestVersion = root.GetProperty("version").GetString()!;
            string downloadUrl = root.GetProperty("downloadUrl").GetString()!;
            string releaseNotes = root.TryGetProperty("releaseNotes", out var notesElement) ? notesElement.GetString()! : "";
            
            if (IsNewerVersion(latestVersion, CURRENT_VERSION))
            {
                var res = MessageBox.Show(
                    $"Versi baru SmartShare tersedia ({latestVersion}).\n\nCatatan Rilis:\n{releaseNotes}\n\nApakah Anda ingin memperbarui sekarang?",
                    "Update Tersedia",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.ServiceNotification);

                if (res == DialogResult.Yes)
                {
                    await DownloadAndInstallUpdate(downloadUrl);
                }
            }
            else
            {
                // Also reached when the manifest version cannot be parsed, because IsNewerVersion
                // returns false in that case.
                MessageBox.Show(
                    $"Anda sudah menggunakan versi terbaru ({CURRENT_VERSION}).",
                    "Pembaruan",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            // Only fetch and parse failures reach this message, because DownloadAndInstallUpdate
            // reports its own errors.
            MessageBox.Show(
                "Gagal mengecek pembaruan. Pastikan koneksi internet aktif.\n\nDetail: " + ex.Message,
                "Kesalahan Jaringan",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Compares components numerically, so "1.10.0" counts as newer than "1.2.1" even though plain
    /// string order says otherwise. Equal versions return false, and any unparsable text such as
    /// "1.2.1-beta" also returns false, so no prompt is shown.
    /// </summary>
    private static bool IsNewerVersion(string latest, string current)
    {
        try
        {
            var v1 = new Version(latest);
            var v2 = new Version(current);
            return v1 > v2;
        }
        catch
        {
            return false;
        }
    }

    private static async Task DownloadAndInstallUpdate(string downloadUrl)
    {
        // The "N" GUID format adds 32 hex digits, so each download gets its own file name in the
        // temp folder.
        string tempInstallerPath = Path.Combine(Path.GetTempPath(), "SmartShare_WebInstaller_Update_" + Guid.NewGuid().ToString("N") + ".exe");

        try
        {
            // Installer hanya diunduh dari server pembaruan itu sendiri
            if (new Uri(downloadUrl).GetLeftPart(UriPartial.Authority) != new Uri(UPDATE_URL).GetLeftPart(UriPartial.Authority))
            {
                throw new InvalidOperationException("Tautan unduhan tidak berasal dari server pembaruan: " + downloadUrl);
            }

            // Tampilkan informasi download sederhana
            using var downloadForm = new Form
            {
                Text = "Mengunduh Pembaruan...",
                Size = new System.Drawing.Size(400, 150),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = false,
                TopMost = true
            };
            
            var lbl = new Label
            {
                Text = "Sedang mengunduh file pembaruan dari server...\nMohon tunggu sejenak.",
                AutoSize = true,
                Location = new System.Drawing.Point(20, 40),
                Font = new System.Drawing.Font("Segoe UI", 10f)
            };
            downloadForm.Controls.Add(lbl);
            // The form is shown non-modally and DoEvents paints it before the await below, so it
            // stays visible during the download.
            downloadForm.Show();
            Application.DoEvents();

            // Download file
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(5);
                // The whole installer is buffered in memory before writing, and the five-minute
                // timeout covers large files.
                var bytes = await client.GetByteArrayAsync(downloadUrl);
                File.WriteAllBytes(tempInstallerPath, bytes);
            }

            downloadForm.Close();

            // Jalankan installer baru dalam mode silent dan tutup aplikasi lama
            Process.Start(new ProcessStartInfo
            {
                FileName = tempInstallerPath,
                Arguments = "/SILENT /SP- /SUPPRESSMSGBOXES",
                UseShellExecute = true,
                Verb = "runas" // Minta akses Administrator
            });

            // Tutup aplikasi saat ini agar file sistem terbuka bagi installer
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            // Declining the elevation prompt makes Process.Start throw, so the message appears
            // here and the application keeps running instead of exiting.
            MessageBox.Show(
                "Gagal mengunduh atau menginstal pembaruan:\n" + ex.Message,
                "Kesalahan Update",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
