using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        // --- Dateiübertragung ---
        private async Task StartNextTransfer()
        {
            do
            {
                OutgoingTransferRequest request;
                lock (transferQueueLock)
                {
                    if (outgoingTransferQueue.Count == 0) { outgoingTransferWorkerRunning = false; return; }
                    request = outgoingTransferQueue.Dequeue();
                }

                try
                {
                    activeOutgoingTransfer = request;
                    activeTransferStartedUtc = DateTime.UtcNow;
                    UpdateTransferQueueDialog();
                    transferStatus.Text = "Dateien werden geprüft …";
                    List<TransferItem> items = await Task.Run(() => CollectTransferItems(request.Paths));
                    if (items.Count == 0) { transferStatus.Text = "Keine Dateien in der vorgemerkten Auswahl gefunden."; continue; }
                    string name = request.Paths.Length == 1 ? Path.GetFileName(request.Paths[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) : "Mehrere Elemente";
                    await SendTransfer(items, name, request.PasteAtRemoteFocus, request.ClipboardFiles);
                }
                catch (Exception ex)
                {
                    transferStatus.Text = "Dateiübertragung nicht gestartet: " + ex.Message;
                }
                finally
                {
                    activeOutgoingTransfer = null;
                    activeTransferStartedUtc = DateTime.MinValue;
                    UpdateTransferQueueDialog();
                }
            }
            while (connected);

            lock (transferQueueLock)
            {
                outgoingTransferWorkerRunning = false;
            }
        }

        private async Task SendTransfer(List<TransferItem> items, string name, bool pasteAtRemoteFocus = false, bool clipboardFiles = false)
        {
            long total = 0; foreach (TransferItem item in items) total += item.Size;
            CancellationTokenSource cancel = new CancellationTokenSource();
            transferCancel = cancel;
            currentOutgoingBatch = Guid.NewGuid();
            Guid batchId = currentOutgoingBatch;
            if (pasteAtRemoteFocus) clipboardPasteBatches.Add(batchId);
            SetTransferButtons(true);
            transferProgress.Value = 0;
            long sentTotal = 0;
            bool failed = false;
            string? finalMessage = null;
            try
            {
                await WaitForTransferPeer(cancel.Token);
                await SendJson(new Dictionary<string, object?> { { "type", "transfer-batch" }, { "id", batchId.ToString("N") }, { "name", name }, { "totalBytes", total }, { "fileCount", items.Count }, { "clipboardPaste", pasteAtRemoteFocus }, { "clipboardFiles", clipboardFiles } });
                foreach (var item in items)
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    await WaitForTransferPeer(cancel.Token);
                    Guid fileId = Guid.NewGuid();
                    TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
                    lock (fileReadyLock) fileReady[fileId] = ready;
                    await SendJson(new Dictionary<string, object?> { { "type", "file-start" }, { "id", batchId.ToString("N") }, { "fileId", fileId.ToString("N") }, { "relativePath", item.RelativePath }, { "size", item.Size }, { "ticketEligible", item.Size <= TicketAttachmentLimit } });
                    Task timeout = Task.Delay(10000, cancel.Token);
                    Task finished = await Task.WhenAny(ready.Task, timeout);
                    cancel.Token.ThrowIfCancellationRequested();
                    if (finished != ready.Task || !ready.Task.Result) throw new InvalidOperationException("Gegenstelle hat die Datei abgelehnt: " + item.RelativePath);
                    lock (fileReadyLock) fileReady.Remove(fileId);
                    using (FileStream stream = new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileChunkSize, true))
                    {
                        byte[] buffer = new byte[FileChunkSize];
                        long relativeOffset = 0;
                        for (int read; (read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0; relativeOffset += read)
                        {
                            await WaitForTransferPeer(cancel.Token);
                            await SendBytes(BuildFilePacket(fileId, relativeOffset, buffer, read));
                            sentTotal += read;
                            UpdateOutgoingProgress(sentTotal, total, item.RelativePath);
                        }
                    }
                    await WaitForTransferPeer(cancel.Token);
                    await SendDataJson(new Dictionary<string, object?> { { "type", "file-end" }, { "id", batchId.ToString("N") }, { "fileId", fileId.ToString("N") } });
                    WriteTransferLog("Gesendet", item.RelativePath, item.Size, item.Size <= TicketAttachmentLimit, "Erfolgreich");
                }
                await WaitForTransferPeer(cancel.Token);
                await SendDataJson(new Dictionary<string, object?> { { "type", "transfer-end" }, { "id", batchId.ToString("N") } });
                transferStatus.Text = items.Count + " Datei(en) erfolgreich übertragen · " + FormatBytes(total);
            }
            catch (OperationCanceledException)
            {
                failed = true; finalMessage = "Dateiübertragung abgebrochen.";
            }
            catch (Exception ex)
            {
                failed = true; finalMessage = "Übertragung fehlgeschlagen: " + ex.Message;
            }
            finally
            {
                lock (fileReadyLock) fileReady.Clear();
                cancel.Dispose();
                if (ReferenceEquals(transferCancel, cancel)) transferCancel = null;
                currentOutgoingBatch = Guid.Empty;
                SetTransferButtons(false);
            }
            if (failed && connected)
            {
                try { await SendJson(new Dictionary<string, object?> { { "type", "transfer-cancel" }, { "id", batchId.ToString("N") } }); } catch {}
            }
            if (finalMessage != null) transferStatus.Text = finalMessage;
        }

        private async Task SendJson(object value) { byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(value)); await Send(payload, WebSocketMessageType.Text); }

        private async Task WaitForTransferPeer(CancellationToken token)
        {
            while (true)
            {
                Task wait;
                lock (transferPeerLock)
                {
                    if (transferPeerAvailable) return;
                    wait = transferPeerReady.Task;
                }
                Task completed = await Task.WhenAny(wait, Task.Delay(30000, token));
                token.ThrowIfCancellationRequested();
                if (completed != wait) throw new InvalidOperationException("Die Gegenstelle hat die Wiederverbindung nicht rechtzeitig aufgebaut.");
            }
        }
    }
}
