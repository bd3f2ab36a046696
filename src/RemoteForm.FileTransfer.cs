/*
 * Moves files and clipboard text between the two ends of a remote session, using JSON control
 * messages and binary chunk packets. On the sending side, files picked in dialogs or pasted from
 * the clipboard are queued by PrepareAndSend. A single worker, RunQueuedTransfers, hands each
 * request to SendTransfer, which announces a batch, then for each file waits for a reply, streams
 * packets and waits for a final confirmation. Replies complete those waits through the fileReady
 * map guarded by fileReadyLock, and the transferPeer fields pause chunk sending while the
 * connection is restored. On the receiving side, incoming messages are routed to handlers that
 * register the batch, open a temporary file per file and append chunks strictly in offset order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Reacts to a released key. A released Ctrl+V or Shift+Insert can trigger sending
        /// clipboard files; other paste-like combinations and released modifier keys only record
        /// the current clipboard state. A host that has not allowed control ignores all of it.
        /// </summary>
        private async Task HandleRemoteKeyUp(KeyEventArgs e)
        {
            if (isHost && !allowControl.Checked)
            {
                return;
            }
            if ((e.Control || e.Alt || e.Shift)
                && (e.KeyCode == Keys.V || e.KeyCode == Keys.Insert))
            {
                // The short delay lets the clipboard settle after the paste gesture before it is
                // read.
                await Task.Delay(180);
                // Einfügen ist Strg+V oder Umschalt+Einfg; Umschalt+V ist ein großes V.
                if (!e.Alt && (e.Control ? e.KeyCode == Keys.V : e.KeyCode == Keys.Insert) && ClipboardContainsFiles())
                {
                    // Ctrl+Alt+V, for example, fails the Alt check and only records the clipboard
                    // instead of sending files.
                    await SendClipboardFilesForPaste();
                }
                else
                {
                    PrimeClipboard();
                }
                return;
            }
            if (e.KeyCode == Keys.ControlKey
                || e.KeyCode == Keys.ShiftKey
                || e.KeyCode == Keys.Menu)
            {
                // Releasing Ctrl, Shift or Alt on its own records the clipboard, so the stored
                // values match what is on it now.
                PrimeClipboard();
            }
        }

        /// <summary>
        /// Clipboard access can throw, for example when another process holds the clipboard open;
        /// any failure counts as no files.
        /// </summary>
        private bool ClipboardContainsFiles()
        {
            try
            {
                return Clipboard.ContainsFileDropList()
                    && Clipboard.GetFileDropList().Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the file list currently on the clipboard and queues it with both the
        /// paste-at-focus and clipboard-files flags set. The paths are read before anything is
        /// queued.
        /// </summary>
        private async Task SendClipboardFilesForPaste()
        {
            if (!connected || isHost && !allowControl.Checked)
            {
                return;
            }
            StringCollection files;
            try
            {
                files = Clipboard.GetFileDropList();
                // Records the list as the last known clipboard content right after reading it.
                PrimeClipboard();
            }
            catch
            {
                return;
            }
            // The StringCollection is copied into a plain array because PrepareAndSend takes a
            // string array.
            string[] paths = new string[files.Count];
            for (int i = 0; i < files.Count; i++)
            {
                paths[i] = files[i];
            }
            try
            {
                // PrepareAndSend only queues the request and returns at once. Errors raised while
                // queuing are shown in the status line.
                await PrepareAndSend(paths, true, true);
            }
            catch (Exception exception)
            {
                transferStatus.Text = exception.Message;
            }
        }

        /// <summary>
        /// Stores the current clipboard text and file list as the last known values. Read failures
        /// reset both to empty strings.
        /// </summary>
        private void PrimeClipboard()
        {
            try
            {
                lastClipboardText = Clipboard.ContainsText()
                    ? Clipboard.GetText() : "";
                lastClipboardFiles = Clipboard.ContainsFileDropList()
                    ? ClipboardFileKey(Clipboard.GetFileDropList()) : "";
            }
            catch
            {
                lastClipboardText = "";
                lastClipboardFiles = "";
            }
        }

        /// <summary>
        /// Builds one comparable string from a file list by joining its paths with a newline. Two
        /// entries a and b give "a\nb"; an empty list gives an empty string.
        /// </summary>
        private static string ClipboardFileKey(StringCollection files)
        {
            List<string> paths = new List<string>();
            foreach (string item in files)
            {
                paths.Add(item);
            }
            return String.Join("\n", paths.ToArray());
        }

        /// <summary>
        /// Dispatches the JSON message types of the clipboard and file-transfer protocol by their
        /// type string. It returns true when the type was handled here and false for any other
        /// type.
        /// </summary>
        private bool ProcessFeatureMessage(
            string type, Dictionary<string, object> message)
        {
            if (type == "clipboard-text")
            {
                ReceiveClipboardText(Get(message, "text"));
                return true;
            }
            if (type == "transfer-batch") { ReceiveBatch(message); return true; }
            if (type == "file-start") { ReceiveFileStart(message); return true; }
            if (type == "file-end") { ReceiveFileEnd(message); return true; }
            if (type == "transfer-end")
            {
                ReceiveTransferEnd(message);
                return true;
            }
            if (type == "transfer-cancel")
            {
                ReceiveTransferCancel(message);
                return true;
            }
            if (type == "file-ready")
            {
                // The same handler serves the reply to file-start and the reply to file-end. Only
                // the accepted flag differs between the two message types.
                CompleteFileReady(message, true);
                return true;
            }
            if (type == "file-rejected")
            {
                CompleteFileReady(message, false);
                return true;
            }
            if (type == "transfer-paste-ready")
            {
                CompleteClipboardFilePaste(message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the side that registered the batch for paste at focus. The id is removed under
        /// the lock, so only the first matching message acts and duplicates or unknown ids are
        /// ignored.
        /// </summary>
        private void CompleteClipboardFilePaste(
            Dictionary<string, object> message)
        {
            Guid id;
            if (!Guid.TryParse(Get(message, "id"), out id))
            {
                return;
            }
            bool pasteBatch;
            lock (fileReadyLock)
            {
                pasteBatch = clipboardPasteBatches.Remove(id);
            }
            if (!pasteBatch)
            {
                return;
            }
            // The paste is posted to the UI thread. After a 120 ms pause, SendKeys sends Ctrl+V to
            // whichever window has focus on this machine.
            BeginInvoke((Action)(async () => {
                try
                {
                    await Task.Delay(120);
                    SendKeys.SendWait("^v");
                    transferStatus.Text =
                        "Dateien in das aktuelle Explorer-/Desktop-Ziel eingefügt.";
                }
                catch (Exception exception)
                {
                    transferStatus.Text = exception.Message;
                }
            }));
        }

        /// <summary>
        /// Puts text received from the peer on the local clipboard. This is skipped when sync is
        /// off, when a host has not allowed control, or when the UTF-8 size exceeds
        /// MaxClipboardBytes.
        /// </summary>
        private void ReceiveClipboardText(string textValue)
        {
            if (!syncClipboard.Checked || isHost && !allowControl.Checked
                || Encoding.UTF8.GetByteCount(textValue)
                > MaxClipboardBytes)
            {
                return;
            }
            try
            {
                // Clipboard writes run synchronously through Invoke on the UI thread, because the
                // WinForms clipboard needs an STA thread. Any failure is swallowed silently.
                Invoke((Action)(() => {
                    try
                    {
                        // The last known text is set before the clipboard changes, so the stored
                        // value already matches the incoming text.
                        lastClipboardText = textValue;
                        Clipboard.SetText(textValue);
                        transferStatus.Text =
                            "Text aus der Gegenstelle wurde in die Zwischenablage kopiert.";
                    }
                    catch
                    {
                    }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Routes a binary message by its content. File packets are handled on both sides. On the
        /// viewer side, a delta screen packet or otherwise a full frame is shown. On the host,
        /// binary data that is not a file packet is ignored.
        /// </summary>
        private void ProcessBinaryMessage(byte[] data)
        {
            if (IsFilePacket(data))
            {
                ProcessFileChunk(data);
                return;
            }
            if (!isHost && IsDeltaScreenPacket(data))
            {
                ProcessDeltaScreenPacket(data);
                return;
            }
            if (!isHost)
            {
                AppendVideoFrame(data);
                ShowFrame(data);
            }
        }

        /// <summary>
        /// A file packet has a 28-byte header: the four ASCII bytes CTF1, a 16-byte file id and an
        /// 8-byte offset. A packet of exactly 28 bytes passes this check with an empty payload.
        /// </summary>
        private static bool IsFilePacket(byte[] data)
        {
            return data != null && data.Length >= 28
                && data[0] == (byte)'C' && data[1] == (byte)'T'
                && data[2] == (byte)'F' && data[3] == (byte)'1';
        }

        /// <summary>
        /// Lets the user pick one or more existing files and queues them as one transfer request.
        /// </summary>
        private async Task SelectFilesAndSend()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Dateien zur Gegenstelle senden";
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                await PrepareAndSend(dialog.FileNames);
            }
        }
        /// <summary>
        /// Lets the user pick a single folder, which is queued as one request and later expanded
        /// recursively.
        /// </summary>
        private async Task SelectFolderAndSend()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description =
                    "Ordner zur Gegenstelle senden";
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                await PrepareAndSend(new[] { dialog.SelectedPath });
            }
        }
        /// <summary>
        /// Queues a transfer request and returns a completed task at once, so awaiting callers
        /// never wait for the transfer itself. It returns without queuing when the session is not
        /// connected or there are no paths.
        /// </summary>
        private Task PrepareAndSend(
            string[] paths, bool pasteAtRemoteFocus = false,
            bool clipboardFiles = false)
        {
            if (!connected || paths == null || paths.Length == 0)
            {
                return Task.FromResult(0);
            }
            // The array is cloned so later changes by the caller cannot alter the queued request.
            // Source and target labels are also fixed at this point.
            string[] safePaths = (string[])paths.Clone();
            bool startWorker = false;
            int depth;
            lock (transferQueueLock)
            {
                outgoingTransferQueue.Enqueue(new OutgoingTransferRequest(
                    safePaths, pasteAtRemoteFocus, clipboardFiles,
                    LocalTransferSource(), LocalTransferTarget()));
                // Depth counts the waiting requests plus one if a transfer is running, which is
                // signalled by transferCancel being non-null. With one transfer active and a
                // second request just queued, depth is 2 and the status reports two transfers in
                // the queue.
                depth = outgoingTransferQueue.Count
                    + (transferCancel == null ? 0 : 1);
                // The flag is tested and set under the same lock that the worker uses when it
                // stops, so only one worker runs at a time.
                if (!outgoingTransferWorkerRunning)
                {
                    outgoingTransferWorkerRunning = true;
                    startWorker = true;
                }
            }
            transferStatus.Text = depth > 1
                ? "Dateiauswahl vorgemerkt · " + depth
                  + " Übertragungen in Warteschlange."
                : "Dateiauswahl wird für die Übertragung vorbereitet …";
            ShowTransferQueueDialog();
            UpdateTransferQueueDialog();

            if (startWorker)
            {
                // The worker is started without being awaited. It begins on the calling thread,
                // and its awaits resume on the captured context.
                Task work = RunQueuedTransfers();
                work.ContinueWith(ignored => { },
                    TaskScheduler.Default);
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Drains the queue one request at a time until it is empty or the form is disposed. The
        /// active request and its start time are published under the queue lock for the dialog and
        /// the rate calculation.
        /// </summary>
        private async Task RunQueuedTransfers()
        {
            while (!IsDisposed)
            {
                OutgoingTransferRequest request;
                lock (transferQueueLock)
                {
                    // Stopping and clearing the running flag happen inside the same lock as the
                    // check. A PrepareAndSend call that runs right after this therefore starts a
                    // new worker instead of leaving its request stranded.
                    if (outgoingTransferQueue.Count == 0)
                    {
                        outgoingTransferWorkerRunning = false;
                        activeOutgoingTransfer = null;
                        activeTransferStartedUtc = DateTime.MinValue;
                        break;
                    }
                    request = outgoingTransferQueue.Dequeue();
                    activeOutgoingTransfer = request;
                    activeTransferStartedUtc = DateTime.UtcNow;
                }
                UpdateTransferQueueDialog();
                try
                {
                    transferStatus.Text =
                        "Bereite Übertragung vor …";
                    var items = BuildTransferItems(request.Paths);
                    // The name is a label for the batch. A single folder C:\Data\Reports with
                    // files gives "Reports.zip", and a single file gives its own file name. Any
                    // other selection gives the default name.
                    string name = request.Paths.Length == 1
                        && Directory.Exists(request.Paths[0])
                        && items.Count > 0
                        ? new DirectoryInfo(request.Paths[0]).Name
                          + ".zip"
                        : (request.Paths.Length == 1
                            && items.Count == 1
                            ? items[0].RelativePath : "Dateiauswahl.zip");
                    await SendTransfer(items, name,
                        request.PasteAtRemoteFocus,
                        request.ClipboardFiles);
                }
                catch (Exception exception)
                {
                    // A failing request only updates the status, and the loop goes on with the
                    // next queued request.
                    transferStatus.Text = exception.Message;
                }
                finally
                {
                    lock (transferQueueLock)
                    {
                        // The active entry is cleared only if it still refers to this request.
                        if (activeOutgoingTransfer == request)
                        {
                            activeOutgoingTransfer = null;
                        }
                    }
                    UpdateTransferQueueDialog();
                }
            }
            UpdateTransferQueueDialog();
        }

        /// <summary>
        /// Expands the selected paths into a flat list of files with the relative paths used on the
        /// receiving side. A path that is neither a file nor a folder aborts the whole selection
        /// with FileNotFoundException.
        /// </summary>
        private static List<TransferItem> BuildTransferItems(string[] paths)
        {
            var result = new List<TransferItem>();
            long total = 0;
            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    AddTransferItem(result, path, Path.GetFileName(path),
                        ref total);
                }
                else if (Directory.Exists(path))
                {
                    // Trailing separators are trimmed so the folder's own name can be taken as the
                    // prefix. For C:\Data\Reports\, the prefix is Reports, and the file
                    // C:\Data\Reports\sub\a.txt becomes Reports\sub\a.txt.
                    string root = path.TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    string prefix = Path.GetFileName(root);
                    foreach (string file in Directory.GetFiles(
                        root, "*", SearchOption.AllDirectories))
                    {
                        string relative = prefix + Path.DirectorySeparatorChar +
                            file.Substring(root.Length).TrimStart(
                            Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar);
                        AddTransferItem(result, file, relative, ref total);
                    }
                }
                else
                {
                    throw new FileNotFoundException(
                        "Pfad wurde nicht gefunden", path);
                }
                // The file count is checked after each selected path, so one large folder is
                // enumerated in full before the limit applies.
                if (result.Count > 10000)
                {
                    throw new InvalidOperationException(
                        "Maximal 10.000 Dateien pro Übertragung.");
                }
            }
            return result;
        }

        /// <summary>
        /// Adds one file after checking its own size and the running total of the whole selection
        /// against MaxTransferBytes. The total is passed by reference so every path in the
        /// selection adds to the same sum.
        /// </summary>
        private static void AddTransferItem(
            List<TransferItem> result, string path, string relative,
            ref long total)
        {
            long length = new FileInfo(path).Length;
            if (length > MaxTransferBytes)
            {
                throw new InvalidOperationException(
                    "Datei ist größer als 20 GB: "
                    + Path.GetFileName(path));
            }
            total += length;
            if (total > MaxTransferBytes)
            {
                throw new InvalidOperationException(
                    "Die Auswahl ist insgesamt größer als 20 GB.");
            }
            result.Add(new TransferItem(path, relative, length));
        }

        /// <summary>
        /// Sends one batch. The order is: transfer-batch, then per file file-start, a wait for
        /// file-ready or file-rejected, the data packets, file-end and a wait for the confirming
        /// reply, and finally transfer-end. Cancellation or an error sends transfer-cancel instead.
        /// </summary>
        private async Task SendTransfer(
            List<TransferItem> items, string name,
            bool pasteAtRemoteFocus = false,
            bool clipboardFiles = false)
        {
            // The limits are checked again here, with checked arithmetic, independently of how the
            // item list was built.
            if (items == null || items.Count == 0
                || items.Count > 10000)
            {
                throw new InvalidOperationException(
                    "Die Auswahl enthält keine gültigen Dateien.");
            }
            long total = 0;
            foreach (var item in items)
            {
                if (item.Size < 0 || item.Size > MaxTransferBytes)
                {
                    throw new InvalidOperationException(
                        "Eine Datei überschreitet das Transferlimit.");
                }
                checked { total += item.Size; }
                if (total > MaxTransferBytes)
                {
                    throw new InvalidOperationException(
                        "Die Dateiübertragung überschreitet 20 GB.");
                }
            }

            Guid batchId = Guid.NewGuid();
            // A non-null transferCancel marks a transfer as running for PrepareAndSend and
            // CancelOutgoingTransfer. It is reset to null in the finally block.
            transferCancel = new CancellationTokenSource();
            var token = transferCancel.Token;
            SetTransferButtons(true);
            transferProgress.Value = 0;
            bool queued = false;
            long done = 0;
            try
            {
                transferStatus.Text = "Übertragung wird angefragt · "
                    + name + " · " + FormatBytes(total);
                await SendJson(new Dictionary<string, object> {
                    {"type", "transfer-batch"},
                    {"id", batchId.ToString("N")},
                    {"name", name},
                    {"totalBytes", total.ToString()},
                    {"fileCount", items.Count.ToString()},
                    {"clipboardPaste", pasteAtRemoteFocus},
                    {"clipboardFiles", clipboardFiles}
                });
                // For a paste batch the id is kept in clipboardPasteBatches past the end of this
                // method. Setting queued stops the finally block from removing it, so a later
                // transfer-paste-ready reply can still find it.
                if (pasteAtRemoteFocus)
                {
                    lock (fileReadyLock)
                    {
                        clipboardPasteBatches.Add(batchId);
                    }
                    queued = true;
                }
                await WaitForTransferPeer(token);
                transferStatus.Text =
                    "Dateiübertragung aktiv · " + FormatBytes(total);
                // This pause can be cancelled; a cancel during it raises TaskCanceledException,
                // which the OperationCanceledException branch handles.
                await Task.Delay(450, token);

                foreach (TransferItem item in items)
                {
                    Guid fileId = Guid.NewGuid();
                    string file = item.Path;
                    transferStatus.Text = "Bereite Übertragung vor · "
                        + item.RelativePath;
                    // The completion source is registered before file-start is sent, so a reply
                    // that arrives immediately still finds its entry.
                    TaskCompletionSource<bool> ready =
                        new TaskCompletionSource<bool>();
                    lock (fileReadyLock)
                    {
                        fileReady[fileId] = ready;
                    }
                    await SendJson(new Dictionary<string, object> {
                        {"type", "file-start"},
                        {"id", batchId.ToString("N")},
                        {"fileId", fileId.ToString("N")},
                        {"relativePath", item.RelativePath.Replace(
                            Path.AltDirectorySeparatorChar,
                            Path.DirectorySeparatorChar)},
                        {"size", item.Size.ToString()}
                    });
                    // A reply must arrive within 30 seconds. On timeout the entry is removed, and
                    // a cancel is reported as cancellation rather than as a timeout.
                    if (await Task.WhenAny(
                        ready.Task, Task.Delay(TimeSpan.FromSeconds(30), token)) != ready.Task)
                    {
                        lock (fileReadyLock)
                        {
                            fileReady.Remove(fileId);
                        }
                        token.ThrowIfCancellationRequested();
                        throw new TimeoutException(
                            "Keine Rückmeldung vom Empfangsprozess.");
                    }
                    bool accepted;
                    try
                    {
                        accepted = await ready.Task;
                    }
                    finally
                    {
                        lock (fileReadyLock)
                        {
                            fileReady.Remove(fileId);
                        }
                    }
                    if (!accepted)
                    {
                        throw new InvalidOperationException(
                            "Gegenstelle hat die Datei nicht angenommen.");
                    }

                    // The file is opened with FileShare.ReadWrite, so files that other processes
                    // still have open for writing can be read.
                    using (FileStream stream = new FileStream(
                        file, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite, FileChunkSize, false))
                    {
                        byte[] chunk = new byte[FileChunkSize];
                        long offset = 0;
                        // The loop stops at the declared size or at end of file, whichever comes
                        // first. It waits for the peer before every chunk, so a reconnect pauses
                        // the transfer between chunks.
                        while (offset < item.Size)
                        {
                            token.ThrowIfCancellationRequested();
                            await WaitForTransferPeer(token);
                            int count = stream.Read(chunk, 0, chunk.Length);
                            if (count <= 0)
                            {
                                break;
                            }
                            // The packet offset is the number of bytes already sent for this file.
                            // The receiver requires it to equal the count it has received so far.
                            byte[] packet = BuildFilePacket(
                                fileId, offset, chunk, count);
                            await SendBinary(packet);
                            offset += count;
                            done = checked(done + count);
                            // Progress is in tenths of a percent over the whole batch. For
                            // example, 500,000 of 2,000,000 bytes gives 250, shown as 25.0 %.
                            int permille = total <= 0 ? 1000
                                : (int)Math.Min(1000L, done * 1000L / total);
                            transferProgress.Value = permille;
                            UpdateOutgoingProgress(done, total,
                                item.RelativePath);
                        }
                    }
                    // Erst die Antwort des Empfängers auf file-end bestätigt,
                    // dass die Datei vollständig angekommen ist.
                    TaskCompletionSource<bool> arrived =
                        new TaskCompletionSource<bool>();
                    lock (fileReadyLock)
                    {
                        // A fresh completion source is registered under the same file id.
                        // CompleteFileReady then resolves it with the receiver's reply to
                        // file-end.
                        fileReady[fileId] = arrived;
                    }
                    await SendJson(new Dictionary<string, object> {
                        {"type", "file-end"},
                        {"id", batchId.ToString("N")},
                        {"fileId", fileId.ToString("N")},
                        {"actualSize", item.Size.ToString()}
                    });
                    // The file counts as whole only if a reply arrives within 30 seconds and that
                    // reply is file-ready. A file-rejected reply or a timeout counts as failed.
                    bool whole = await Task.WhenAny(arrived.Task,
                        Task.Delay(TimeSpan.FromSeconds(30), token))
                        == arrived.Task && arrived.Task.Result;
                    lock (fileReadyLock)
                    {
                        fileReady.Remove(fileId);
                    }
                    token.ThrowIfCancellationRequested();
                    // The log entry is written whether the file succeeded or failed, before a
                    // failure ends the batch.
                    WriteTransferLog("Gesendet", item.RelativePath,
                        item.Size, item.Size <= TicketAttachmentLimit,
                        whole ? "Erfolgreich" : "Fehlgeschlagen");
                    if (!whole)
                    {
                        throw new InvalidOperationException(
                            "Gegenstelle hat die Datei nicht angenommen.");
                    }
                }
                await SendJson(new Dictionary<string, object> {
                    {"type", "transfer-end"},
                    {"id", batchId.ToString("N")}
                });
                transferProgress.Value = 1000;
                transferStatus.Text = pasteAtRemoteFocus
                    ? "Dateien werden in das aktuelle Ziel eingefügt · "
                        + name
                    : (queued
                    ? "Dateien an die Gegenstelle übergeben · " + name
                    : "Dateiübertragung abgeschlossen · " + name);
            }
            catch (OperationCanceledException)
            {
                // A sender cancel tells the receiver that the whole batch is abandoned. An empty
                // file id stands for no single file.
                await SendJson(new Dictionary<string, object> {
                    {"type", "transfer-cancel"},
                    {"id", batchId.ToString("N")},
                    {"fileId", ""},
                    {"reason", "Vom Absender abgebrochen."}
                });
                transferStatus.Text = "Dateiübertragung abgebrochen.";
            }
            catch (Exception exception)
            {
                // The cancel notice is sent on a best-effort basis, since the error may have been
                // the lost connection itself.
                try
                {
                    await SendJson(new Dictionary<string, object> {
                        {"type", "transfer-cancel"},
                        {"id", batchId.ToString("N")},
                        {"fileId", ""},
                        {"reason", exception.Message}
                    });
                }
                catch
                {
                }
                transferStatus.Text = "Dateiübertragung fehlgeschlagen: "
                    + exception.Message;
            }
            finally
            {
                if (!queued)
                {
                    lock (fileReadyLock)
                    {
                        clipboardPasteBatches.Remove(batchId);
                    }
                }
                // Clearing the token and restoring the buttons happens on every exit path, so the
                // next queued request can start cleanly.
                transferCancel = null;
                SetTransferButtons(false);
            }
        }

        /// <summary>
        /// Marks the peer as unavailable and creates a new completion source for
        /// WaitForTransferPeer to wait on. Repeated calls during one outage do nothing after the
        /// first.
        /// </summary>
        private void PauseTransferForPeerReconnect()
        {
            lock (transferPeerLock)
            {
                if (!transferPeerAvailable)
                {
                    return;
                }
                transferPeerAvailable = false;
                transferPeerReady =
                    new TaskCompletionSource<bool>();
            }
            if (transferCancel != null)
            {
                transferStatus.Text =
                    "Dateiübertragung pausiert · Verbindung wird "
                    + "wiederhergestellt …";
            }
        }

        /// <summary>
        /// Marks the peer as available again and completes the pending completion source. This
        /// wakes any WaitForTransferPeer waiting on it, and sending continues with the next chunk
        /// at the current offset.
        /// </summary>
        private void ResumeTransferAfterPeerReconnect()
        {
            TaskCompletionSource<bool> ready;
            lock (transferPeerLock)
            {
                transferPeerAvailable = true;
                ready = transferPeerReady;
            }
            ready.TrySetResult(true);
            if (transferCancel != null)
            {
                transferStatus.Text =
                    "Dateiübertragung wird an der letzten Stelle "
                    + "fortgesetzt …";
            }
        }

        /// <summary>
        /// Returns as soon as the peer is available. Otherwise it waits in steps of up to one
        /// second for the reconnect signal, about three minutes in all, which is 181 steps from 0
        /// to 180. It throws at once when the session is disconnected or the token is cancelled.
        /// </summary>
        private async Task WaitForTransferPeer(
            System.Threading.CancellationToken token)
        {
            const int WaitSeconds = 180;
            bool announcedWait = false;
            for (int second = 0; second <= WaitSeconds; second++)
            {
                token.ThrowIfCancellationRequested();
                if (!connected)
                {
                    throw new InvalidOperationException(
                        "Fernwartungsverbindung ist nicht aktiv.");
                }
                Task ready;
                lock (transferPeerLock)
                {
                    if (transferPeerAvailable)
                    {
                        ready = null;
                    }
                    else
                    {
                        // A missing or already completed source is replaced, so the wait never
                        // returns early on a stale signal.
                        if (transferPeerReady == null
                            || transferPeerReady.Task.IsCompleted)
                        {
                            transferPeerReady =
                                new TaskCompletionSource<bool>();
                        }
                        ready = transferPeerReady.Task;
                    }
                }
                if (ready == null)
                {
                    return;
                }
                if (!announcedWait)
                {
                    announcedWait = true;
                    transferStatus.Text =
                        "Dateiübertragung wartet auf Verbindung · "
                        + "startet automatisch beim Wiedereintritt.";
                }
                // The one-second timeout brings the loop back regularly to recheck the token and
                // the connected flag.
                if (await Task.WhenAny(ready,
                    Task.Delay(TimeSpan.FromSeconds(1), token))
                    == ready)
                {
                    return;
                }
            }
            throw new TimeoutException(
                "Die Fernwartungsverbindung wurde nicht innerhalb von 3 Minuten "
                + "wiederhergestellt.");
        }

        /// <summary>
        /// Builds the 28-byte header read by IsFilePacket and ProcessFileChunk, followed by count
        /// payload bytes. With count 65536, the packet is 65564 bytes long.
        /// </summary>
        private static byte[] BuildFilePacket(
            Guid fileId, long offset, byte[] source, int count)
        {
            byte[] result = new byte[28 + count];
            result[0] = (byte)'C';
            result[1] = (byte)'T';
            result[2] = (byte)'F';
            result[3] = (byte)'1';
            Buffer.BlockCopy(fileId.ToByteArray(), 0, result, 4, 16);
            // BitConverter writes the offset in the machine's byte order. ProcessFileChunk reads
            // it back the same way with ToInt64 at byte 20.
            Buffer.BlockCopy(BitConverter.GetBytes(offset), 0,
                result, 20, 8);
            Buffer.BlockCopy(source, 0, result, 28, count);
            return result;
        }

        private async Task SendDataJson(object value)
        {
            await SendJson(value);
        }

        private async Task SendBinary(byte[] packet)
        {
            await SendBytes(packet, WebSocketMessageType.Binary);
        }

        /// <summary>
        /// Cancels only the token of the running transfer. Waiting requests stay queued, and the
        /// worker moves on to the next one.
        /// </summary>
        private async Task CancelOutgoingTransfer()
        {
            if (transferCancel == null || transferCancel.IsCancellationRequested)
            {
                return;
            }
            transferStatus.Text =
                "Dateiübertragung wird abgebrochen …";
            transferCancel.Cancel();
            await Task.FromResult(0);
        }

        /// <summary>
        /// The send buttons are enabled only while idle and connected. The cancel button is enabled
        /// only while a transfer runs.
        /// </summary>
        private void SetTransferButtons(bool running)
        {
            sendFiles.Enabled = !running && connected;
            sendFolder.Enabled = !running && connected;
            cancelTransfer.Enabled = running;
            UpdateSupportTransferButtons(!running && connected);
        }

        /// <summary>
        /// Shows the progress figures for the outgoing transfer in the status line and in the queue
        /// dialog. The rate is measured from the time the worker took the request, which includes
        /// preparation and any waiting.
        /// </summary>
        private void UpdateOutgoingProgress(
            long done, long total, string file)
        {
            int permille = total <= 0 ? 1000
                : (int)Math.Min(1000L, done * 1000L / total);
            transferProgress.Value = permille;
            TimeSpan elapsed = activeTransferStartedUtc == DateTime.MinValue
                ? TimeSpan.Zero
                : DateTime.UtcNow - activeTransferStartedUtc;
            double seconds = elapsed.TotalSeconds;
            // Below a quarter of a second no rate is computed. For example, 10 MB sent in 5 s
            // gives 2 MB/s, and with 30 MB in total the remaining time is 10 s.
            double rate = seconds < 0.25 ? 0.0 : done / seconds;
            TimeSpan remaining = rate <= 0.0 || total <= done
                ? TimeSpan.Zero
                : TimeSpan.FromSeconds((total - done) / rate);
            string metrics = FormatBytes(done) + " von "
                + FormatBytes(total) + " · "
                + (permille / 10.0).ToString("0.0") + " %"
                + (rate > 0.0
                    ? " · " + FormatRate(rate) + " · Restzeit "
                      + FormatDuration(remaining)
                    : " · Geschwindigkeit wird ermittelt …");
            transferStatus.Text = "Sende " + file + " · " + metrics;
            UpdateTransferQueueMetrics(metrics);
        }

        /// <summary>
        /// Labels this end as the source: the technician name or the machine name on the viewer
        /// side, and the machine name on the host side.
        /// </summary>
        private string LocalTransferSource()
        {
            if (!isHost)
            {
                return "Techniker " + (String.IsNullOrWhiteSpace(technicianName)
                    ? Environment.MachineName : technicianName);
            }
            return "Client " + Environment.MachineName;
        }

        /// <summary>
        /// Labels the other end as the target. On the viewer side it uses the matching available
        /// target's name, or else the session code in upper case; a generic label replaces empty
        /// names.
        /// </summary>
        private string LocalTransferTarget()
        {
            if (isHost)
            {
                return "Techniker " + (String.IsNullOrWhiteSpace(technicianName)
                    ? "Fernwartung" : technicianName);
            }
            AvailableTarget target = FindAvailableTarget(session.Text.Trim());
            string name = target == null ? session.Text.Trim().ToUpperInvariant()
                : target.Name;
            return "Client " + (String.IsNullOrWhiteSpace(name)
                ? "Fernwartung" : name);
        }

        /// <summary>
        /// Shows the queue dialog, creating it the first time. Closing the dialog only hides it, so
        /// the dialog and its label and list fields stay valid for later updates.
        /// </summary>
        private void ShowTransferQueueDialog()
        {
            if (transferQueueDialog != null && !transferQueueDialog.IsDisposed)
            {
                transferQueueDialog.Show();
                transferQueueDialog.BringToFront();
                return;
            }
            Form dialog = new Form();
            transferQueueDialog = dialog;
            dialog.Text = "JALDELIA · Dateiübertragung";
            dialog.Size = new Size(735, 440);
            dialog.MinimumSize = new Size(735, 440);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.ShowInTaskbar = false;
            dialog.BackColor = Color.White;
            dialog.Controls.Add(new Label {
                Text = "Dateiübertragung",
                Location = new Point(22, 18),
                Size = new Size(675, 30),
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                ForeColor = Color.FromArgb(31, 67, 52)
            });
            transferQueueCurrent = new Label {
                Location = new Point(22, 56),
                Size = new Size(675, 45),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 68, 61)
            };
            dialog.Controls.Add(transferQueueCurrent);
            transferQueueMetrics = new Label {
                Location = new Point(22, 103),
                Size = new Size(675, 25),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(85, 100, 92)
            };
            dialog.Controls.Add(transferQueueMetrics);
            transferQueueList = new ListBox {
                Location = new Point(22, 138),
                Size = new Size(675, 210),
                Font = new Font("Consolas", 9),
                HorizontalScrollbar = true
            };
            dialog.Controls.Add(transferQueueList);
            Button cancel = new Button {
                Text = "Übertragungen abbrechen",
                Location = new Point(372, 365),
                Size = new Size(180, 34)
            };
            cancel.Click += async delegate {
                await CancelOutgoingTransfer();
            };
            Button background = new Button {
                Text = "Im Hintergrund",
                Location = new Point(562, 365),
                Size = new Size(135, 34)
            };
            background.Click += delegate { dialog.Hide(); };
            dialog.Controls.Add(cancel);
            dialog.Controls.Add(background);
            dialog.FormClosing += delegate (object sender,
                FormClosingEventArgs e) {
                e.Cancel = true;
                dialog.Hide();
            };
            // The dialog is owned by the technician session window while that window exists, and
            // otherwise by this form.
            dialog.Show(technicianSessionWindow == null
                || technicianSessionWindow.IsDisposed
                ? (IWin32Window)this : technicianSessionWindow);
            UpdateTransferQueueDialog();
        }

        /// <summary>
        /// Rebuilds the list of the active and waiting requests. Calls from another thread are
        /// posted to the dialog's thread, and a failed post is ignored.
        /// </summary>
        private void UpdateTransferQueueDialog()
        {
            if (transferQueueDialog == null
                || transferQueueDialog.IsDisposed
                || transferQueueList == null)
            {
                return;
            }
            if (transferQueueDialog.InvokeRequired)
            {
                try
                {
                    transferQueueDialog.BeginInvoke(
                        (Action)UpdateTransferQueueDialog);
                }
                catch
                {
                }
                return;
            }
            transferQueueList.Items.Clear();
            if (activeOutgoingTransfer != null)
            {
                transferQueueCurrent.Text = "Aktiv: "
                    + activeOutgoingTransfer.Source + "  →  "
                    + activeOutgoingTransfer.Target;
                AddQueueRequestLines("AKTIV", activeOutgoingTransfer);
            }
            else
            {
                transferQueueCurrent.Text = "Keine aktive Dateiübertragung.";
            }
            // The queue is read under its lock because the worker dequeues from it at the same
            // time.
            lock (transferQueueLock)
            {
                foreach (OutgoingTransferRequest request
                    in outgoingTransferQueue)
                {
                    AddQueueRequestLines("WARTET", request);
                }
            }
            if (transferQueueList.Items.Count == 0)
            {
                transferQueueList.Items.Add(
                    "Keine Dateien vorgemerkt.");
            }
            // The default hint is shown only while no metrics have been written yet.
            if (transferQueueMetrics != null
                && String.IsNullOrWhiteSpace(transferQueueMetrics.Text))
            {
                transferQueueMetrics.Text =
                    "Quelle und Ziel werden pro Auswahl fest gespeichert.";
            }
        }

        /// <summary>
        /// Adds one header line per request, then one line per source path, then the destination,
        /// which depends on whether the files are pasted at the focused location.
        /// </summary>
        private void AddQueueRequestLines(
            string state, OutgoingTransferRequest request)
        {
            transferQueueList.Items.Add("[" + state + "] "
                + request.Source + " → " + request.Target);
            foreach (string path in request.Paths)
            {
                transferQueueList.Items.Add("    Quelle: " + path);
            }
            transferQueueList.Items.Add("    Ziel: " + (
                request.PasteAtRemoteFocus
                ? request.Target + " · aktuell fokussierter Explorer/Desktop"
                : request.Target + " · Datei-Zwischenablage"));
        }

        /// <summary>
        /// Sets the metrics line, posting the call to the dialog's thread when needed.
        /// </summary>
        private void UpdateTransferQueueMetrics(string value)
        {
            if (transferQueueDialog == null
                || transferQueueDialog.IsDisposed
                || transferQueueMetrics == null)
            {
                return;
            }
            if (transferQueueDialog.InvokeRequired)
            {
                try
                {
                    transferQueueDialog.BeginInvoke((Action)(() =>
                        UpdateTransferQueueMetrics(value)));
                }
                catch
                {
                }
            }
            else
            {
                transferQueueMetrics.Text = value;
            }
        }

        /// <summary>
        /// Negative rates are clamped to zero and fractions of a byte are dropped before
        /// formatting.
        /// </summary>
        private static string FormatRate(double bytesPerSecond)
        {
            return FormatBytes((long)Math.Max(0.0, bytesPerSecond))
                + "/s";
        }

        // Sitzungsdauer als Stunden:Minuten:Sekunden; ab 24 Stunden zählen die Stunden weiter, kein Tag fällt weg.
        private static string FormatSessionDuration(TimeSpan value)
        {
            // 25 h 3 min 4 s gives "25" followed by ":03:04", that is 25:03:04.
            return ((int)value.TotalHours).ToString("00") + value.ToString("\\:mm\\:ss");
        }

        /// <summary>
        /// Formats a duration as hh:mm:ss from one hour on and as mm:ss below that. 3725 s gives
        /// 01:02:05, and 125 s gives 02:05.
        /// </summary>
        private static string FormatDuration(TimeSpan value)
        {
            if (value.TotalHours >= 1.0)
            {
                return ((int)value.TotalHours).ToString("00") + ":"
                    + value.Minutes.ToString("00") + ":"
                    + value.Seconds.ToString("00");
            }
            return value.Minutes.ToString("00") + ":"
                + value.Seconds.ToString("00");
        }

        /// <summary>
        /// Resolves the sender's pending wait for a file with the receiver's answer. Unknown or
        /// malformed ids are ignored, and TrySetResult makes duplicate replies harmless.
        /// </summary>
        private void CompleteFileReady(Dictionary<string, object> message,
            bool accepted)
        {
            Guid id;
            if (!Guid.TryParse(Get(message, "fileId"), out id))
            {
                return;
            }
            TaskCompletionSource<bool> ready;
            lock (fileReadyLock)
            {
                if (fileReady.TryGetValue(id, out ready))
                {
                    ready.TrySetResult(accepted);
                }
            }
        }

        /// <summary>
        /// Registers an incoming batch after checking its declared size, its file count of 1 to
        /// 10,000 and that its id is new. Invalid or duplicate batches get no reply, so their
        /// file-start messages are later rejected as unknown.
        /// </summary>
        private void ReceiveBatch(Dictionary<string, object> message)
        {
            Guid id;
            if (!Guid.TryParse(Get(message, "id"), out id))
            {
                return;
            }
            long total = LongValue(message, "totalBytes");
            long fileCount = LongValue(message, "fileCount");
            if (total < 0 || total > MaxTransferBytes || fileCount < 1
                || fileCount > 10000 || incomingBatches.ContainsKey(id))
            {
                return;
            }
            string name = SafeName(Get(message, "name"));
            string root = CreateBatchRoot(name, id);
            // Each flag counts as set for "true" in any case or for "1".
            bool paste = String.Equals(
                Get(message, "clipboardPaste"), "true",
                StringComparison.OrdinalIgnoreCase)
                || Get(message, "clipboardPaste") == "1";
            bool clipboardFiles = String.Equals(
                Get(message, "clipboardFiles"), "true",
                StringComparison.OrdinalIgnoreCase)
                || Get(message, "clipboardFiles") == "1";
            incomingBatches[id] = new IncomingBatch(
                id, root, total, (int)fileCount, paste, clipboardFiles);
            BeginInvoke((Action)(() => {
                transferProgress.Value = 0;
                transferStatus.Text = "Empfange " + name + " · "
                    + FormatBytes(total);
            }));
        }

        /// <summary>
        /// Opens the receiving side for one file, or answers file-rejected. A repeated file id is
        /// ignored without a reply.
        /// </summary>
        private void ReceiveFileStart(Dictionary<string, object> message)
        {
            Guid batchId, fileId;
            if (!Guid.TryParse(Get(message, "id"), out batchId)
                || !Guid.TryParse(Get(message, "fileId"), out fileId)
                || incomingFiles.ContainsKey(fileId))
            {
                return;
            }
            if (isHost && !allowControl.Checked)
            {
                SendJson(new Dictionary<string, object> {
                    {"type", "file-rejected"},
                    {"fileId", fileId.ToString("N")}
                });
                return;
            }
            long size = LongValue(message, "size");
            IncomingBatch batch;
            if (size < 0 || size > MaxTransferBytes
                || !incomingBatches.TryGetValue(batchId, out batch))
            {
                SendJson(new Dictionary<string, object> {
                    {"type", "file-rejected"},
                    {"fileId", fileId.ToString("N")}
                });
                return;
            }
            // A file is refused once the declared count is used up, or when the sizes would exceed
            // the batch total. With a total of 100 bytes and 60 already declared, a 50-byte file
            // is refused because 110 > 100.
            if (batch.StartedFiles >= batch.FileCount
                || batch.DeclaredBytes + size > batch.TotalBytes)
            {
                SendJson(new Dictionary<string, object> {
                    {"type", "file-rejected"},
                    {"fileId", fileId.ToString("N")}
                });
                return;
            }
            try
            {
                string relative = Get(message, "relativePath");
                // The destination is resolved under the batch root and made unique. The data first
                // goes to a temporary file beside it, opened with no sharing.
                string destination = SafeDestination(batch.Root, relative);
                destination = UniquePath(destination);
                Directory.CreateDirectory(
                    Path.GetDirectoryName(destination));
                string temporary = destination + ".caropart";
                var incoming = new IncomingFile(batchId, fileId, relative,
                    size, destination, temporary,
                    new FileStream(temporary, FileMode.Create,
                        FileAccess.Write, FileShare.None,
                        FileChunkSize, false));
                // The file and the batch counters are recorded only after the temporary stream has
                // opened. Any failure before that is answered with file-rejected instead.
                incomingFiles[fileId] = incoming;
                batch.StartedFiles++;
                batch.DeclaredBytes += size;
                SendJson(new Dictionary<string, object> {
                    {"type", "file-ready"},
                    {"fileId", fileId.ToString("N")}
                });
            }
            catch
            {
                SendJson(new Dictionary<string, object> {
                    {"type", "file-rejected"},
                    {"fileId", fileId.ToString("N")}
                });
            }
        }

        /// <summary>
        /// Appends one data packet to its open incoming file. Packets for unknown ids, including
        /// files already aborted, are dropped without a reply.
        /// </summary>
        private void ProcessFileChunk(byte[] packet)
        {
            var fileIdBytes = new byte[16];
            Buffer.BlockCopy(packet, 4, fileIdBytes, 0, 16);
            Guid fileId = new Guid(fileIdBytes);
            long offset = BitConverter.ToInt64(packet, 20);
            IncomingFile incoming;
            if (!incomingFiles.TryGetValue(fileId, out incoming))
            {
                return;
            }
            int count = packet.Length - 28;
            try
            {
                // Chunks must arrive in order and must not run past the declared size. For a
                // 100-byte file with 80 bytes received, a 30-byte chunk exceeds the remaining 20
                // and aborts the file.
                if (offset != incoming.Received || count < 0
                    || count > incoming.Size - incoming.Received)
                {
                    throw new InvalidDataException(
                        "Ungültiger Dateiblock.");
                }
                incoming.Stream.Write(packet, 28, count);
                incoming.Received += count;
                IncomingBatch batch;
                if (incomingBatches.TryGetValue(incoming.BatchId, out batch))
                {
                    batch.Received += count;
                    int permille = batch.TotalBytes <= 0 ? 1000
                        : (int)Math.Min(1000L, batch.Received * 1000L
                            / batch.TotalBytes);
                    // The progress value is computed here and then posted to the UI thread
                    // together with the status text.
                    BeginInvoke((Action)(() => {
                        transferProgress.Value = permille;
                        transferStatus.Text = "Empfange "
                            + incoming.RelativePath + " · "
                            + FormatBytes(batch.Received) + " von "
                            + FormatBytes(batch.TotalBytes) + " · "
                            + (permille / 10.0).ToString("0.0") + " %";
                    }));
                }
            }
            catch
            {
                // A bad or unwritable chunk aborts the file and forgets its id, so later chunks
                // for it are ignored.
                incoming.Abort();
                incomingFiles.Remove(fileId);
            }
        }
    }
}
