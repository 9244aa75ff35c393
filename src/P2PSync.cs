/*
 * Pairs two machines through a WebSocket relay and moves files from the sender's source folder
 * into the receiver's destination folder. Start loops until disposed: it connects, registers with
 * role and pair code, and runs MessageLoop until the socket closes. It then resets pairing state
 * and retries after five seconds. Each file travels as a p2p_file_start text message, then binary
 * chunks prefixed with "P2P:" and the pair code, then p2p_file_end carrying a SHA-256. The
 * receiver writes the chunks to a .tmp file, checks the hash, moves the file into place and
 * answers p2p_file_done or p2p_file_error, which frees the sender for the next file.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace HydraBackup;

public class P2PSync : IDisposable
{
    /// <summary>
    /// Read size for outgoing chunks; MessageLoop's buffer is this plus 100 bytes, and longer
    /// messages are rebuilt from several reads.
    /// </summary>
    private const int CHUNK_SIZE = 64 * 1024;
    /// <summary>
    /// The relay's WebSocket address, taken from RelayUrl: https becomes wss and http becomes ws,
    /// then /ws, so the default RelayUrl gives wss://relay.example/ws.
    /// </summary>
    private string RelayWebSocketUrl => System.Text.RegularExpressions.Regex.Replace(_config.RelayUrl, "^http", "ws") + "/ws";

    private readonly BackupConfig _config;
    private readonly Action<string> _log;
    private readonly Action<string> _setStatus;
    private CancellationTokenSource _cts = new();
    private ClientWebSocket? _ws;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// True from p2p_paired until the peer disconnects or the socket drops; SendFile and the sender
    /// loops check it.
    /// </summary>
    private bool _paired;
    /// <summary>
    /// Allows one outgoing file at a time. SendFile sets it, and it is cleared by the receiver's
    /// done or error reply, by a socket lost mid-file, by a send that throws, or by a reconnect.
    /// Files offered while it is set are skipped, not queued.
    /// </summary>
    private bool _transferring;
    private readonly object _transferLock = new();
    /// <summary>
    /// A WebSocket takes one send at a time, and the message loop, the watcher's sends and the
    /// pass over existing files all send, so each SendAsync waits here for the one before.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    // Receiver state
    private string _receiveFileName = "";
    private string _receiveTempPath = "";
    private string _expectedHash = "";
    /// <summary>
    /// Open only between a file start and its end; chunks that arrive while it is null are
    /// discarded.
    /// </summary>
    private FileStream? _receiveStream;
    private long _receivedBytes;
    private long _expectedSize;
    /// <summary>
    /// The answer to a file that was skipped or couldn't be opened at its start. It is sent at the
    /// file's end, once the sender's chunks for it are past, so they can't reach its next file.
    /// </summary>
    private object? _pendingReply;

    private static readonly string LogFile = Path.Combine(AppContext.BaseDirectory, "hydrabackup.log");

    public bool IsConnected => _ws?.State == WebSocketState.Open;
    public bool IsPaired => _paired;

    public P2PSync(BackupConfig config, Action<string> log, Action<string> setStatus)
    {
        _config = config;
        // Every log message also goes to the log file.
        _log = msg => { log(msg); WriteLog(msg); };
        _setStatus = setStatus;
    }

    /// <summary>
    /// Appends a timestamped line; write errors are ignored so logging never stops a transfer.
    /// </summary>
    private static void WriteLog(string msg)
    {
        try { File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n"); } catch { }
    }

    /// <summary>
    /// Runs until Dispose cancels _cts. Any connect or loop failure is logged and followed by a
    /// reconnect. If cancellation comes during the 5-second wait, Task.Delay throws and Start ends
    /// with that exception.
    /// </summary>
    public async Task Start()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await Connect();
                await MessageLoop();
            }
            catch (Exception ex)
            {
                _log($"[P2P] خطأ: {ex.Message}");
            }

            // A new connection must be paired again by the relay, so both flags start over.
            _paired = false;
            _transferring = false;
            _setStatus("غير متصل — إعادة الاتصال...");

            if (!_cts.IsCancellationRequested)
                await Task.Delay(5000, _cts.Token).ConfigureAwait(false);
        }
    }

    private async Task Connect()
    {
        // A ClientWebSocket can't reconnect once used, so the old one is released and a new one is
        // made.
        _ws?.Dispose();
        _ws = new ClientWebSocket();

        _log($"[P2P] جاري الاتصال بـ {RelayWebSocketUrl}...");

        try
        {
            await _ws.ConnectAsync(new Uri(RelayWebSocketUrl), _cts.Token);
        }
        catch (Exception ex)
        {
            _log($"[P2P] فشل الاتصال: {ex.GetType().Name}: {ex.Message}");
            if (ex.InnerException != null)
                _log($"[P2P]   Inner: {ex.InnerException.Message}");
            // Rethrown so Start's catch logs it and schedules the retry.
            throw;
        }

        // Register with pairing code
        await Send(new { type = "p2p_register", role = _config.P2PRole, pairCode = _config.PairCode });

        _log($"[P2P] متصل كـ {_config.P2PRole} — الكود: {_config.PairCode}");
        _setStatus($"متصل — في انتظار الطرف الآخر ({_config.PairCode})");
    }

    private async Task MessageLoop()
    {
        var buffer = new byte[CHUNK_SIZE + 100];

        while (_ws?.State == WebSocketState.Open && !_cts.IsCancellationRequested)
        {
            // A fresh stream per message; frames are appended until EndOfMessage so a message
            // split over several reads arrives whole.
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                // A close frame ends the loop, and Start then reconnects.
                if (result.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            // GetBuffer avoids a copy but can be longer than the data, so len bounds every read
            // below.
            var data = ms.GetBuffer();
            var len = (int)ms.Length;

            // A binary message longer than 10 bytes that begins with "P2P:" is a file chunk and
            // its first 10 bytes are dropped. That matches the sender's header of "P2P:" plus
            // PairCode when the code is six ASCII characters.
            if (result.MessageType == WebSocketMessageType.Binary && len > 10)
            {
                // Check if this is a P2P chunk (starts with "P2P:" 4+ chars)
                var header = Encoding.ASCII.GetString(data, 0, 4);
                if (header == "P2P:")
                {
                    await HandleBinaryChunk(data, 10, len - 10);
                    continue;
                }
            }

            // Parse errors and handler exceptions are swallowed, so a bad message doesn't drop the
            // connection.
            if (result.MessageType == WebSocketMessageType.Text)
            {
                var json = Encoding.UTF8.GetString(data, 0, len);
                try
                {
                    var msg = JsonSerializer.Deserialize<JsonElement>(json);
                    await HandleMessage(msg);
                }
                catch { }
            }
        }
    }

    // ═══════════════════════════════════════════════════
    //  Message handling
    // ═══════════════════════════════════════════════════
    private async Task HandleMessage(JsonElement msg)
    {
        // A message with no "type" throws here, and MessageLoop's catch discards it.
        var type = msg.GetProperty("type").GetString() ?? "";

        switch (type)
        {
            case "p2p_registered":
                _log($"[P2P] تم التسجيل كـ {_config.P2PRole}");
                break;

            case "p2p_paired":
                _paired = true;
                _log("[P2P] ✅ تم الربط مع الطرف الآخر!");
                _setStatus("مربوط ✅");

                // Only the sender watches a folder; the receiver just waits for p2p_file_start.
                if (_config.P2PRole == "sender")
                {
                    // Sender: start watching and syncing
                    StartWatching();
                }
                break;

            case "p2p_peer_disconnected":
                _paired = false;
                _log("[P2P] ⚠️ الطرف الآخر قطع الاتصال");
                _setStatus("الطرف الآخر غير متصل");
                // Stops new watcher events, and the background pass over existing files stops at
                // its next file because _paired is now false.
                StopWatching();
                break;

            case "p2p_error":
                _log($"[P2P] خطأ: {msg.GetProperty("error").GetString()}");
                break;

            // A start or end that fails on the disk, such as a temp file that can't be created or
            // moved into place, is answered with an error, which frees the sender.
            case "p2p_file_start":
                try { await HandleFileStart(msg); }
                catch (Exception ex)
                {
                    _receiveStream?.Dispose();
                    _receiveStream = null;
                    _log($"[P2P] ❌ {_receiveFileName}: {ex.Message}");
                    _pendingReply = new { type = "p2p_file_error", name = _receiveFileName, error = ex.Message };
                }
                break;

            case "p2p_file_end":
                try { await HandleFileEnd(msg); }
                catch (Exception ex)
                {
                    _log($"[P2P] ❌ {_receiveFileName}: {ex.Message}");
                    await Send(new { type = "p2p_file_error", name = _receiveFileName, error = ex.Message });
                }
                break;

            case "p2p_file_done":
                // The receiver's confirmation frees the sender for its next file.
                _transferring = false;
                var doneName = msg.TryGetProperty("name", out var dn) ? dn.GetString() : "";
                _log($"[P2P] ✅ المستقبل أكد استلام: {doneName}");
                _setStatus($"آخر ملف: {doneName}");
                break;

            case "p2p_file_error":
                _transferring = false;
                var errMsg = msg.TryGetProperty("error", out var em) ? em.GetString() : "unknown";
                _log($"[P2P] ❌ خطأ من المستقبل: {errMsg}");
                break;

            case "ping":
                // Keep-alive reply so the relay keeps the connection.
                await Send(new { type = "pong" });
                break;
        }
    }

    // ═══════════════════════════════════════════════════
    //  Sender: Watch & Send files
    // ═══════════════════════════════════════════════════
    private void StartWatching()
    {
        // Checks that the source folder is set and exists, then replaces any earlier watcher. It
        // watches only the top level for new or changed files and sends the files already there in
        // the background.
        var src = _config.SourcePath;
        _log($"[P2P] StartWatching — SourcePath: '{src}'");

        if (string.IsNullOrEmpty(src))
        {
            _log("[P2P] ⚠️ SourcePath فارغ!");
            _setStatus("خطأ: لم يتم تحديد مجلد المصدر");
            return;
        }

        if (!Directory.Exists(src))
        {
            _log($"[P2P] ⚠️ المجلد غير موجود: {src}");
            _setStatus("خطأ: المجلد غير موجود");
            return;
        }

        // Without this, each new pairing would add another watcher and another set of handlers.
        StopWatching();

        _watcher = new FileSystemWatcher(src)
        {
            EnableRaisingEvents = true,
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };

        // Created and Changed can both fire for one file, and Changed can fire many times. Each
        // event schedules its own delayed send, and the extras are dropped by the _transferring
        // check or by the receiver's same-size skip.
        _watcher.Created += async (_, e) => await DebouncedSend(e.FullPath);
        _watcher.Changed += async (_, e) => await DebouncedSend(e.FullPath);

        // Send all existing files first
        var existingFiles = Directory.GetFiles(src);
        _log($"[P2P] مراقبة المجلد: {src} ({existingFiles.Length} ملفات موجودة)");
        _setStatus($"مربوط ✅ — {existingFiles.Length} ملفات");

        // Runs off the message loop, which must stay free to receive the receiver's replies.
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000); // give receiver time to set up
            foreach (var file in existingFiles)
            {
                // Each file waits for the receiver's answer to the one before, which clears
                // _transferring, so the pass doesn't skip it. Stops early when unpaired or disposed.
                while (_transferring && _paired && !_cts.IsCancellationRequested) await Task.Delay(200);
                if (_cts.IsCancellationRequested || !_paired) break;
                try { await SendFile(file); }
                catch (Exception ex) { _transferring = false; _log($"[P2P] خطأ إرسال {Path.GetFileName(file)}: {ex.Message}"); }
            }
            _log("[P2P] انتهت مراجعة الملفات الموجودة");
        });
    }

    private void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    private async Task DebouncedSend(string filePath)
    {
        // Each event waits 5 s before its send; earlier waits aren't cancelled, so every event
        // leads to its own attempt.
        await Task.Delay(5000); // wait for file to finish writing

        if (!_paired || _cts.IsCancellationRequested) return;
        // This runs from the watcher's async void handlers, where an escaping exception would end
        // the process; a failed send frees the next one, as in the pass over existing files.
        try { await SendFile(filePath); }
        catch (Exception ex) { _transferring = false; _log($"[P2P] خطأ إرسال {Path.GetFileName(filePath)}: {ex.Message}"); }
    }

    private async Task SendFile(string filePath)
    {
        // A file skipped here is only tried again when the watcher reports it again.
        if (_transferring)
        {
            _log($"[P2P] تخطي (نقل جاري): {Path.GetFileName(filePath)}");
            return;
        }

        if (!_paired || _ws?.State != WebSocketState.Open)
        {
            _log("[P2P] تخطي (غير مربوط)");
            return;
        }

        if (!File.Exists(filePath))
        {
            _log($"[P2P] تخطي (غير موجود): {filePath}");
            return;
        }

        var fi = new FileInfo(filePath);
        // Files under 1024 bytes are never sent.
        if (fi.Length < 1024) // skip files under 1KB
        {
            _log($"[P2P] تخطي (صغير جداً): {fi.Name} ({fi.Length}B)");
            return;
        }

        // Check if file is locked
        try
        {
            // Opening with FileShare.None fails while another process holds the file, which is
            // taken to mean it is still being written. After the 5-second wait the method returns
            // without retrying.
            using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None)) { }
        }
        catch
        {
            _log($"[P2P] الملف مقفل، تأجيل: {fi.Name}");
            await Task.Delay(5000);
            return;
        }

        // Claimed under a lock, so two sends that both passed the check above can't both start.
        lock (_transferLock)
        {
            if (_transferring) return;
            _transferring = true;
        }
        var fileName = fi.Name;
        // The hash is taken before streaming, so a file that changes during the send fails the
        // receiver's check with "Hash mismatch".
        var hash = ComputeHash(filePath);

        _log($"[P2P] إرسال: {fileName} ({SyncEngine.FormatSize(fi.Length)})");
        _setStatus($"إرسال: {fileName}...");

        // Notify receiver: file start
        await Send(new { type = "p2p_file_start", name = fileName, size = fi.Length, sha256 = hash });
        // A fixed pause; p2p_file_ack from the receiver isn't waited for.
        await Task.Delay(500); // give receiver time to open file

        // Prepare signed chunk header
        var codeBytes = Encoding.ASCII.GetBytes($"P2P:{_config.PairCode}");

        // Stream file in chunks
        using var fs = File.OpenRead(filePath);
        var chunk = new byte[CHUNK_SIZE];
        long sent = 0;
        int read;

        while ((read = await fs.ReadAsync(chunk, 0, CHUNK_SIZE)) > 0)
        {
            // If the socket drops mid-file the flag is cleared so the next connection can send;
            // the receiver's .tmp is left as it is.
            if (_ws?.State != WebSocketState.Open)
            {
                _transferring = false;
                return; // connection lost
            }

            // Each chunk is a separate binary message of header then data, for example a 10-byte
            // header plus a 65,536-byte read gives 65,546 bytes.
            var payload = new byte[codeBytes.Length + read];
            Buffer.BlockCopy(codeBytes, 0, payload, 0, codeBytes.Length);
            Buffer.BlockCopy(chunk, 0, payload, codeBytes.Length, read);

            await _sendLock.WaitAsync();
            try { await _ws.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, true, _cts.Token); }
            finally { _sendLock.Release(); }
            // Drives the progress check below, which only runs for files over 1,000,000 bytes. For
            // 5,000,000 bytes the step is 500,000, and after 8 chunks sent is 524,288, whose
            // remainder 24,288 is under CHUNK_SIZE, so 10% is shown.
            sent += read;

            // Progress status every 10%
            if (fi.Length > 1_000_000 && sent % (fi.Length / 10) < CHUNK_SIZE)
                _setStatus($"إرسال: {fileName} — {sent * 100 / fi.Length}%");
        }

        // Notify receiver: file end
        await Send(new { type = "p2p_file_end", name = fileName, sha256 = hash, size = fi.Length });
        // _transferring stays set here until the receiver answers done or error.
        _log($"[P2P] اكتمل إرسال: {fileName}");
    }

    // ═══════════════════════════════════════════════════
    //  Receiver: Receive files
    // ═══════════════════════════════════════════════════
    private async Task HandleFileStart(JsonElement msg)
    {
        // Name and size must be present; if either is missing this throws, and HandleMessage keeps
        // an error to answer at the file's end.
        var name = msg.GetProperty("name").GetString()!;
        var size = msg.GetProperty("size").GetInt64();
        _expectedHash = msg.TryGetProperty("sha256", out var h) ? h.GetString() ?? "" : "";
        _receiveFileName = name;
        _expectedSize = size;
        _pendingReply = null;

        var destDir = _config.DestPath;
        if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);

        // The name comes from the sender and is confined to DestPath.
        var destPath = ResolveInside(destDir, name);
        if (destPath == null)
        {
            _log($"[P2P] ❌ اسم ملف غير صالح: {name}");
            await Send(new { type = "p2p_file_error", name, error = "Invalid file name" });
            return;
        }

        // Skip if exists with same size
        if (File.Exists(destPath) && new FileInfo(destPath).Length == _expectedSize)
        {
            // Nothing is opened, so the sender's chunks find no stream, and the done reply waits
            // for its p2p_file_end.
            _log($"[P2P] تخطي (موجود): {name}");
            _pendingReply = new { type = "p2p_file_done", name, verified = true, skipped = true };
            return;
        }

        // Data goes to a .tmp next to the target, so the final name only appears after the hash
        // check.
        _receiveTempPath = destPath + ".tmp";
        // Any unfinished earlier stream is closed, and its .tmp stays on disk.
        _receiveStream?.Dispose();
        _receiveStream = File.Create(_receiveTempPath);
        _receivedBytes = 0;

        _log($"[P2P] استقبال: {name} ({SyncEngine.FormatSize(_expectedSize)})");
        _setStatus($"استقبال: {name}...");

        // Send ack
        await Send(new { type = "p2p_file_ack", name });
    }

    /// <summary>
    /// Writes chunk data in arrival order to the open temp file; the running total isn't compared
    /// with _expectedSize.
    /// </summary>
    private async Task HandleBinaryChunk(byte[] data, int offset, int count)
    {
        if (_receiveStream == null) return;

        await _receiveStream.WriteAsync(data, offset, count);
        _receivedBytes += count;

        // Same 10% progress rule as the sender, for files over 1,000,000 bytes.
        if (_expectedSize > 1_000_000 && _receivedBytes % (_expectedSize / 10) < CHUNK_SIZE)
            _setStatus($"استقبال: {_receiveFileName} — {_receivedBytes * 100 / _expectedSize}%");
    }

    /// <summary>
    /// The stream is flushed and closed before hashing because ComputeHash reopens the temp file.
    /// </summary>
    private async Task HandleFileEnd(JsonElement msg)
    {
        if (_receiveStream == null)
        {
            if (_pendingReply != null) await Send(_pendingReply);
            _pendingReply = null;
            return;
        }

        await _receiveStream.FlushAsync();
        _receiveStream.Dispose();
        _receiveStream = null;

        var name = msg.GetProperty("name").GetString()!;
        // The hash checked is the one in the end message, not the one stored at start.
        var expectedHash = msg.TryGetProperty("sha256", out var h) ? h.GetString() ?? "" : "";
        var destPath = ResolveInside(_config.DestPath, name);
        if (destPath == null)
        {
            _log($"[P2P] ❌ اسم ملف غير صالح: {name}");
            try { File.Delete(_receiveTempPath); } catch { }
            await Send(new { type = "p2p_file_error", name, error = "Invalid file name" });
            return;
        }

        // Verify hash
        var actualHash = ComputeHash(_receiveTempPath);
        // An empty expected hash skips the check, and the file is accepted unverified.
        if (!string.IsNullOrEmpty(expectedHash) && actualHash != expectedHash)
        {
            _log($"[P2P] ❌ تحقق فاشل: {name}");
            try { File.Delete(_receiveTempPath); } catch { }
            await Send(new { type = "p2p_file_error", name, error = "Hash mismatch" });
            return;
        }

        // Move to final location
        try { if (File.Exists(destPath)) File.Delete(destPath); } catch { }
        // The two-argument File.Move throws if the target exists, hence the delete. If that delete
        // failed, this throws, and HandleMessage answers with an error.
        File.Move(_receiveTempPath, destPath);

        _log($"[P2P] ✅ تم استلام: {name} ({SyncEngine.FormatSize(_receivedBytes)})");
        _setStatus($"آخر ملف: {name}");

        // This reply clears the sender's _transferring flag.
        await Send(new { type = "p2p_file_done", name, verified = true });
    }

    // ═══════════════════════════════════════════════════
    //  Helpers
    // ═══════════════════════════════════════════════════
    private async Task Send(object obj)
    {
        // Messages for a closed socket are dropped without error.
        if (_ws?.State != WebSocketState.Open) return;
        var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(obj));
        await _sendLock.WaitAsync();
        try { await _ws.SendAsync(new ArraySegment<byte>(json), WebSocketMessageType.Text, true, _cts.Token); }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Same rule as CloudSync's copy: the full path only when it lies under baseDir, otherwise
    /// null.
    /// </summary>
    private static string? ResolveInside(string baseDir, string name)
    {
        var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var full = Path.GetFullPath(Path.Combine(baseFull, name));
        var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of 64 characters; both sides produce the same form, so the receiver's
    /// plain string comparison matches.
    /// </summary>
    private static string ComputeHash(string filePath)
    {
        using var fs = File.OpenRead(filePath);
        var hash = System.Security.Cryptography.SHA256.HashData(fs);
        return Convert.ToHexString(hash).ToLower();
    }

    public void Dispose()
    {
        // Cancelling ends Start's loop and any pending receive or send, before the watcher,
        // partial stream and socket are released.
        _cts.Cancel();
        StopWatching();
        _receiveStream?.Dispose();
        _ws?.Dispose();
    }
}
