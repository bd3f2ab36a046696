/*
 * Works through queued outgoing file transfers one at a time while the connection lasts. Each
 * request is taken under a lock, its paths are expanded on a worker thread, and SendTransfer is
 * awaited before the next one starts. The active request and its start time are shared with the
 * queue dialog, which is refreshed before and after each transfer. The worker-running flag is
 * cleared when the queue empties or the connection ends.
 */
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
                    // The empty check and the flag reset share one lock, so they happen together.
                    if (outgoingTransferQueue.Count == 0) { outgoingTransferWorkerRunning = false; return; }
                    request = outgoingTransferQueue.Dequeue();
                }

                try
                {
                    activeOutgoingTransfer = request;
                    activeTransferStartedUtc = DateTime.UtcNow;
                    UpdateTransferQueueDialog();
                    transferStatus.Text = "Dateien werden geprüft …";
                    List<TransferItem> items = await Task.Run(() => BuildTransferItems(request.Paths));
                    // Continue jumps to the while condition, and finally still resets the active
                    // state.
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

            // Reached only after disconnecting; any requests still queued stay there.
            lock (transferQueueLock)
            {
                outgoingTransferWorkerRunning = false;
            }
        }

    }
}
