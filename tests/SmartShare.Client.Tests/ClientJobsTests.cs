/*
 * Drives the built client feature by feature, as a user would. Each test starts a StandInServer
 * and one or more ClientApp processes, posts page messages as JSON lines, and waits for the
 * matching typed answer on the client's standard output. It answers any file dialog or message box
 * through Desktop, then checks the result where it lands: the server's PrinterDir, a saved file,
 * or an inbox. Tests run one at a time because the harness disables parallelization, so they take
 * turns on the fixed HTTP port, the discovery port and the one display.
 */
using System.Text.Json;
using static SmartShare.Client.Tests.StandInServer;

namespace SmartShare.Client.Tests;

// Each test drives the built client as a user does: the page's messages in, its answers out,
// dialogs answered by typing; and checks the result where it lands.
public class ClientJobsTests
{
    /// <summary>
    /// Fills in ServerId and Pin first and then copies each field over them, so a field named "pin"
    /// or "serverId" replaces the right value; that is how LOAD_PRINTERS is sent with PIN 0000 or
    /// with server id SRV-LAIN.
    /// </summary>
    static Dictionary<string, object> Msg(string action, params (string Name, object Value)[] fields)
    {
        var message = new Dictionary<string, object> { ["action"] = action, ["serverId"] = ServerId, ["pin"] = Pin };
        foreach (var (name, value) in fields) message[name] = value;
        return message;
    }

    /// <summary>
    /// GetProperty throws on a missing field, so a reply without it fails the test right where it
    /// is read.
    /// </summary>
    static string Text(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    /// <summary>
    /// Seeding Random with the size makes the content depend only on the size: the 3000-byte and
    /// 5000-byte spool files in VirtualPrint_ differ, but each is the same on every run.
    /// </summary>
    static byte[] Bytes(int size)
    {
        var bytes = new byte[size];
        new Random(size).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Returns the full path that the file dialogs are then typed with.
    /// </summary>
    static string WriteFile(string folder, string name, int size)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, Bytes(size));
        return path;
    }

    // The receiver's inbox, asked again until the sender's request has reached the server.
    static JsonElement[] Inbox(ClientApp receiver)
    {
        JsonElement[] files = [];
        for (int tries = 0; tries < 5 && files.Length == 0; tries++)
        {
            Thread.Sleep(300);
            receiver.Post(Msg("CHECK_INBOX"));
            files = receiver.Next("INBOX_LOADED").GetProperty("files").EnumerateArray().ToArray();
        }
        return files;
    }

    [Fact]
    public void Start_LoadsThePage_FindsTheLanServer_ConnectsAndDropsTheRelay()
    {
        using var server = new StandInServer();
        using var client = new ClientApp();

        // At least four digits means the page loaded by NavigateToString has 1000 characters or
        // more.
        Assert.Matches(@"NavigateToString, \d{4,} characters", client.NavigateLine);
        // The parentheses are escaped because WaitWindow hands the title to xdotool as an anchored
        // regular expression.
        Desktop.WaitWindow("SmartShare - Client \\(Enterprise Edition\\) v1.2.1");
        var mode = client.Next("NETWORK_MODE");
        Assert.Equal("local", Text(mode, "mode"));
        Assert.Equal("127.0.0.1", Text(mode, "serverIp"));
        client.Next("connected");

        client.Post(new { action = "DISCONNECT" });
        client.Next("disconnected");
    }

    [Fact]
    public void SavedCredentials_AreLoadedAfterARestart()
    {
        string folder;
        using (var client = new ClientApp())
        {
            client.Post(Msg("SAVE_CREDS", ("clientName", "PC-A")));
            // Waiting for CREDS_LOADED after READY means the client has handled messages up to
            // READY, SAVE_CREDS among them, before it is killed at the end of the block.
            client.Post(new { action = "READY" });
            client.Next("CREDS_LOADED");
            folder = client.Folder;
        }

        // Restarting in the same folder gives the same working directory, HOME and TMPDIR as the
        // first run.
        using var restarted = new ClientApp(folder);
        restarted.Post(new { action = "READY" });
        var creds = restarted.Next("CREDS_LOADED");
        Assert.Equal((ServerId, Pin, "PC-A"), (Text(creds, "serverId"), Text(creds, "pin"), Text(creds, "clientName")));
    }

    [Fact]
    public void Heartbeat_PutsTheClientOnTheServersList_ThatGetClientsShows()
    {
        using var server = new StandInServer();
        using var client = new ClientApp();
        client.Next("connected"); // the relay registers the client under its machine name, not PC-A
        client.Post(Msg("SAVE_CREDS", ("clientName", "PC-A")));

        JsonElement[] clients = [];
        // Up to four tries 2 s apart, about 8 s, until a heartbeat has put PC-A on the server's
        // list.
        for (int tries = 0; tries < 4 && !clients.Any(c => Text(c, "name") == "PC-A"); tries++)
        {
            Thread.Sleep(2000);
            client.Post(Msg("GET_CLIENTS"));
            clients = client.Next("CLIENTS_LOADED").GetProperty("clients").EnumerateArray().ToArray();
        }
        // Assert.Single also proves that PC-A is listed exactly once.
        var me = Assert.Single(clients, c => Text(c, "name") == "PC-A");
        Assert.Equal(("127.0.0.1", "Online"), (Text(me, "ip"), Text(me, "status")));
    }

    [Fact]
    public void LoadPrinters_ListsTheServersPrinters_AndRefusesAWrongPinOrServerId()
    {
        using var server = new StandInServer();
        using var client = new ClientApp();

        client.Post(Msg("LOAD_PRINTERS", ("clientName", "PC-A")));
        Assert.Equal(Printer, client.Next("PRINTERS_LOADED").GetProperty("printers")[0].GetString());

        // The later "pin" field overrides the right one that Msg put in.
        client.Post(Msg("LOAD_PRINTERS", ("clientName", "PC-A"), ("pin", "0000")));
        Assert.Equal("PIN salah.", Text(client.Next("ERROR"), "message"));

        // Another server's id: the LAN answer is not taken, and the relay refuses.
        client.Post(Msg("LOAD_PRINTERS", ("clientName", "PC-A"), ("serverId", "SRV-LAIN")));
        // The LAN answer came from a server with another id, so the client switches to the relay
        // and reports internet mode before the relay's refusal.
        client.WaitLine(l => l.Contains("\"mode\":\"internet\""), 10);
        Assert.Contains("Server ID tidak cocok", Text(client.Next("ERROR"), "message"));

        // Another server answers the look-up first: the stand-in's answer, after it, is taken.
        using var other = new OtherServerOnTheLan();
        using var beside = new ClientApp(settings: new() { ["SMARTSHARE_DISCOVERY_ADDRESS"] = OtherServerOnTheLan.Address });
        Assert.Equal(OtherServerOnTheLan.Address, Text(beside.Next("NETWORK_MODE"), "serverIp"));
        beside.Post(Msg("LOAD_PRINTERS", ("clientName", "PC-A")));
        Assert.Equal("127.0.0.1", Text(beside.Next("NETWORK_MODE"), "serverIp"));
        beside.Next("PRINTERS_LOADED");
    }

    [Fact]
    public void PrintDoc_SendsTheChosenFileToThePrinter_AndACancelledDialogSaysDibatalkan()
    {
        using var server = new StandInServer();
        using var client = new ClientApp();
        string doc = WriteFile(client.Folder, "laporan.pdf", 20000);

        client.Post(Msg("PRINT_DOC", ("printer", Printer)));
        Desktop.AnswerFileDialog("Open", doc);
        Assert.True(client.Next("PRINT_DONE").GetProperty("success").GetBoolean());
        // The server keeps the file name, so the file under PrinterDir is compared byte for byte
        // with the one chosen.
        Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(Path.Combine(server.PrinterDir, "laporan.pdf")));

        client.Post(Msg("PRINT_DOC", ("printer", Printer)));
        // Escape closes the dialog without a file.
        Desktop.CancelFileDialog("Open");
        Assert.Equal("Dibatalkan", Text(client.Next("PRINT_DONE"), "message"));
    }

    [Fact]
    public void PullScan_SavesTheScannedPdf()
    {
        using var server = new StandInServer();
        using var client = new ClientApp();
        string saved = Path.Combine(client.Folder, "hasil-scan.pdf");

        client.Post(Msg("PULL_SCAN", ("source", "ADF")));
        Desktop.AnswerFileDialog("Save As", saved);
        var done = client.Next("SCAN_DONE");
        Assert.True(done.GetProperty("success").GetBoolean());
        // Only the PDF header is checked, not the pages.
        Assert.StartsWith("%PDF-", File.ReadAllText(saved));
    }

    [Fact]
    public void SendFile_AcceptedArrivesByteForByte_RejectedIsRefusedAndLeavesTheInbox()
    {
        using var server = new StandInServer();
        using var sender = new ClientApp();
        using var receiver = new ClientApp();
        sender.Post(Msg("SAVE_CREDS", ("clientName", "PC-A")));
        receiver.Post(Msg("SAVE_CREDS", ("clientName", "PC-B")));
        // Both clients must have found the server before the pause lets a heartbeat register PC-B.
        sender.Next("NETWORK_MODE");
        receiver.Next("NETWORK_MODE");
        Thread.Sleep(3500); // a heartbeat makes PC-B known to the server
        // 300000 bytes, large enough that a byte-for-byte match checks more than a small file
        // would.
        string file = WriteFile(sender.Folder, "data.bin", 300000);
        string received = Path.Combine(receiver.Folder, "diterima.bin");

        sender.Post(Msg("SEND_FILE", ("receiver", "PC-B")));
        Desktop.AnswerFileDialog("Open", file);
        var offered = Assert.Single(Inbox(receiver));
        Assert.Equal(("PC-A", "data.bin"), (Text(offered, "sender"), Text(offered, "fileName")));
        // The download is asked by the id the inbox listed for the offer.
        receiver.Post(Msg("DOWNLOAD_FILE", ("fileId", Text(offered, "id")), ("fileName", "data.bin")));
        Desktop.AnswerFileDialog("Save As", received);
        // The success box has to be closed before the test goes on.
        Desktop.CloseBox("Sukses");
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(received));
        sender.WaitLine(l => l.Contains("File sukses terkirim!"), 10);
        // After the download the receiver reloads its inbox unasked, and the offer is gone.
        Assert.Empty(receiver.Next("INBOX_LOADED").GetProperty("files").EnumerateArray());

        // A second offer of the same file, this time refused.
        sender.Post(Msg("SEND_FILE", ("receiver", "PC-B")));
        Desktop.AnswerFileDialog("Open", file);
        string id = Text(Assert.Single(Inbox(receiver)), "id");
        receiver.Post(Msg("REJECT_FILE", ("fileId", id)));
        Assert.Empty(receiver.Next("INBOX_LOADED").GetProperty("files").EnumerateArray());
        Assert.Equal("Penerima menolak transfer.", Text(sender.Next("ERROR"), "message"));
    }

    [Fact]
    public void InstallVirtualPrinter_RunsPowershellAddPrinter()
    {
        using var client = new ClientApp();

        client.Post(new { action = "INSTALL_VIRTUAL_PRINTER" });
        Desktop.CloseBox("Sukses");
        client.WaitLine(l => l.Contains("Virtual Printer terinstal."), 10);
        // The Add-Printer command line is expected in the client's standard error.
        Assert.Contains("Add-Printer -Name 'SmartShare Printer'", client.Errors);

        // Without the printer driver nothing is installed, and the user is told so.
        using var withoutDriver = new ClientApp(settings: new() { ["SMARTSHARE_PRINTER_DRIVERS"] = "" });
        withoutDriver.Post(new { action = "INSTALL_VIRTUAL_PRINTER" });
        Desktop.CloseBox("Error");
    }

    [Fact]
    public void VirtualPrint_SpooledPdfIsDetectedAndPrinted()
    {
        using var server = new StandInServer();
        // On Linux the Windows-style name is not rooted, so Path.Combine makes it a subfolder
        // whose name is that whole string, inside a new temp folder.
        string spool = Directory.CreateDirectory(Path.Combine(Repo.NewFolder(), @"C:\SmartShareSpool")).FullName;
        File.WriteAllBytes(Path.Combine(spool, "output.pdf"), Bytes(3000)); // printed while the client was closed
        // The client runs with its working directory on the parent of that subfolder.
        using var client = new ClientApp(Path.GetDirectoryName(spool));
        // The first detection is the file already there at start.
        client.Next("VIRTUAL_PRINT_DETECTED");
        client.Post(Msg("SAVE_CREDS", ("clientName", "PC-A")));
        client.Next("NETWORK_MODE");
        byte[] content = Bytes(5000);
        // Overwriting the file with new content must be detected again.
        File.WriteAllBytes(Path.Combine(spool, "output.pdf"), content);

        string path = Text(client.Next("VIRTUAL_PRINT_DETECTED"), "filePath");
        client.Post(new { action = "PROCESS_VIRTUAL_PRINT", filePath = path, printer = Printer });
        Assert.True(client.Next("PRINT_DONE").GetProperty("success").GetBoolean());
        Desktop.CloseBox("Sukses");
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(server.PrinterDir, Path.GetFileName(path))));
    }

    [Fact]
    public void Start_OffersANewerVersion_AndDownloadsItsInstaller()
    {
        string updates = Repo.NewFolder();
        // Writes a feed naming version 9.0.0 with an installer link on the given host at HttpPort.
        void Feed(string host) => File.WriteAllText(Path.Combine(updates, "version.json"),
            $"{{\"version\":\"9.0.0\",\"downloadUrl\":\"http://{host}:{HttpPort}/update/setup.exe\",\"releaseNotes\":\"Perbaikan\"}}");
        Feed("127.0.0.1");
        string installer = WriteFile(updates, "setup.exe", 4000);
        using var server = new StandInServer(updateDir: updates);
        using (var client = new ClientApp())
        {
            // Return presses the box's default button to take the update.
            Desktop.CloseBox("Update Tersedia");
            Desktop.WaitWindow("Kesalahan Update"); // the downloaded installer is no program that runs here
            // Exactly one downloaded installer must be in the client's folder, with the same bytes
            // as the one served.
            string downloaded = Assert.Single(Directory.GetFiles(client.Folder, "SmartShare_WebInstaller_Update_*.exe"));
            Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(downloaded));
        }

        // A link to another host than the update server's is not downloaded.
        Feed("localhost");
        using var elsewhere = new ClientApp();
        Desktop.CloseBox("Update Tersedia");
        Desktop.CloseBox("Kesalahan Update");
        Assert.Empty(Directory.GetFiles(elsewhere.Folder, "*.exe"));
    }

    [Fact]
    public void WithoutTheLanServer_TheRelayListsPrintersPrintsScansAndListsClients()
    {
        // lan false turns the server's LAN answer off, so the client has to use the relay.
        using var server = new StandInServer(lan: false);
        using var client = new ClientApp();
        Assert.Equal("internet", Text(client.Next("NETWORK_MODE"), "mode"));

        client.Post(Msg("LOAD_PRINTERS", ("clientName", "PC-A")));
        Assert.Equal(Printer, client.Next("PRINTERS_LOADED").GetProperty("printers")[0].GetString());

        string doc = WriteFile(client.Folder, "memo.txt", 1000);
        client.Post(Msg("PRINT_DOC", ("printer", Printer)));
        Desktop.AnswerFileDialog("Open", doc);
        Assert.True(client.Next("PRINT_DONE").GetProperty("success").GetBoolean());
        Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(Path.Combine(server.PrinterDir, "memo.txt")));

        string saved = Path.Combine(client.Folder, "dua-halaman.pdf");
        // With no source given, the relay scan asks after each page whether to scan another: yes
        // once, then no, which should give two pages.
        client.Post(Msg("PULL_SCAN"));
        client.Next("SCAN_PROMPT_NEXT");
        client.Post(new { action = "SCAN_PROMPT_ANSWER", answer = true });
        client.Next("SCAN_PROMPT_NEXT");
        client.Post(new { action = "SCAN_PROMPT_ANSWER", answer = false });
        Desktop.AnswerFileDialog("Save As", saved);
        Assert.True(client.Next("SCAN_DONE").GetProperty("success").GetBoolean());
        // "/Count 2" in the saved PDF is the page count of two.
        Assert.Contains("/Count 2", File.ReadAllText(saved));

        client.Post(Msg("GET_CLIENTS"));
        Assert.Contains(client.Next("CLIENTS_LOADED").GetProperty("clients").EnumerateArray(), c => Text(c, "name") == "PC-A");
    }
}
