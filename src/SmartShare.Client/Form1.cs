/*
 * Hosts a web page in a WebView2 control and relays its requests to a print, scan and file-sharing
 * server, reached either directly on the local network through NetworkClient or through a
 * Socket.IO relay. The page posts JSON messages with an "action" field. WebView_WebMessageReceived
 * copies the server id, PIN and client name into shared fields and calls a handler. Most handlers
 * first run ScanForLocalServer, whose result in _localServerIp decides local versus relay mode,
 * and report back through SendWebMessage. Relay replies arrive as socket events, are filtered by
 * client name and are marshalled to the UI thread. A spool-folder watcher turns PDFs from a
 * virtual printer port into print jobs, a 3-second timer sends heartbeat pings, and closing the
 * window hides it to the tray.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SocketIOClient;
using System.Net.Http;
using System.Text;

namespace SmartShare.Client
{
    /// <summary>
    /// Main window and the only bridge between the page and the server. Every result reaches the
    /// page as a JSON message whose "type" field the page switches on, such as PRINT_DONE, ERROR,
    /// INFO or SCAN_DONE.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Its CoreWebView2 exists only after InitializeWebView has finished
        /// EnsureCoreWebView2Async. Until then SendWebMessage fails inside its own try block and
        /// the message is dropped.
        /// </summary>
        private WebView2 _webView;
        /// <summary>
        /// Null until ConnectToRelay runs and again after a DISCONNECT message. ConnectToRelay
        /// returns early while this is non-null, so a socket that failed to connect is waited on
        /// again rather than rebuilt.
        /// </summary>
        private SocketIOClient.SocketIO _socket;
        /// <summary>
        /// Overwritten by every ScanForLocalServer call. A non-empty value makes the heartbeat and
        /// all request handlers use local mode; null sends them to the relay.
        /// </summary>
        private string _localServerIp = null;

        // Saved Credentials
        private string _credFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SmartShareClient", "saved_credentials.txt");
        /// <summary>
        /// Set by READY from the saved file and by most page actions, and sent with every request.
        /// Trimmed when it comes from a page message.
        /// </summary>
        private string _currentServerId = "";
        /// <summary>
        /// Sent as "pin" with every request. While it is empty the heartbeat sends nothing.
        /// </summary>
        private string _currentPin = "";
        /// <summary>
        /// Relay events are accepted only when their clientName matches this value after trimming,
        /// ignoring case. Whenever a page value is empty it falls back to the machine name.
        /// </summary>
        private string _currentClientName = Environment.MachineName;
        /// <summary>
        /// Fixed folder. The virtual printer port writes output.pdf here, renamed jobs are stored
        /// here, and the heartbeat trace and error logs are appended here.
        /// </summary>
        private string _spoolDir = @"C:\SmartShareSpool";

        /// <summary>
        /// Watches only output.pdf in _spoolDir. Set up in InitializeSpoolWatcher.
        /// </summary>
        private FileSystemWatcher _spoolWatcher;
        /// <summary>
        /// Tray icon that keeps the app reachable while the window is hidden. It is disposed in
        /// Form1_FormClosing when the app really closes.
        /// </summary>
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Set only by the tray Exit item, so Form1_FormClosing can tell a real exit from a user
        /// closing the window.
        /// </summary>
        private bool _isExiting = false;
        /// <summary>
        /// WinForms timer, so each Tick runs on the UI thread. The timer keeps ticking during an
        /// await, so pings can overlap when a send takes longer than 3 seconds.
        /// </summary>
        private System.Windows.Forms.Timer _pingTimer;

        /// <summary>
        /// Designer container. It is released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The setup order matters. The WebView is added before networking starts, the spool
        /// watcher comes before InitializeWebView, and the tray icon is created before the Resize
        /// and FormClosing handlers, which use it. ConnectToRelay, ScanForLocalServer and
        /// InitializeWebView are started without being awaited. Each runs up to its first await and
        /// then resumes on the UI thread while the constructor carries on.
        /// </summary>
        public Form1()
        {
            // Sets defaults that the lines below overwrite: the title and the 800x450 client size.
            InitializeComponent();

            // Setup Auto Updater check async
            AutoUpdater.CheckForUpdatesAsync();

            // The title shows the version constant kept by AutoUpdater, the same one the About box
            // shows.
            this.Text = "SmartShare - Client (Enterprise Edition) v" + AutoUpdater.CURRENT_VERSION;
            // Replaces the client size from InitializeComponent with an 800x500 outer size.
            this.Size = new System.Drawing.Size(800, 500);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            try 
            {
                // Takes the icon from the executable. On any failure the default form icon stays.
                this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            }
            catch { }

            // Fills the whole window. The back color shows until the page has loaded.
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(11, 17, 32) // Hitam/Biru Navy dasar
            };
            // The WebView is the only control on the form.
            this.Controls.Add(_webView);

            // Starts the relay connection in the background. The returned task is not awaited, and
            // ConnectToRelay catches its own connect failure.
            ConnectToRelay();
            // The first discovery has no target server id, so any local server that answers is
            // used. Its NETWORK_MODE message is usually dropped because the page is not loaded
            // yet.
            ScanForLocalServer(null);

            // Setup Live Heartbeat Timer (every 3 seconds)
            _pingTimer = new System.Windows.Forms.Timer();
            // 3000 ms gives one heartbeat every 3 seconds.
            _pingTimer.Interval = 3000;
            _pingTimer.Tick += PingTimer_Tick;
            // Ticks start at once. Nothing is sent until a PIN is known.
            _pingTimer.Start();

            // Runs before the window handle exists. The replay of a leftover output.pdf is
            // therefore tied to HandleCreated.
            InitializeSpoolWatcher();
            // Async void. WebView creation and page load finish later on the UI thread.
            InitializeWebView();

            // Must run before the first Resize or FormClosing, because both handlers use
            // _notifyIcon.
            SetupTrayIcon();

            this.FormClosing += Form1_FormClosing;
            this.Resize += Form1_Resize;
        }

        /// <summary>
        /// Heartbeat for the current credentials. Each tick appends a trace line, then sends a ping
        /// through the local server if discovery found one, otherwise through the relay if it is
        /// connected. With neither, nothing is sent. Any exception, including a failed local send,
        /// is appended to client_ping_err.txt, and the timer keeps running.
        /// </summary>
        private async void PingTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The PIN is never written to the trace, only "***" when one is set. Write
                // failures, such as a missing spool folder, are ignored.
                try { System.IO.File.AppendAllText(Path.Combine(_spoolDir, "ping_trace.txt"), DateTime.Now.ToString() + ": Tick! Connected=" + (_socket != null && _socket.Connected) + ", PIN=" + (string.IsNullOrEmpty(_currentPin) ? "" : "***") + "\n"); } catch {}
                // An empty PIN means no credentials have been loaded or entered yet, so no ping is
                // sent.
                if (!string.IsNullOrEmpty(_currentPin))
                {
                    // The same payload is used in both modes. clientIp is always the text "Relay",
                    // and targetServerId is trimmed, or null when no server id is set.
                    var data = new Dictionary<string, object>
                    {
                        { "action", "ping" },
                        { "pin", _currentPin },
                        { "clientName", string.IsNullOrEmpty(_currentClientName) ? Environment.MachineName : _currentClientName },
                        { "clientIp", "Relay" },
                        { "targetServerId", _currentServerId?.Trim() }
                    };

                    // Uses whatever the most recent discovery stored. A handler that found no
                    // local server switches the heartbeat to the relay until a later discovery
                    // succeeds.
                    if (!string.IsNullOrEmpty(_localServerIp))
                    {
                        // Local Network Mode
                        try { System.IO.File.AppendAllText(Path.Combine(_spoolDir, "ping_trace.txt"), DateTime.Now.ToString() + ": Sending LOCAL ping\n"); } catch {}
                        // The reply is ignored. Only exceptions are logged, by the outer catch.
                        await NetworkClient.SendLocalRequestAsync(_localServerIp, data);
                    }
                    else if (_socket != null && _socket.Connected)
                    {
                        // Internet/Relay Mode
                        try { System.IO.File.AppendAllText(Path.Combine(_spoolDir, "ping_trace.txt"), DateTime.Now.ToString() + ": Sending RELAY ping to " + _currentServerId?.Trim() + "\n"); } catch {}
                        // Sent only while the socket reports connected. A disconnected relay skips
                        // the ping silently.
                        await _socket.EmitAsync("smartshare-ping", new object[] { data });
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging errors are themselves ignored, so the timer callback never throws.
                try { System.IO.File.AppendAllText(Path.Combine(_spoolDir, "client_ping_err.txt"), DateTime.Now.ToString() + ": " + ex.ToString() + "\n"); } catch {}
            }
        }

        /// <summary>
        /// Builds the tray icon and its menu with four items: show window, manual update check,
        /// About box and Exit. Double-clicking the icon also shows the window.
        /// </summary>
        private void SetupTrayIcon()
        {
            _notifyIcon = new NotifyIcon();
            // Uses the generic application icon from the system, not the form's icon.
            _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            _notifyIcon.Text = "SmartShare Client";
            _notifyIcon.Visible = true;

            var menu = new ContextMenuStrip();
            // Opens and restores the hidden window.
            menu.Items.Add("Buka SmartShare", null, (e, ev) => ShowForm());
            // A "-" item is shown as a separator.
            menu.Items.Add("-");
            // Manual update check through AutoUpdater, separate from the silent check started in
            // the constructor.
            menu.Items.Add("Cek Pembaruan", null, async (e, ev) => await AutoUpdater.CheckForUpdatesManualAsync());
            menu.Items.Add("-");
            // Shows the version constant in a message box.
            menu.Items.Add("Tentang", null, (e, ev) => MessageBox.Show("SmartShare - Client (Enterprise Edition)\nVersi: " + AutoUpdater.CURRENT_VERSION + "\n\nDikembangkan oleh WelraTo Smart.", "Tentang Aplikasi", MessageBoxButtons.OK, MessageBoxIcon.Information));
            menu.Items.Add("-");
            // Exit item. The flag must be set before Application.Exit so that Form1_FormClosing
            // lets the window close instead of hiding it.
            menu.Items.Add("Keluar", null, (e, ev) => 
            {
                // Read by Form1_FormClosing.
                _isExiting = true;
                // Raises FormClosing with a reason other than UserClosing.
                Application.Exit();
            });

            // Attaches the menu built above.
            _notifyIcon.ContextMenuStrip = menu;
            // Double-clicking the icon does the same as the first menu item.
            _notifyIcon.DoubleClick += (e, ev) => ShowForm();
        }

        /// <summary>
        /// Show is needed because the window is hidden, not just minimized. Setting Normal undoes a
        /// minimize, and Activate brings the window to the front.
        /// </summary>
        private void ShowForm()
        {
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.Activate();
        }

        /// <summary>
        /// Minimizing hides the window from the taskbar and shows a tray balloon for 1000 ms. The
        /// window returns only through the tray icon.
        /// </summary>
        private void Form1_Resize(object sender, EventArgs e)
        {
            // Only the minimize case is handled. Other resizes do nothing here.
            if (this.WindowState == FormWindowState.Minimized)
            {
                // Hidden windows have no taskbar button, so ShowForm must call Show again.
                this.Hide();
                _notifyIcon.ShowBalloonTip(1000, "SmartShare Client", "Aplikasi berjalan di latar belakang.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// A user closing the window (X button, Alt+F4) while Exit has not been chosen cancels the
        /// close and hides the window. An exit from the tray, or a close for any other reason such
        /// as Windows shutdown, lets the close go ahead and removes the tray icon.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Both conditions are needed. Application.Exit and system shutdown report other close
            // reasons and must not be cancelled.
            if (!_isExiting && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form and all its connections alive.
                e.Cancel = true;
                this.Hide();
                // Tray balloon shown for 1000 ms.
                _notifyIcon.ShowBalloonTip(1000, "SmartShare Client", "Aplikasi disembunyikan ke tray.", ToolTipIcon.Info);
            }
            else
            {
                // The icon is hidden before it is disposed.
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates the spool folder and watches output.pdf, the file the virtual printer port
        /// writes. Created and Changed both go to the same handler, so one print can raise several
        /// events. The first event moves the file. Later events find no file, run through their
        /// attempts without delay and post nothing. Any setup error leaves the watcher unset.
        /// </summary>
        private void InitializeSpoolWatcher()
        {
            try
            {
                if (!Directory.Exists(_spoolDir))
                {
                    // Also creates the folder that the heartbeat trace files are written to.
                    Directory.CreateDirectory(_spoolDir);
                }

                // The filter is the exact name, so renamed job files in the same folder raise no
                // events.
                _spoolWatcher = new FileSystemWatcher(_spoolDir, "output.pdf");
                // FileName reports a new output.pdf. LastWrite reports a rewrite of an existing
                // one.
                _spoolWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                _spoolWatcher.Created += SpoolWatcher_Created;
                // A rewrite also triggers the move, in case the file is reused rather than
                // recreated.
                _spoolWatcher.Changed += SpoolWatcher_Created;
                // Events start here. They arrive on thread-pool threads, not the UI thread.
                _spoolWatcher.EnableRaisingEvents = true;

                // Scan existing output.pdf on startup (written while app was closed)
                if (File.Exists(Path.Combine(_spoolDir, "output.pdf")))
                {
                    // Only once the window exists: the handler Invokes on it
                    this.HandleCreated += (e, ev) => Task.Run(() =>
                    {
                        // Replays a Created event for a file left over from before. It runs on the
                        // thread pool so the handler's retry loop does not hold up window
                        // creation.
                        SpoolWatcher_Created(this, new FileSystemEventArgs(WatcherChangeTypes.Created, _spoolDir, "output.pdf"));
                    });
                }
            }
            catch (Exception)
            {
                // Failed to initialize watcher
            }
        }

        /// <summary>
        /// Creates the WebView2 environment with its data folder under the user's AppData, then
        /// subscribes to page messages before loading the page. The page comes from the embedded
        /// resource, or from ClientUI\index.html beside the executable. If neither exists, nothing
        /// is loaded.
        /// </summary>
        private async void InitializeWebView()
        {
            string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SmartShareClient");
            // Also creates the folder that holds _credFile. SAVE_CREDS writes there without
            // creating it.
            Directory.CreateDirectory(userDataFolder);
            string webViewDataFolder = Path.Combine(userDataFolder, "WebView2Data");

            // A null browser folder uses the installed WebView2 runtime. Profile data lives in the
            // WebView2Data subfolder.
            var environment = await CoreWebView2Environment.CreateAsync(null, webViewDataFolder);
            // After this, _webView.CoreWebView2 is usable and SendWebMessage can deliver messages.
            await _webView.EnsureCoreWebView2Async(environment);

            // Subscribed before navigation so the page's first READY message is not missed.
            _webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Manifest resource name: the default namespace followed by the folder and file name,
            // joined with dots.
            string resourceName = "SmartShare.Client.ClientUI.index.html";
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (StreamReader rd = new StreamReader(stream))
                    {
                        string html = rd.ReadToEnd();
                        // Loads the page from memory. The return skips the file fallback.
                        _webView.CoreWebView2.NavigateToString(html);
                        return;
                    }
                }

                // Used only when the resource is not embedded in the build.
                string fallbackPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientUI", "index.html");
                if (File.Exists(fallbackPath))
                {
                    // Loads the page copy found beside the executable.
                    _webView.CoreWebView2.Navigate(fallbackPath);
                }
            }
        }

        /// <summary>
        /// Parses each page message and acts on its "action" value. Most actions first copy
        /// serverId and PIN into the shared fields, so the handler they start and later heartbeats
        /// use the page's latest values. Handlers are async void and are not awaited, so this
        /// method returns before their dialogs or requests finish. A missing property or wrong type
        /// throws inside the try, and the message is dropped. Unknown actions are ignored.
        /// </summary>
        private async void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(e.WebMessageAsJson);
                // GetProperty throws when "action" is missing. The catch below drops the message.
                string action = doc.RootElement.GetProperty("action").GetString();

                switch (action)
                {
                    case "READY":
                    {
                        // Restore saved credentials from file
                        if (File.Exists(_credFile))
                        {
                            string[] lines = File.ReadAllLines(_credFile);
                            if (lines.Length >= 1) _currentServerId = lines[0];
                            if (lines.Length >= 2) _currentPin = lines[1];
                            if (lines.Length >= 3) _currentClientName = lines[2];
                            // An empty third line also falls back to the machine name.
                            if (string.IsNullOrEmpty(_currentClientName)) _currentClientName = Environment.MachineName;
                            
                            // Sends all three values, PIN included, back to the page to fill its
                            // form.
                            SendWebMessage(new {
                                type = "CREDS_LOADED",
                                serverId = _currentServerId,
                                pin = _currentPin,
                                clientName = _currentClientName
                            });
                        }
                        break;
                    }
                    // Stores the page's values and writes them as three lines in the order READY
                    // reads them. The server id is trimmed and the PIN is not. Without a
                    // clientName property the previous name is kept. A failed write leaves the
                    // in-memory values updated but the file unchanged.
                    case "SAVE_CREDS":
                    {
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        if (doc.RootElement.TryGetProperty("clientName", out var cNameCreds)) 
                        {
                            _currentClientName = cNameCreds.GetString();
                            if (string.IsNullOrEmpty(_currentClientName)) _currentClientName = Environment.MachineName;
                        }
                        try
                        {
                            // Writes plain text lines, overwriting any earlier file.
                            File.WriteAllLines(_credFile, new string[] { _currentServerId, _currentPin, _currentClientName });
                        }
                        catch { }
                        // No reply is posted to the page.
                        break;
                    }
                    // Drops the relay socket without awaiting DisconnectAsync and clears the
                    // field, so a later ConnectToRelay builds a new socket. Local-mode requests
                    // and local heartbeats still work afterwards.
                    case "DISCONNECT":
                    {
                        if (_socket != null)
                        {
                            _socket.DisconnectAsync();
                            _socket.Dispose();
                            _socket = null;
                        }
                        break;
                    }
                    // Stores the credentials, re-registers the client name on a connected relay,
                    // then asks for printers. The name may have changed since OnConnected
                    // registered it.
                    case "LOAD_PRINTERS":
                        // Trimmed the same way as in SAVE_CREDS.
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        // Optional. Without it the current client name stays.
                        if (doc.RootElement.TryGetProperty("clientName", out var cName))
                        {
                            _currentClientName = cName.GetString();
                            if (string.IsNullOrEmpty(_currentClientName)) _currentClientName = Environment.MachineName;
                        }

                        // Ensure socket is connected first to register client name
                        if (_socket != null && _socket.Connected && !string.IsNullOrEmpty(_currentClientName))
                        {
                            // Awaited so the registration is sent before LoadPrinters starts its
                            // own requests.
                            await _socket.EmitAsync("smartshare-register-client", new object[] { new { clientName = _currentClientName } });
                        }
                        // Ask server for printers
                        LoadPrinters();
                        // LoadPrinters is async void, so the printer list arrives later through
                        // its own message.
                        break;

                    // The printer name comes from the page. The file is chosen afterwards in
                    // SelectAndPrint's dialog.
                    case "PRINT_DOC":
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        // Passed as targetPrinter to the server unchanged.
                        string printer = doc.RootElement.GetProperty("printer").GetString();
                        SelectAndPrint(printer);
                        break;
                        
                    // Forwards the user's yes/no reply to a SCAN_PROMPT_NEXT from the relay. There
                    // is no local-mode path for this action.
                    case "SCAN_PROMPT_ANSWER":
                        // GetBoolean throws unless "answer" is a JSON true or false.
                        bool answer = doc.RootElement.GetProperty("answer").GetBoolean();
                        await _socket.EmitAsync("smartshare-scan-prompt-answer", new object[] { new { clientName = _currentClientName, answer = answer } });
                        break;
                        
                    // The scan source is optional and defaults to "AUTO". It is passed to the
                    // server as is.
                    case "PULL_SCAN":
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        string scanSource = doc.RootElement.TryGetProperty("source", out var sEl) ? sEl.GetString() : "AUTO";
                        PullScan(scanSource);
                        break;
                    // Requests the list of connected clients. The reply is posted as
                    // CLIENTS_LOADED.
                    case "GET_CLIENTS":
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        LoadClients();
                        break;
                    // The receiver is a client name chosen in the page. SendFile opens the file
                    // picker.
                    case "SEND_FILE":
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        string receiver = doc.RootElement.GetProperty("receiver").GetString();
                        SendFile(receiver);
                        break;

                    // Refreshes the list of files waiting for this client. Local mode only.
                    case "CHECK_INBOX":
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        CheckInbox();
                        break;

                    // fileId names the pending transfer, and fileName is the suggested name in the
                    // save dialog.
                    case "DOWNLOAD_FILE":
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        string fileId = doc.RootElement.GetProperty("fileId").GetString();
                        string fileName = doc.RootElement.GetProperty("fileName").GetString();
                        DownloadFile(fileId, fileName);
                        break;

                    // Declines a pending transfer by id, then refreshes the inbox.
                    case "REJECT_FILE":
                        _currentServerId = doc.RootElement.GetProperty("serverId").GetString()?.Trim();
                        _currentPin = doc.RootElement.GetProperty("pin").GetString();
                        string rFileId = doc.RootElement.GetProperty("fileId").GetString();
                        RejectFile(rFileId);
                        break;

                    // Needs no credentials. It only sets up the local printer.
                    case "INSTALL_VIRTUAL_PRINTER":
                        InstallVirtualPrinter();
                        break;
                        
                    // Sends a spooled PDF found by SpoolWatcher_Created to the chosen printer. It
                    // uses the server id and PIN already stored, because this message does not
                    // carry them.
                    case "PROCESS_VIRTUAL_PRINT":
                        string pdfPath = doc.RootElement.GetProperty("filePath").GetString();
                        string vPrinter = doc.RootElement.GetProperty("printer").GetString();
                        ProcessVirtualPrint(pdfPath, vPrinter);
                        break;
                }
            }
            catch (Exception)
            {
                // Ignore invalid messages
            }
        }

        /// <summary>
        /// Serializes an object with default System.Text.Json settings, so property names go out
        /// exactly as written (type, message, success). Any failure, including a WebView not yet
        /// created, is ignored. WebView2 calls must come from the UI thread, so code on other
        /// threads goes through Invoke first.
        /// </summary>
        private void SendWebMessage(object data)
        {
            try
            {
                string json = JsonSerializer.Serialize(data);
                // The page receives this as an already parsed object.
                _webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch { }
        }

        /// <summary>
        /// Runs local discovery, optionally for one server id, and stores the result in
        /// _localServerIp. Every call overwrites the field, so one failed discovery switches the
        /// heartbeat and later requests to the relay. The page gets a NETWORK_MODE message with
        /// mode "local" and the IP, or mode "internet" and an empty IP.
        /// </summary>
        private async Task ScanForLocalServer(string? targetServerId = null)
        {
            // The second argument, 2000, is passed to NetworkClient as is. An empty or null result
            // means no local server was found.
            string ip = await NetworkClient.DiscoverLocalServerAsync(targetServerId, 2000);
            if (!string.IsNullOrEmpty(ip))
            {
                // From here on, handlers and the heartbeat send requests to this address.
                _localServerIp = ip;
                SendWebMessage(new { type = "NETWORK_MODE", mode = "local", text = "Mode: LOKAL (" + ip + ")", serverIp = ip });
            }
            else
            {
                // Cleared so that later requests go to the relay.
                _localServerIp = null;
                SendWebMessage(new { type = "NETWORK_MODE", mode = "internet", text = "Mode: INTERNET (Jarak Jauh)", serverIp = "" });
            }
        }

        /// <summary>
        /// Builds the relay socket once and registers all event handlers before connecting, so
        /// events from the first connection are not missed. Result handlers read the first event
        /// argument, drop events whose clientName does not match this client, and post to the page
        /// through Invoke because they run off the UI thread. A failed connect is ignored and the
        /// socket is kept.
        /// </summary>
        private async Task ConnectToRelay()
        {
            // A socket already exists, connected or not. Its handlers are already registered.
            if (_socket != null) return;

            // Connect to Smartshare Server public URL
            var uri = new Uri(Environment.GetEnvironmentVariable("SMARTSHARE_RELAY_URL") ?? "https://smartshare-relay.example"); 
            // The address comes from the SMARTSHARE_RELAY_URL environment variable, with a
            // built-in address as the fallback.
            _socket = new SocketIOClient.SocketIO(uri);

            // Runs on every connect, including reconnects. It tells the page first, then registers
            // the client name.
            _socket.OnConnected += async (s, ev) =>
            {
                // Invoke blocks this socket thread until the page message has been posted on the
                // UI thread.
                this.Invoke((MethodInvoker)(() =>
                {
                    SendWebMessage(new { type = "connected" });
                }));

                // Register this client so Admin can enforce individual restrictions
                if (!string.IsNullOrEmpty(_currentClientName))
                {
                    // Sent only when a client name is set. An empty name sends no registration.
                    await _socket.EmitAsync("smartshare-register-client", new object[] { new { clientName = _currentClientName } });
                }
            };

            // Tells the page the relay connection dropped. The socket itself is kept.
            _socket.OnDisconnected += (s, ev) =>
            {
                this.Invoke((MethodInvoker)(() =>
                {
                    SendWebMessage(new { type = "disconnected" });
                }));
            };

            // Listen for Print Results
            _socket.On("smartshare-job-status", async (response) =>
            {
                // The payload is the first argument of the event.
                var data = response.GetValue<JsonElement>(0);
                // Name filter. For example, " PC-01 " matches "pc-01" because both sides are
                // trimmed and compared ignoring case. A missing clientName property throws and the
                // event is dropped.
                string cName = data.GetProperty("clientName").GetString()?.Trim();
                if (!string.Equals(cName, _currentClientName?.Trim(), StringComparison.OrdinalIgnoreCase)) return;

                bool success = data.GetProperty("success").GetBoolean();
                // The message is optional and becomes empty when missing.
                string message = data.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "";

                this.Invoke((MethodInvoker)(() =>
                {
                    // Result of a print job sent with smartshare-print-job, from SelectAndPrint or
                    // ProcessVirtualPrint.
                    SendWebMessage(new { type = "PRINT_DONE", success = success, message = message });
                }));
            });

            // Listen for Connected Clients List
            _socket.On("smartshare-clients-list", async (response) =>
            {
                // Relay reply to smartshare-get-clients sent by LoadClients.
                var data = response.GetValue<JsonElement>(0);
                string cName = data.GetProperty("clientName").GetString()?.Trim();
                if (!string.Equals(cName, _currentClientName?.Trim(), StringComparison.OrdinalIgnoreCase)) return;

                // A failed reply posts nothing to the page.
                if (data.GetProperty("success").GetBoolean())
                {
                    // Each entry is copied into a plain object so that only name, ip and status
                    // reach the page.
                    var clientsArray = data.GetProperty("clients");
                    var list = new List<object>();
                    foreach (var c in clientsArray.EnumerateArray())
                    {
                        // Missing fields become "Unknown" for name and ip, and "Online" for
                        // status. The local path in LoadClients uses an empty ip instead.
                        string cName2 = c.TryGetProperty("name", out var nEl) ? nEl.GetString() : "Unknown";
                        string cIp = c.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() : "Unknown";
                        string cStatus = c.TryGetProperty("status", out var statEl) ? statEl.GetString() : "Online";
                        // An entry that is not a JSON object makes TryGetProperty throw, which
                        // ends this handler.
                        list.Add(new { name = cName2, ip = cIp, status = cStatus });
                    }

                    // Posted on the UI thread after the whole list is built.
                    this.Invoke((MethodInvoker)(() =>
                    {
                        SendWebMessage(new { type = "CLIENTS_LOADED", clients = list });
                    }));
                }
            });

            // Listen for Scan Results
            _socket.On("smartshare-scan-result", async (response) =>
            {
                // Relay reply to smartshare-request-scan sent by PullScan. It carries the scanned
                // PDF as base64.
                var data = response.GetValue<JsonElement>(0);
                string cName = data.GetProperty("clientName").GetString()?.Trim();
                if (!string.Equals(cName, _currentClientName?.Trim(), StringComparison.OrdinalIgnoreCase)) return;

                bool success = data.GetProperty("success").GetBoolean();
                string message = data.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "";

                // The whole block runs on the UI thread, because the save dialog must be shown
                // there.
                this.Invoke((MethodInvoker)(() =>
                {
                    // Only a successful scan offers the save dialog. A cancelled dialog falls
                    // through to the failure message below with the server's message text.
                    if (success)
                    {
                        string base64 = data.GetProperty("fileBuffer").GetString();
                        string fName = data.GetProperty("fileName").GetString();

                        using (var sfd = new SaveFileDialog())
                        {
                            // The server's file name is the suggested name. Only .pdf is offered.
                            sfd.FileName = fName;
                            sfd.Filter = "PDF Files|*.pdf";
                            if (sfd.ShowDialog() == DialogResult.OK)
                            {
                                // Decoded only after the user picks a path, so a cancelled dialog
                                // decodes nothing.
                                byte[] bytes = Convert.FromBase64String(base64);
                                File.WriteAllBytes(sfd.FileName, bytes);
                                SendWebMessage(new { type = "SCAN_DONE", success = true, message = "Disimpan di " + sfd.FileName });

                                try
                                {
                                    // Opens Explorer with the saved file selected. Failure to
                                    // start it is ignored.
                                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{sfd.FileName}\"");
                                }
                                catch { }
                                // Skips the failure message after a successful save.
                                return;
                            }
                        }
                    }
                    // Reached when the scan failed or the save dialog was cancelled.
                    SendWebMessage(new { type = "SCAN_DONE", success = false, message = "Scan Dibatalkan / Gagal: " + message });
                }));
            });

            // Listen for Scan Prompts
            _socket.On("smartshare-scan-prompt-next", async (response) =>
            {
                // The relay asks for a decision during a scan. The page's answer comes back as
                // SCAN_PROMPT_ANSWER.
                var data = response.GetValue<JsonElement>(0);
                string cName = data.GetProperty("clientName").GetString()?.Trim();
                if (!string.Equals(cName, _currentClientName?.Trim(), StringComparison.OrdinalIgnoreCase)) return;

                this.Invoke((MethodInvoker)(() =>
                {
                    SendWebMessage(new { type = "SCAN_PROMPT_NEXT" });
                }));
            });

            // Listen for Printers list
            _socket.On("smartshare-printers-list", async (response) =>
            {
                // Relay reply to smartshare-get-printers sent by LoadPrinters.
                var data = response.GetValue<JsonElement>(0);
                string cName = data.GetProperty("clientName").GetString()?.Trim();
                if (!string.Equals(cName, _currentClientName?.Trim(), StringComparison.OrdinalIgnoreCase)) return;

                // Read here, outside Invoke. The printers or message are read inside.
                bool success = data.GetProperty("success").GetBoolean();

                this.Invoke((MethodInvoker)(() =>
                {
                    if (success)
                    {
                        // The printers JsonElement is serialized as its raw JSON, so the page gets
                        // the server's list unchanged.
                        SendWebMessage(new { type = "PRINTERS_LOADED", printers = data.GetProperty("printers") });
                    }
                    else
                    {
                        // The server's message is appended to a fixed error prefix.
                        string message = data.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "";
                        SendWebMessage(new { type = "ERROR", message = "Gagal memuat printer: " + message });
                    }
                }));
            });

            try
            {
                // A failed connect is ignored. The socket stays non-null and unconnected, and
                // LoadPrinters and LoadClients then wait for it to connect.
                await _socket.ConnectAsync();
            }
            catch (Exception)
            {
                // Background connection optional
            }
        }

        /// <summary>
        /// Finds a local server for the current server id. If one answers, it asks that server for
        /// printers and posts the reply. Otherwise it makes sure the relay is connected and emits
        /// the request; the list then arrives through the smartshare-printers-list handler, not
        /// here.
        /// </summary>
        private async void LoadPrinters()
        {
            // Targeted discovery. Its result also redirects the heartbeat.
            await ScanForLocalServer(_currentServerId);

            if (!string.IsNullOrEmpty(_localServerIp))
            {
                var req = new Dictionary<string, object>
                {
                    { "action", "get_printers" },
                    { "targetServerId", _currentServerId },
                    { "pin", _currentPin },
                    { "clientName", _currentClientName }
                };
                // A default JsonElement, whose ValueKind is Undefined, is treated as no reply.
                var resp = await NetworkClient.SendLocalRequestAsync(_localServerIp, req);
                if (resp.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                {
                    // A reply without a boolean "success" throws here.
                    if (resp.GetProperty("success").GetBoolean())
                    {
                        SendWebMessage(new { type = "PRINTERS_LOADED", printers = resp.GetProperty("printers") });
                    }
                    else
                    {
                        // The server's message is shown as is, or is empty when missing.
                        SendWebMessage(new { type = "ERROR", message = resp.TryGetProperty("message", out var m) ? m.GetString() : "" });
                    }
                }
                else
                {
                    SendWebMessage(new { type = "ERROR", message = "Gagal terhubung ke Server Lokal." });
                }
                // Local mode never falls back to the relay, even after a failure.
                return;
            }

            // Connect on demand, then poll up to 20 times at 200 ms, so at most about 4 seconds
            // pass before giving up.
            if (_socket == null || !_socket.Connected)
            {
                await ConnectToRelay();
                // Wait for socket to connect (max 4 seconds)
                int retries = 20;
                while ((_socket == null || !_socket.Connected) && retries > 0)
                {
                    await Task.Delay(200);
                    retries--;
                }
            }

            // Still unconnected after the wait means the error below is shown.
            if (_socket != null && _socket.Connected)
            {
                await _socket.EmitAsync("smartshare-get-printers", new object[]
                {
                    new
                    {
                        targetServerId = _currentServerId,
                        pin = _currentPin,
                        clientName = _currentClientName
                    }
                });
            }
            else
            {
                // Only connection failures are reported here. A server-side failure arrives later
                // through the socket event.
                SendWebMessage(new { type = "ERROR", message = "Gagal terhubung ke Server Internet (Relay). Pastikan koneksi internet aktif." });
            }
        }

        /// <summary>
        /// Lets the user pick a document, limits it to 15 MB and sends it base64-encoded to the
        /// chosen printer: directly to a local server, or through the relay. Discovery runs only
        /// after a file is chosen. A local reply is posted at once; a relay reply comes later as
        /// smartshare-job-status. Cancelling the dialog posts a failed PRINT_DONE.
        /// </summary>
        private async void SelectAndPrint(string targetPrinter)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "Document Files|*.pdf;*.jpg;*.png;*.bmp;*.docx;*.xlsx;*.txt";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    var fileInfo = new FileInfo(ofd.FileName);
                    // 15 * 1024 * 1024 = 15,728,640 bytes. The check runs before the file is read
                    // into memory.
                    if (fileInfo.Length > 15 * 1024 * 1024) // 15 MB Limit
                    {
                        SendWebMessage(new { type = "ERROR", message = "Ukuran file melebihi batas 15 MB." });
                        return;
                    }

                    byte[] bytes = File.ReadAllBytes(ofd.FileName);
                    // Base64 adds about a third, so a 15,728,640-byte file becomes 20,971,520
                    // characters in the request.
                    string base64File = Convert.ToBase64String(bytes);
                    string fileName = Path.GetFileName(ofd.FileName);

                    // Discovery for the current server id decides the route for this job.
                    await ScanForLocalServer(_currentServerId);

                    if (!string.IsNullOrEmpty(_localServerIp))
                    {
                        var req = new Dictionary<string, object>
                        {
                            { "action", "print" },
                            { "targetServerId", _currentServerId },
                            { "pin", _currentPin },
                            { "fileName", fileName },
                            { "fileBuffer", base64File },
                            { "targetPrinter", targetPrinter },
                            { "clientName", _currentClientName }
                        };
                        var resp = await NetworkClient.SendLocalRequestAsync(_localServerIp, req);
                        if (resp.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                        {
                            // A reply without a boolean "success" throws in this async void
                            // method.
                            bool success = resp.GetProperty("success").GetBoolean();
                            string message = resp.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "";
                            if (success)
                            {
                                SendWebMessage(new { type = "PRINT_DONE", success = success, message = message });
                            }
                            else
                            {
                                // licenseError is optional and false when absent. It lets the page
                                // show a license-specific error.
                                bool isLicenseErr = resp.TryGetProperty("licenseError", out var levEl) && levEl.GetBoolean();
                                SendWebMessage(new { type = "ERROR", message = message, licenseError = isLicenseErr });
                            }
                        }
                        else
                        {
                            SendWebMessage(new { type = "ERROR", message = "Gagal terhubung ke Server Lokal." });
                        }
                        return;
                    }

                    // With no connected relay, the job is not sent and an error is posted.
                    if (_socket != null && _socket.Connected)
                    {
                        await _socket.EmitAsync("smartshare-print-job", new object[]
                        {
                            new
                            {
                                targetServerId = _currentServerId,
                                pin = _currentPin,
                                fileName = fileName,
                                fileBuffer = base64File,
                                targetPrinter = targetPrinter,
                                clientName = _currentClientName
                            }
                        });
                    }
                    else
                    {
                        SendWebMessage(new { type = "ERROR", message = "Gagal terhubung ke Server Internet (Relay). Pastikan koneksi internet aktif." });
                    }
                }
                else
                {
                    // Dialog cancelled. The page is told the job ended without printing.
                    SendWebMessage(new { type = "PRINT_DONE", success = false, message = "Dibatalkan" });
                }
            }
        }

        /// <summary>
        /// Asks the server to scan from the given source. In local mode the PDF comes back in the
        /// reply and is saved through a save dialog here. In relay mode the scan is only requested,
        /// and the smartshare-scan-result handler saves it later. Unlike the relay handler,
        /// cancelling the save dialog here posts nothing.
        /// </summary>
        private async void PullScan(string scanSource = "AUTO")
        {
            // Discovery decides between the local and relay paths.
            await ScanForLocalServer(_currentServerId);

            if (!string.IsNullOrEmpty(_localServerIp))
            {
                var req = new Dictionary<string, object>
                {
                    { "action", "scan" },
                    { "targetServerId", _currentServerId },
                    { "pin", _currentPin },
                    { "clientName", _currentClientName },
                    { "scanSource", scanSource }
                };
                // Waits for the server's reply, which includes the scanned file when the scan
                // succeeds.
                var resp = await NetworkClient.SendLocalRequestAsync(_localServerIp, req);
                if (resp.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                {
                    bool success = resp.GetProperty("success").GetBoolean();
                    string message = resp.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "";

                    if (success)
                    {
                        // fileBuffer and fileName are required on success. A missing one throws
                        // here.
                        string base64 = resp.GetProperty("fileBuffer").GetString();
                        string fName = resp.GetProperty("fileName").GetString();

                        using (var sfd = new System.Windows.Forms.SaveFileDialog())
                        {
                            sfd.FileName = fName;
                            sfd.Filter = "PDF Files|*.pdf";
                            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                byte[] bytes = Convert.FromBase64String(base64);
                                File.WriteAllBytes(sfd.FileName, bytes);
                                SendWebMessage(new { type = "SCAN_DONE", success = true, message = "Disimpan di " + sfd.FileName });
                                // Opens Explorer with the new file selected. Errors are ignored.
                                try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{sfd.FileName}\""); } catch { }
                            }
                        }
                    }
                    else
                    {
                        // Failures are posted as SCAN_DONE with an optional licenseError flag, not
                        // as ERROR.
                        bool isLicenseErr = resp.TryGetProperty("licenseError", out var levEl) && levEl.GetBoolean();
                        SendWebMessage(new { type = "SCAN_DONE", success = false, message = "Gagal: " + message, licenseError = isLicenseErr });
                    }
                }
                else
                {
                    SendWebMessage(new { type = "ERROR", message = "Gagal terhubung ke Server Lokal." });
                }
                return;
            }

            // Unlike LoadPrinters, this does not connect or wait for the relay.
            if (_socket != null && _socket.Connected)
            {
                await _socket.EmitAsync("smartshare-request-scan", new object[]
                {
                    new
                    {
                        targetServerId = _currentServerId,
                        pin = _currentPin,
                        clientName = _currentClientName,
                        scanSource = scanSource
                    }
                });
            }
            else
            {
                SendWebMessage(new { type = "ERROR", message = "Gagal terhubung ke Server Internet (Relay). Pastikan koneksi internet aktif." });
            }
        }

        /// <summary>
        /// Gets the list of connected clients. In local mode the reply is posted directly.
        /// Otherwise it connects and waits for the relay the same way as LoadPrinters and emits
        /// smartshare-get-clients; the list then comes through the smartshare-clients-list handler.
        /// When the relay is still unconnected after waiting, nothing is posted.
        /// </summary>
        private async void LoadClients()
        {
            await ScanForLocalServer(_currentServerId);

            if (!string.IsNullOrEmpty(_localServerIp))
            {
                // The local request carries no targetServerId. The relay request below does.
                var req = new Dictionary<string, object>
                {
                    { "action", "get_clients" },
                    { "pin", _currentPin },
                    { "clientName", _currentClientName }
                };
                var resp = await NetworkClient.SendLocalRequestAsync(_localServerIp, req);
                // Any missing or false "success", or no reply at all, gives the same generic
                // error.
                if (resp.ValueKind != System.Text.Json.JsonValueKind.Undefined && resp.TryGetProperty("success", out var succEl) && succEl.GetBoolean())
                {
                    var list = new List<object>();
                    if (resp.TryGetProperty("clients", out var clientsEl))
                    {
                        foreach (var c in clientsEl.EnumerateArray())
                        {
                            // An entry that is not a JSON object throws inside TryGetProperty and
                            // is skipped, so one bad entry does not lose the list.
                            try
                            {
                                list.Add(new {
                                    name = c.TryGetProperty("name", out var n) ? n.GetString() : "Unknown",
                                    ip = c.TryGetProperty("ip", out var ip) ? ip.GetString() : "",
                                    status = c.TryGetProperty("status", out var st) ? st.GetString() : "Online"
                                });
                            }
                            catch { }
                        }
                    }
                    // Posted even when "clients" is missing, as an empty list.
                    SendWebMessage(new { type = "CLIENTS_LOADED", clients = list });
                }
                else
                {
                    SendWebMessage(new { type = "ERROR", message = "Gagal memuat daftar klien dari server lokal." });
                }
                return;
            }

            if (_socket == null || !_socket.Connected)
            {
                await ConnectToRelay();
                int retries = 20;
                // Same wait as in LoadPrinters: 20 checks 200 ms apart, about 4 seconds at most.
                while ((_socket == null || !_socket.Connected) && retries > 0) { await Task.Delay(200); retries--; }
            }

            if (_socket != null && _socket.Connected)
            {
                await _socket.EmitAsync("smartshare-get-clients", new object[]
                {
                    new
                    {
                        targetServerId = _currentServerId,
                        clientName = _currentClientName,
                        pin = _currentPin
                    }
                });
            }
        }

        /// <summary>
        /// Sends any file up to 200 MB to another client through the local server only; no
        /// discovery runs here, so it uses the address from the last discovery. It first requests a
        /// transfer and gets an id. A background task then polls for the receiver's decision and,
        /// once accepted, streams the raw file over a separate TCP connection. Without a local
        /// server it returns silently after the dialog.
        /// </summary>
        private async void SendFile(string receiver)
        {
            using (var ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Filter = "All Files|*.*";
                if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                var fileInfo = new System.IO.FileInfo(ofd.FileName);
                // 200 * 1024 * 1024 = 209,715,200 bytes. The size is only checked here; the file
                // is not read into memory.
                if (fileInfo.Length > 200 * 1024 * 1024) // 200 MB Limit
                {
                    SendWebMessage(new { type = "ERROR", message = "Ukuran file melebihi batas 200 MB." });
                    return;
                }

                string fName = Path.GetFileName(ofd.FileName);

                // The relay is never used for file transfers.
                if (string.IsNullOrEmpty(_localServerIp)) return; // P2P only

                // Shown while the server forwards the request to the receiver.
                SendWebMessage(new { type = "INFO", message = "Meminta persetujuan penerima..." });

                var req = new Dictionary<string, object>
                {
                    { "action", "request_transfer" },
                    { "pin", _currentPin },
                    { "clientName", _currentClientName },
                    { "receiver", receiver },
                    { "fileName", fName },
                    { "fileSize", fileInfo.Length }
                };

                // The request carries only the name and size. The file content goes later over the
                // stream connection.
                var resp = await NetworkClient.SendLocalRequestAsync(_localServerIp, req);
                if (resp.ValueKind != System.Text.Json.JsonValueKind.Undefined && resp.GetProperty("success").GetBoolean())
                {
                    // The id ties the status polls and the stream handshake to this transfer.
                    string transferId = resp.GetProperty("id").GetString();
                    
                    // Background Approval & Upload
                    _ = Task.Run(async () =>
                    {
                        bool accepted = false;
                        // Both exits set accepted. Any other status, a failed poll or no reply
                        // keeps the loop going every 1.5 seconds.
                        while (!accepted)
                        {
                            await Task.Delay(1500);
                            // Status polls carry only the transfer id, no PIN.
                            var checkReq = new Dictionary<string, object> { { "action", "check_transfer_status" }, { "id", transferId } };
                            var stat = await NetworkClient.SendLocalRequestAsync(_localServerIp, checkReq);
                            // A reply without success or status throws, which ends the polling
                            // task.
                            if (stat.ValueKind != System.Text.Json.JsonValueKind.Undefined && stat.GetProperty("success").GetBoolean())
                            {
                                string status = stat.GetProperty("status").GetString();
                                // Rejected ends the task after telling the page.
                                if (status == "Rejected")
                                {
                                    this.Invoke((MethodInvoker)(() => {
                                        SendWebMessage(new { type = "ERROR", message = "Penerima menolak transfer." });
                                    }));
                                    accepted = true; // break loop
                                    break;
                                }
                                else if (status == "ReadyForStream")
                                {
                                    // ReadyForStream means the receiver accepted. The loop ends
                                    // after one upload attempt, whether it succeeds or fails.
                                    accepted = true;
                                    try
                                    {
                                        this.Invoke((MethodInvoker)(() => {
                                            SendWebMessage(new { type = "INFO", message = "Penerima setuju. Mengunggah file..." });
                                        }));

                                        // Separate raw TCP connection to port 8080 of the local
                                        // server. All three resources close when the block ends.
                                        using (var tcp = new System.Net.Sockets.TcpClient(_localServerIp, 8080))
                                        using (var netStream = tcp.GetStream())
                                        using (var fileStream = File.OpenRead(ofd.FileName))
                                        {
                                            // One JSON line ending in "\n" tells the server which
                                            // transfer the following bytes belong to. No length is
                                            // sent; the bytes stop when the connection closes at
                                            // the end of the using block.
                                            string handshake = JsonSerializer.Serialize(new Dictionary<string, object> {
                                                { "action", "stream_upload" },
                                                { "id", transferId }
                                            }) + "\n";
                                            byte[] hBytes = System.Text.Encoding.UTF8.GetBytes(handshake);
                                            // The handshake is written before any file bytes, so
                                            // the server can read up to the newline first.
                                            await netStream.WriteAsync(hBytes, 0, hBytes.Length);
                                            
                                            // Stream file raw
                                            await fileStream.CopyToAsync(netStream);
                                        }

                                        // Reported after the connection has closed.
                                        this.Invoke((MethodInvoker)(() => {
                                            SendWebMessage(new { type = "INFO", message = "File sukses terkirim!" });
                                        }));
                                    }
                                    catch (Exception ex)
                                    {
                                        // Connection or read errors are posted with the exception
                                        // message.
                                        this.Invoke((MethodInvoker)(() => {
                                            SendWebMessage(new { type = "ERROR", message = "Gagal mengunggah stream: " + ex.Message });
                                        }));
                                    }
                                }
                            }
                        }
                    });
                }
                else
                {
                    // With no reply at all, licenseError is false and the generic message below is
                    // used.
                    bool isLicenseErr = resp.ValueKind != System.Text.Json.JsonValueKind.Undefined 
                        && resp.TryGetProperty("licenseError", out var levEl) 
                        && levEl.GetBoolean();
                    string msg = resp.ValueKind != System.Text.Json.JsonValueKind.Undefined 
                        && resp.TryGetProperty("message", out var msgEl) 
                        ? msgEl.GetString() 
                        : "Gagal mengirim file.";
                    
                    SendWebMessage(new 
                    { 
                        type = "ERROR", 
                        message = msg,
                        licenseError = isLicenseErr
                    });
                }
            }
        }

        /// <summary>
        /// Local mode only. It asks for files waiting for this client and posts them as
        /// INBOX_LOADED with id, sender and file name. With no local server, or no successful
        /// reply, nothing is posted.
        /// </summary>
        private async void CheckInbox()
        {
            if (string.IsNullOrEmpty(_localServerIp)) return;
            
            var req = new Dictionary<string, object> { { "action", "check_inbox" }, { "pin", _currentPin }, { "clientName", _currentClientName } };
            var resp = await NetworkClient.SendLocalRequestAsync(_localServerIp, req);
            
            // A reply without a boolean "success" throws in this async void method.
            if (resp.ValueKind != System.Text.Json.JsonValueKind.Undefined && resp.GetProperty("success").GetBoolean())
            {
                var files = new List<object>();
                // Each entry needs id, sender and fileName. A missing one throws and nothing is
                // posted.
                foreach (var f in resp.GetProperty("files").EnumerateArray())
                {
                    files.Add(new {
                        id = f.GetProperty("id").GetString(),
                        sender = f.GetProperty("sender").GetString(),
                        fileName = f.GetProperty("fileName").GetString()
                    });
                }
                SendWebMessage(new { type = "INBOX_LOADED", files = files });
            }
        }

        /// <summary>
        /// Local mode only. After the user picks a save path, it accepts the transfer, receives the
        /// bytes on a separate TCP stream, logs the result on the server, confirms to the user and
        /// refreshes the inbox. Cancelling the dialog sends nothing, so the transfer stays pending.
        /// </summary>
        private async void DownloadFile(string fileId, string defaultFileName)
        {
            if (string.IsNullOrEmpty(_localServerIp)) return;

            using (var sfd = new System.Windows.Forms.SaveFileDialog())
            {
                sfd.FileName = defaultFileName;
                // The transfer is accepted only after a path is chosen.
                if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                // Accepting tells the server to expect the stream_download connection below.
                var req = new Dictionary<string, object> { { "action", "accept_transfer" }, { "pin", _currentPin }, { "clientName", _currentClientName }, { "id", fileId } };
                var resp = await NetworkClient.SendLocalRequestAsync(_localServerIp, req);

                // A failed accept posts nothing to the page.
                if (resp.ValueKind != System.Text.Json.JsonValueKind.Undefined && resp.GetProperty("success").GetBoolean())
                {
                    SendWebMessage(new { type = "INFO", message = "Menerima file (Streaming)..." });

                    try
                    {
                        // Same stream connection as the upload in SendFile. File.Create creates or
                        // empties the target before any data arrives.
                        using (var tcp = new System.Net.Sockets.TcpClient(_localServerIp, 8080))
                        using (var netStream = tcp.GetStream())
                        using (var fileStream = File.Create(sfd.FileName))
                        {
                            // One JSON line ending in "\n" names the transfer. Everything after it
                            // on the connection is file data.
                            string handshake = JsonSerializer.Serialize(new Dictionary<string, object> { 
                                { "action", "stream_download" },
                                { "id", fileId }
                            }) + "\n";
                            byte[] hBytes = System.Text.Encoding.UTF8.GetBytes(handshake);
                            await netStream.WriteAsync(hBytes, 0, hBytes.Length);

                            // Copies until the server closes its side of the connection, which
                            // marks the end of the file.
                            await netStream.CopyToAsync(fileStream);
                        }
                        
                        // Log Success
                        var logReq = new Dictionary<string, object> { { "action", "log_transfer" }, { "pin", _currentPin }, { "clientName", _currentClientName }, { "receiver", _currentClientName }, { "fileName", defaultFileName }, { "status", "Success" } };
                        // The log entry records this client as the receiver with status "Success".
                        // Its reply is ignored.
                        await NetworkClient.SendLocalRequestAsync(_localServerIp, logReq);
                        
                        // Modal box. The INFO message and inbox refresh wait until it is closed.
                        System.Windows.Forms.MessageBox.Show("File berhasil disimpan!", "Sukses", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        SendWebMessage(new { type = "INFO", message = "Download selesai!" });
                        // Refresh so the downloaded file can disappear from the inbox list.
                        CheckInbox();
                    }
                    catch (Exception ex)
                    {
                        SendWebMessage(new { type = "ERROR", message = "Gagal streaming: " + ex.Message });
                    }
                }
            }
        }

        /// <summary>
        /// Tells the local server to reject the transfer, ignores the reply and refreshes the
        /// inbox. Without a local server it does nothing.
        /// </summary>
        private async void RejectFile(string fileId)
        {
            if (string.IsNullOrEmpty(_localServerIp)) return;
            var req = new Dictionary<string, object> { { "action", "reject_transfer" }, { "pin", _currentPin }, { "clientName", _currentClientName }, { "id", fileId } };
            await NetworkClient.SendLocalRequestAsync(_localServerIp, req);
            // The refresh runs whether or not the reject succeeded.
            CheckInbox();
        }

        /// <summary>
        /// Uses PowerShell to add a printer port whose name is the path of output.pdf in the spool
        /// folder, and a "SmartShare Printer" printer on that port with the Microsoft Print To PDF
        /// driver. Printing to it therefore writes output.pdf, which the spool watcher picks up.
        /// The work runs on the thread pool, and results return to the UI through Invoke.
        /// </summary>
        private async void InstallVirtualPrinter()
        {
            SendWebMessage(new { type = "INFO", message = "Menginstal Virtual Printer, mohon tunggu..." });
            
            await Task.Run(() =>
            {
                try
                {
                    if (!Directory.Exists(_spoolDir))
                    {
                        // The folder must exist for the port's file to be written.
                        Directory.CreateDirectory(_spoolDir);
                    }

                    // Errors from adding the port or printer are ignored, so running this again
                    // when both exist still succeeds. Get-Printer with -ErrorAction Stop makes
                    // PowerShell exit with a non-zero code when the printer does not exist.
                    string cmd = $@"
                Add-PrinterPort -Name '{_spoolDir}\output.pdf' -ErrorAction SilentlyContinue
                Add-Printer -Name 'SmartShare Printer' -DriverName 'Microsoft Print To PDF' -PortName '{_spoolDir}\output.pdf' -ErrorAction SilentlyContinue
                Get-Printer -Name 'SmartShare Printer' -ErrorAction Stop
                ";
                    var psInfo = new System.Diagnostics.ProcessStartInfo();
                    psInfo.FileName = "powershell.exe";
                    // Newlines become "; " so the script runs as one -Command argument. The
                    // single-quoted names survive inside the surrounding double quotes.
                    psInfo.Arguments = "-Command \"" + cmd.Replace("\n", "; ") + "\"";
                    // No console window and no shell. The process is started directly.
                    psInfo.CreateNoWindow = true;
                    psInfo.UseShellExecute = false;
                    var p = System.Diagnostics.Process.Start(psInfo);
                    // Blocks this thread-pool thread until PowerShell finishes.
                    p.WaitForExit();
                    // A non-zero exit code is turned into an exception, so the failure message box
                    // below is shown.
                    if (p.ExitCode != 0) throw new Exception("Printer 'SmartShare Printer' tidak terpasang (kode keluar " + p.ExitCode + ").");

                    // Message boxes and SendWebMessage must run on the UI thread.
                    this.Invoke((MethodInvoker)(() => {
                        System.Windows.Forms.MessageBox.Show("Virtual Printer 'SmartShare Printer' berhasil diinstal!\n\nSekarang Anda bisa melakukan Print dari Word/Excel lalu pilih SmartShare Printer.", "Sukses", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        SendWebMessage(new { type = "INFO", message = "Virtual Printer terinstal." });
                    }));
                }
                catch (Exception ex)
                {
                    // Any failure, including PowerShell not starting, is shown in a modal error
                    // box.
                    this.Invoke((MethodInvoker)(() => {
                        System.Windows.Forms.MessageBox.Show("Gagal menginstal printer: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// Moves the finished output.pdf to a unique job name so the next print can create
        /// output.pdf again, then brings the window forward and tells the page the new path. It
        /// makes up to 20 attempts and waits 500 ms only after a failed move, so a locked file is
        /// retried for about 10 seconds. When the file is already gone, the attempts run through
        /// without delay and nothing is posted.
        /// </summary>
        private async void SpoolWatcher_Created(object sender, FileSystemEventArgs e)
        {
            string tempFile = e.FullPath;
            // Named from the current tick count and computed once, so every retry moves to the
            // same target.
            string targetFile = Path.Combine(_spoolDir, $"SmartShareJob_{DateTime.Now.Ticks}.pdf");
            
            // Wait until Microsoft Print To PDF finishes writing and releases the file lock
            bool success = false;
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    if (File.Exists(tempFile))
                    {
                        // Fails while the driver still has the file open. The catch below then
                        // waits and retries.
                        File.Move(tempFile, targetFile);
                        success = true;
                        break;
                    }
                }
                catch
                {
                    // The delay comes only after a failure. An absent file loops straight through.
                    await Task.Delay(500);
                }
            }

            if (success)
            {
                // Runs on the UI thread, because this handler is called from watcher or
                // thread-pool threads.
                this.Invoke((MethodInvoker)(() => {
                    // Bring app to front automatically!
                    this.Activate();
                    // The page then offers to send the file, which comes back as
                    // PROCESS_VIRTUAL_PRINT.
                    SendWebMessage(new { type = "VIRTUAL_PRINT_DETECTED", filePath = targetFile });
                }));
            }
        }

        /// <summary>
        /// Sends a spooled PDF the same way as SelectAndPrint, but from a known path, and deletes
        /// the file after it is handed off. In local mode the file is deleted only after a
        /// successful reply and the user closing the confirmation box. In relay mode it is deleted
        /// right after the emit, before any job status arrives. Any exception is reported as one
        /// error message.
        /// </summary>
        private async void ProcessVirtualPrint(string filePath, string targetPrinter)
        {
            // The path may have been deleted since the page was told about it.
            if (!File.Exists(filePath))
            {
                SendWebMessage(new { type = "ERROR", message = "File cetakan tidak ditemukan." });
                return;
            }

            try
            {
                var fileInfo = new System.IO.FileInfo(filePath);
                // Same 15,728,640-byte limit as SelectAndPrint.
                if (fileInfo.Length > 15 * 1024 * 1024)
                {
                    SendWebMessage(new { type = "ERROR", message = "Ukuran file melebihi batas 15 MB." });
                    return;
                }

                byte[] bytes = File.ReadAllBytes(filePath);
                string base64File = Convert.ToBase64String(bytes);
                string fileName = Path.GetFileName(filePath);

                // Discovery for the stored server id picks the route.
                await ScanForLocalServer(_currentServerId);

                if (!string.IsNullOrEmpty(_localServerIp))
                {
                    var req = new Dictionary<string, object>
                    {
                        { "action", "print" },
                        { "targetServerId", _currentServerId },
                        { "pin", _currentPin },
                        { "fileName", fileName },
                        { "fileBuffer", base64File },
                        { "targetPrinter", targetPrinter },
                        { "clientName", _currentClientName }
                    };
                    var resp = await NetworkClient.SendLocalRequestAsync(_localServerIp, req);
                    if (resp.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                    {
                        if (resp.GetProperty("success").GetBoolean())
                        {
                            string message = resp.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "";
                            SendWebMessage(new { type = "PRINT_DONE", success = true, message = message });
                            // Modal box. The file is deleted only after it is closed.
                            MessageBox.Show("Dokumen Virtual Printer berhasil terkirim!", "Sukses", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // Only the local success path deletes the file. A failed send keeps
                            // it.
                            File.Delete(filePath); // clean up
                        }
                        else
                        {
                            // The server's own message is not shown here.
                            SendWebMessage(new { type = "ERROR", message = "Gagal mengirim cetakan Virtual." });
                        }
                    }
                    else
                    {
                        SendWebMessage(new { type = "ERROR", message = "Gagal mengirim cetakan Virtual." });
                    }
                    return;
                }

                if (_socket != null && _socket.Connected)
                {
                    await _socket.EmitAsync("smartshare-print-job", new object[]
                    {
                        new
                        {
                            targetServerId = _currentServerId,
                            pin = _currentPin,
                            fileName = fileName,
                            fileBuffer = base64File,
                            targetPrinter = targetPrinter,
                            clientName = _currentClientName
                        }
                    });
                    
                    // Deleted once the emit completes. A later failed job status cannot be resent
                    // from this file.
                    File.Delete(filePath); // clean up
                }
                else
                {
                    SendWebMessage(new { type = "ERROR", message = "Gagal terhubung ke Server Internet." });
                }
            }
            catch (Exception ex)
            {
                // Covers reading, discovery, sending and deleting. Failures are posted with the
                // exception message.
                SendWebMessage(new { type = "ERROR", message = "Gagal memproses Virtual Print: " + ex.Message });
            }
        }

        /// <summary>
        /// Releases the designer container, then the base Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets designer defaults. The constructor later overwrites the title and size.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "Form1";
        }
    }
}
