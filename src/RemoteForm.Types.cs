/*
 * Holds the nested data types, shared constants and short event handlers of the remote support
 * form. AvailableTarget, TransferItem and OutgoingTransferRequest are immutable records set once
 * in their constructors. IncomingBatch and IncomingFile keep mutable counters for a file transfer
 * in progress, and IncomingFile writes into a temporary path that becomes the final file only when
 * the byte count matches. MjpegAviWriter streams JPEG frames into an AVI file: it reserves header
 * fields up front and patches them in Complete. The other methods forward UI events to session,
 * settings or tray logic, or post a named action to the remote API and return its dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Web;
using System.Web.Script.Serialization;
using System.Linq;
using System.Text.RegularExpressions;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        /// <summary>
        /// Read-only snapshot of one reachable remote target: identity, session and unattended
        /// data, hardware figures, TA state, service monitoring, tank service and update progress.
        /// Each field is assigned once in the constructor and cannot change afterwards.
        /// </summary>
        private sealed class AvailableTarget
        {
            public readonly string Name;
            public readonly string Session;
            public readonly bool Unattended;
            public readonly string UnattendedSalt;
            public readonly string Challenge;
            public readonly string ClientVersion;
            public readonly string WindowsVersion;
            public readonly string ComputerName;
            public readonly string WindowsUser;
            public readonly int FreeDiskPercent;
            public readonly string Drives;
            public readonly long TotalRamBytes;
            public readonly long FreeRamBytes;
            public readonly string Processor;
            public readonly string LastStatusUtc;
            public readonly bool TaEnabled;
            public readonly string TaStatus;
            public readonly bool TaErrorActive;
            public readonly string TaErrorText;
            public readonly string TaErrorDetectedAtUtc;
            public readonly string TaLastFuelingAtUtc;
            public readonly string TaProduct;
            public readonly string TaLiters;
            public readonly string TaAmount;
            public readonly int TaNullToday;
            public readonly int TaNullYesterday;
            public readonly string TaNullByPump;
            public readonly string TaStatusAtUtc;
            public readonly bool ServiceMonitoringEnabled;
            public readonly bool ServiceMonitoringHealthy;
            public readonly string ServiceMonitoringSummary;
            public readonly string ServiceFailedServices;
            public readonly string ServiceMonitoredServices;
            public readonly string ServiceMonitoredTasks;
            public readonly string ServiceRestartSchedule;
            public readonly string ServiceTaskRestartSchedule;
            public readonly string ServiceCatalog;
            public readonly string TaskCatalog;
            public readonly bool TankServiceInstalled;
            public readonly bool TankServiceActive;
            public readonly string UpdateState;
            public readonly string UpdateMessage;
            public readonly int UpdateProgress;
            public readonly string UpdateStatusAtUtc;
            /// <summary>
            /// The constructor takes every value positionally and stores it unchanged, with no
            /// checks. Because many neighbouring parameters share a type, swapping two strings or
            /// two ints still compiles, so callers must keep the parameter order exactly.
            /// </summary>
            public AvailableTarget(string name, string session, bool unattended, string unattendedSalt, string challenge, string clientVersion,
                string windowsVersion, string computerName, string windowsUser, int freeDiskPercent, string drives,
                long totalRamBytes, long freeRamBytes, string processor, string lastStatusUtc, bool taEnabled,
                string taStatus, bool taErrorActive, string taErrorText, string taErrorDetectedAtUtc, string taLastFuelingAtUtc,
                string taProduct, string taLiters, string taAmount, int taNullToday, int taNullYesterday, string taNullByPump,
                string taStatusAtUtc, bool serviceMonitoringEnabled, bool serviceMonitoringHealthy,
                string serviceMonitoringSummary, string serviceFailedServices, string serviceMonitoredServices,
                string serviceMonitoredTasks, string serviceRestartSchedule, string serviceTaskRestartSchedule,
                string serviceCatalog, string taskCatalog,
                bool tankServiceInstalled, bool tankServiceActive, string updateState,
                string updateMessage, int updateProgress, string updateStatusAtUtc)
            {
                Name = name; Session = session; Unattended = unattended; UnattendedSalt = unattendedSalt; Challenge = challenge; ClientVersion = clientVersion;
                WindowsVersion = windowsVersion; ComputerName = computerName; WindowsUser = windowsUser;
                FreeDiskPercent = freeDiskPercent; Drives = drives; TotalRamBytes = totalRamBytes;
                FreeRamBytes = freeRamBytes; Processor = processor; LastStatusUtc = lastStatusUtc;
                TaEnabled = taEnabled; TaStatus = taStatus; TaErrorActive = taErrorActive; TaErrorText = taErrorText;
                TaErrorDetectedAtUtc = taErrorDetectedAtUtc; TaLastFuelingAtUtc = taLastFuelingAtUtc;
                TaProduct = taProduct; TaLiters = taLiters; TaAmount = taAmount; TaNullToday = taNullToday;
                TaNullYesterday = taNullYesterday; TaNullByPump = taNullByPump; TaStatusAtUtc = taStatusAtUtc;
                ServiceMonitoringEnabled = serviceMonitoringEnabled; ServiceMonitoringHealthy = serviceMonitoringHealthy;
                ServiceMonitoringSummary = serviceMonitoringSummary; ServiceFailedServices = serviceFailedServices;
                ServiceMonitoredServices = serviceMonitoredServices; ServiceMonitoredTasks = serviceMonitoredTasks;
                ServiceRestartSchedule = serviceRestartSchedule; ServiceTaskRestartSchedule = serviceTaskRestartSchedule;
                ServiceCatalog = serviceCatalog; TaskCatalog = taskCatalog;
                TankServiceInstalled = tankServiceInstalled; TankServiceActive = tankServiceActive;
                UpdateState = updateState; UpdateMessage = updateMessage; UpdateProgress = updateProgress;
                UpdateStatusAtUtc = updateStatusAtUtc;
            }
            /// <summary>
            /// Joins name and session with a middle dot and appends the unattended marker only when
            /// Unattended is set. For example, Name "PC1", Session "S7" and Unattended true give
            /// "PC1 · S7 · unbeaufsichtigt".
            /// </summary>
            public override string ToString()
            {
                return Name + " · " + Session + (Unattended ? " · unbeaufsichtigt" : "");
            }
        }
        /// <summary>
        /// Built once from a constant UTF-8 string when the type loads, so every instance sees the
        /// same bytes.
        /// </summary>
        private static readonly byte[] SettingsEntropy = Encoding.UTF8.GetBytes("JaldeLia-Remote-Test-v1");
        /// <summary>
        /// Each of the four adaptive tables has eight entries, so one index from 0 to 7 can pick a
        /// matching value from every table. The values rise with the index: width runs from 360 to
        /// 2560, JPEG quality from 18 to 86, interval from 75 to 240 and frame byte limit from 70
        /// to 1300.
        /// </summary>
        private static readonly int[] AdaptiveWidths = new[] { 360, 480, 640, 800, 1024, 1600, 1920, 2560 };
        private static readonly long[] AdaptiveJpegQualities = new long[] { 18L, 22L, 28L, 36L, 46L, 62L, 74L, 86L };
        private static readonly int[] AdaptiveCaptureIntervals = new[] { 75, 80, 85, 95, 115, 150, 190, 240 };
        private static readonly int[] AdaptiveFrameByteLimits = new[] { 70, 100, 160, 240, 380, 650, 900, 1300 };
        /// <summary>
        /// These levels, 4 to 7, all lie inside the 0–7 range of the eight-entry adaptive tables
        /// above.
        /// </summary>
        private static readonly int[] RequestedAdaptiveLevels = new[] { 4, 5, 6, 7 };
        /// <summary>
        /// Fixed palette for the modern UI. StatusBorderPanel takes ModernBorder as its default
        /// border colour.
        /// </summary>
        private static readonly Color ModernGreen = Color.FromArgb(112, 226, 45);
        private static readonly Color ModernDark = Color.FromArgb(27, 36, 31);
        private static readonly Color ModernSidebar = Color.FromArgb(32, 43, 37);
        private static readonly Color ModernBackground = Color.FromArgb(244, 247, 245);
        private static readonly Color ModernBorder = Color.FromArgb(216, 225, 219);
        private static readonly Color ModernMuted = Color.FromArgb(100, 115, 106);
        private static readonly Color ModernRed = Color.FromArgb(203, 53, 60);
        /// <summary>
        /// A static semaphore with one slot. Across all form instances, at most one holder can be
        /// inside the guarded section at a time.
        /// </summary>
        private static readonly SemaphoreSlim tailscaleLeaseGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Three fixed absolute directories that are searched for TA log files.
        /// </summary>
        private static readonly string[] TaLogDirectories = new[] { @"C:\tm\TA-Log", @"C:\tm\TServer-Log", @"C:\tm\tserver" };
        /// <summary>
        /// A static lock object, so all instances share one lock.
        /// </summary>
        private static readonly object connectionLogSync = new object();

        /// <summary>
        /// Immutable description of one file to send: its local path, the path relative to the
        /// transfer root, and its size in bytes.
        /// </summary>
        private sealed class TransferItem
        {
            public readonly string Path;
            public readonly string RelativePath;
            public readonly long Size;

            public TransferItem(string path, string relativePath, long size)
            {
                Path = path;
                RelativePath = relativePath;
                Size = size;
            }
        }

        /// <summary>
        /// Immutable request for an outgoing transfer. It pairs the path list with flags for
        /// pasting at the remote focus and for clipboard file mode, plus free-text source and
        /// target labels.
        /// </summary>
        private sealed class OutgoingTransferRequest
        {
            public readonly string[] Paths;
            public readonly bool PasteAtRemoteFocus;
            public readonly bool ClipboardFiles;
            public readonly string Source;
            public readonly string Target;

            public OutgoingTransferRequest(string[] paths, bool pasteAtRemoteFocus, bool clipboardFiles, string source, string target)
            {
                Paths = paths;
                PasteAtRemoteFocus = pasteAtRemoteFocus;
                ClipboardFiles = clipboardFiles;
                Source = source;
                Target = target;
            }
        }

        /// <summary>
        /// Per-batch receive state. Id, Root, TotalBytes, FileCount and the clipboard flags are
        /// fixed at creation. Received, DeclaredBytes and StartedFiles are plain mutable counters
        /// with no locking of their own.
        /// </summary>
        private sealed class IncomingBatch
        {
            public readonly Guid Id;
            public readonly string Root;
            public readonly long TotalBytes;
            public readonly int FileCount;
            public readonly bool ClipboardPaste;
            public readonly bool ClipboardFiles;
            public long Received;
            public long DeclaredBytes;
            public int StartedFiles;
            /// <summary>
            /// Filled with the final path of each file that finishes. The list starts empty and is
            /// never replaced, so references to it stay valid.
            /// </summary>
            public readonly List<string> CompletedPaths = new List<string>();

            public IncomingBatch(Guid id, string root, long totalBytes, int fileCount,
                bool clipboardPaste, bool clipboardFiles)
            {
                Id = id;
                Root = root;
                TotalBytes = totalBytes;
                FileCount = fileCount;
                ClipboardPaste = clipboardPaste;
                ClipboardFiles = clipboardFiles;
            }
        }

        /// <summary>
        /// One file being received. Bytes go to Stream, which writes to TempPath. FinalPath
        /// receives the data only through Complete, so a partial download never appears under the
        /// final name.
        /// </summary>
        private sealed class IncomingFile
        {
            public readonly Guid BatchId;
            public readonly Guid Id;
            public readonly string RelativePath;
            public readonly long Size;
            public readonly string FinalPath;
            public readonly string TempPath;
            public readonly FileStream Stream;
            /// <summary>
            /// Must be advanced by whoever writes to Stream. Complete compares it with Size to
            /// decide whether to keep the file.
            /// </summary>
            public long Received;

            public IncomingFile(Guid batchId, Guid id, string relativePath, long size, string finalPath, string tempPath, FileStream stream)
            {
                BatchId = batchId;
                Id = id;
                RelativePath = relativePath;
                Size = size;
                FinalPath = finalPath;
                TempPath = tempPath;
                Stream = stream;
            }

            /// <summary>
            /// Flushes and closes the stream first, so the temporary file is unlocked before it is
            /// deleted or moved. If Received differs from Size, for example 900 of 1000 bytes, the
            /// temp file is deleted and the result is false. Otherwise File.Move renames it to
            /// FinalPath. If that throws, for instance because FinalPath already exists, the catch
            /// deletes the temp file and the result is still false.
            /// </summary>
            public bool Complete()
            {
                try
                {
                    Stream.Flush();
                    Stream.Dispose();
                    if (Received != Size)
                    {
                        if (File.Exists(TempPath)) File.Delete(TempPath);
                        return false;
                    }
                    File.Move(TempPath, FinalPath);
                    return true;
                }
                catch
                {
                    // Cleanup errors are swallowed, so Complete itself never throws. A failure
                    // shows only as a false return.
                    try { if (File.Exists(TempPath)) File.Delete(TempPath); } catch { }
                    return false;
                }
            }

            /// <summary>
            /// Closes the stream and removes the temporary file. Each step is wrapped on its own,
            /// so a failed dispose does not stop the delete, and calling it more than once is
            /// harmless.
            /// </summary>
            public void Abort()
            {
                try { Stream.Dispose(); } catch { }
                try { if (File.Exists(TempPath)) File.Delete(TempPath); } catch { }
            }
        }

        // MJPEG needs a much larger frame budget than H.264, but each frame is independently decodable.
        private sealed class MjpegAviWriter
        {
            /// <summary>
            /// One idx1 record: the chunk offset relative to the movi fourcc and the JPEG length
            /// without padding.
            /// </summary>
            private sealed class AviIndexEntry
            {
                public readonly uint Offset;
                public readonly uint Size;

                public AviIndexEntry(uint offset, uint size)
                {
                    Offset = offset;
                    Size = size;
                }
            }

            private readonly FileStream stream;
            private readonly BinaryWriter writer;
            private readonly List<AviIndexEntry> index = new List<AviIndexEntry>();
            /// <summary>
            /// Positions of header fields written as zero placeholders. Complete overwrites them
            /// once frame count, largest frame and total size are known.
            /// </summary>
            private readonly long riffSizePosition;
            private readonly long totalFramesPosition;
            private readonly long streamLengthPosition;
            private readonly long suggestedBufferPosition;
            private readonly long streamSuggestedBufferPosition;
            private readonly long moviSizePosition;
            private readonly long moviFourCcPosition;
            private uint largestFrame;
            private bool completed;

            public MjpegAviWriter(string path, int width, int height, int framesPerSecond)
            {
                // CreateNew throws if the file already exists, so an existing recording is never
                // overwritten. FileShare.Read lets other processes read the file while it grows,
                // and the buffer is 1 MiB.
                stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 1024 * 1024);
                writer = new BinaryWriter(stream, Encoding.ASCII);

                // RIFF header with a zero size that Complete patches, then the hdrl list. Its size
                // is patched once both headers are written.
                WriteFourCc("RIFF"); riffSizePosition = stream.Position; writer.Write(0U); WriteFourCc("AVI ");
                WriteFourCc("LIST"); long hdrlSizePosition = stream.Position; writer.Write(0U); long hdrlDataStart = stream.Position;
                WriteFourCc("hdrl");
                // avih main header of 56 bytes, which is fourteen 32-bit fields. The first is the
                // frame duration in microseconds, with a minimum frame rate of 1. For example, 10
                // fps gives 1000000 / 10 = 100000, and 0 fps is treated as 1, giving 1000000.
                WriteFourCc("avih"); writer.Write(56U);
                writer.Write((uint)(1000000 / Math.Max(1, framesPerSecond)));
                writer.Write(0U); // maximum bytes per second is not a useful seek metric for a synchronous support recorder
                // Padding granularity is 0, and flags 0x10 mark the file as having an idx1 index,
                // which Complete writes.
                writer.Write(0U); writer.Write(0x00000010U); // HASINDEX
                totalFramesPosition = stream.Position; writer.Write(0U);
                // Initial frames 0 and stream count 1, followed by the suggested buffer size
                // placeholder. Then come width, height and four reserved zero fields, which close
                // the 56 bytes.
                writer.Write(0U); writer.Write(1U); suggestedBufferPosition = stream.Position; writer.Write(0U);
                writer.Write((uint)width); writer.Write((uint)height); writer.Write(0U); writer.Write(0U); writer.Write(0U); writer.Write(0U);

                // strl list for the single video stream. Its size is measured from just after its
                // size field.
                WriteFourCc("LIST"); long strlSizePosition = stream.Position; writer.Write(0U); long strlDataStart = stream.Position;
                WriteFourCc("strl");
                WriteFourCc("strh"); writer.Write(56U);
                // strh stream header of 56 bytes: type vids, handler MJPG, zero flags, priority
                // and language, and zero initial frames. Scale 1 and rate fps give a rate of fps
                // frames per second.
                WriteFourCc("vids"); WriteFourCc("MJPG"); writer.Write(0U); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write(0U);
                writer.Write(1U); writer.Write((uint)Math.Max(1, framesPerSecond));
                writer.Write(0U); streamLengthPosition = stream.Position; writer.Write(0U);
                // The suggested buffer and length are placeholders. Quality is -1, which is the
                // default, and sample size is 0 because frames vary in size. The frame rectangle
                // then runs from 0,0 to width,height, clamped to the short range.
                streamSuggestedBufferPosition = stream.Position; writer.Write(0U); writer.Write(unchecked((uint)-1)); writer.Write(0U);
                writer.Write((short)0); writer.Write((short)0);
                writer.Write((short)Math.Min(short.MaxValue, width)); writer.Write((short)Math.Min(short.MaxValue, height));
                // strf holds a 40-byte BITMAPINFOHEADER: 1 plane, 24 bits, compression MJPG. The
                // image size is width×height×3, clamped to the uint range; for 1920×1080 that is
                // 6220800.
                WriteFourCc("strf"); writer.Write(40U);
                writer.Write(40U); writer.Write(width); writer.Write(height); writer.Write((ushort)1); writer.Write((ushort)24);
                WriteFourCc("MJPG"); writer.Write((uint)Math.Min(uint.MaxValue, (long)width * height * 3L)); writer.Write(0); writer.Write(0); writer.Write(0U); writer.Write(0U);
                // strl is patched before hdrl because strl lies inside hdrl. Both sizes are
                // measured at the same stream position.
                PatchUInt32(strlSizePosition, stream.Position - strlDataStart);
                PatchUInt32(hdrlSizePosition, stream.Position - hdrlDataStart);

                // Opens the movi list. moviFourCcPosition marks the "movi" fourcc, and every idx1
                // offset is measured from it.
                WriteFourCc("LIST"); moviSizePosition = stream.Position; writer.Write(0U); moviFourCcPosition = stream.Position; WriteFourCc("movi");
            }

            /// <summary>
            /// During recording the stream position is the end of the data written so far.
            /// </summary>
            public long BytesWritten { get { return stream == null ? 0L : stream.Position; } }

            /// <summary>
            /// Writes one "00dc" chunk: stream 0, compressed video. The chunk holds a 4-byte length
            /// and the JPEG bytes. An odd length gets one zero pad byte, because RIFF chunks start
            /// on even offsets; the index stores the unpadded length. The first frame has offset 4,
            /// which is just after the movi fourcc.
            /// </summary>
            public void AddFrame(byte[] jpeg)
            {
                if (completed) throw new ObjectDisposedException("MjpegAviWriter");
                long chunkStart = stream.Position; WriteFourCc("00dc"); writer.Write((uint)jpeg.Length);
                writer.Write(jpeg);
                if ((jpeg.Length & 1) != 0) writer.Write((byte)0);
                // The checked cast throws OverflowException once the offset no longer fits in 32
                // bits, at about 4 GiB.
                uint frameOffset = checked((uint)(chunkStart - moviFourCcPosition));
                uint frameSize = (uint)jpeg.Length;
                index.Add(new AviIndexEntry(frameOffset, frameSize));
                if (frameSize > largestFrame) largestFrame = frameSize;
            }

            /// <summary>
            /// Runs only once; later calls return at once. It closes the movi list, appends idx1
            /// and patches every placeholder. Each idx1 entry is 16 bytes with flag 0x10 (key
            /// frame), because every MJPEG frame is a key frame, so 100 frames give a 1600-byte
            /// index. The RIFF size is the file length minus 8, which covers the RIFF id and size
            /// field. The writer and stream are then disposed, after which AddFrame throws
            /// ObjectDisposedException.
            /// </summary>
            public void Complete()
            {
                if (completed) return;
                completed = true;
                long moviEnd = stream.Position;
                // The movi size counts from just after its own size field, so it includes the
                // "movi" fourcc and every frame chunk.
                PatchUInt32(moviSizePosition, moviEnd - (moviSizePosition + 4L));
                WriteFourCc("idx1"); writer.Write((uint)(index.Count * 16));
                foreach (AviIndexEntry entry in index) { WriteFourCc("00dc"); writer.Write(0x00000010U); writer.Write(entry.Offset); writer.Write(entry.Size); }
                long fileEnd = stream.Position;
                PatchUInt32(totalFramesPosition, index.Count); PatchUInt32(streamLengthPosition, index.Count);
                PatchUInt32(suggestedBufferPosition, largestFrame); PatchUInt32(streamSuggestedBufferPosition, largestFrame);
                PatchUInt32(riffSizePosition, fileEnd - 8L);
                stream.Position = fileEnd; writer.Flush(); writer.Dispose(); stream.Dispose();
            }

            private void WriteFourCc(string value) { writer.Write(Encoding.ASCII.GetBytes(value)); }
            /// <summary>
            /// Overwrites a 4-byte field, then restores the write position, so appends continue at
            /// the end. The value is clamped to 0 through uint.MaxValue, so a negative or oversized
            /// length cannot wrap.
            /// </summary>
            private void PatchUInt32(long position, long value)
            {
                long current = stream.Position;
                stream.Position = position;
                writer.Write((uint)Math.Max(0L, Math.Min(uint.MaxValue, value)));
                stream.Position = current;
            }
        }

        /// <summary>
        /// Mutable record for one saved device. Strings default to empty and folder lists to empty
        /// lists, so fields are not null on a fresh instance. By default the disk warning is at 15
        /// percent, offline counts after 15 minutes, and email alerts, auto tickets and start
        /// screenshots are on.
        /// </summary>
        private sealed class KnownDevice
        {
            public bool AutoRecording;
            public int LastFreeDiskPercent;
            public long TotalRamBytes;
            public long FreeRamBytes;
            public bool OfflineAlertEnabled;
            public bool OfflineAlertEmergencyEnabled;
            public long OpenTicketId;
            public bool TaEnabled;
            public bool TaErrorActive;
            public int TaNullToday;
            public int TaNullYesterday;
            public int TaAcknowledgedCount;
            public string Id = "";
            public string Name = "";
            public string Group = "";
            public string Password = "";
            public int DiskWarningPercent = 15;
            public string ComputerName = "";
            public string WindowsUser = "";
            public string ClientVersion = "";
            public string WindowsVersion = "";
            public string Drives = "";
            public string Processor = "";
            public string LastConnectedUtc = "";
            public string LastStatusUtc = "";
            public int OfflineAfterMinutes = 15;
            public string OfflineAlertEmail = "";
            public bool OfflineAlertEmailEnabled = true;
            public bool AutoTicketEnabled = true;
            public bool StartScreenshotEnabled = true;
            public string ActiveSessionTechnician = "";
            public string ActiveSessionStartedUtc = "";
            public string LastRemoteTechnician = "";
            public string LastRemoteEndedUtc = "";
            public string TaStatus = "";
            public string TaErrorText = "";
            public string TaErrorDetectedAtUtc = "";
            public string TaLastFuelingAtUtc = "";
            public string TaProduct = "";
            public string TaLiters = "";
            public string TaAmount = "";
            public string TaNullByPump = "";
            public string TaStatusAtUtc = "";
            public string TaAcknowledgedDate = "";
            public string ServiceMonitorProfile = "";
            public string ServiceMonitoredServices = "";
            public string ServiceMonitoredTasks = "";
            public string Method = "";
            public string HardwareIdentifier = "";
            public string InstalledUpdateRelease = "";
            public List<string> GrantedFolders = new List<string>();
            public List<string> BlockedFolders = new List<string>();
        }

        /// <summary>
        /// Links a device id and KnownDevice to the card panel and labels that show it, so one
        /// device's status can be redrawn without searching the control tree.
        /// </summary>
        private sealed class ModernDeviceCardBinding
        {
            public bool SupportClient;
            public string DeviceId = "";
            public KnownDevice Device;
            public StatusBorderPanel Card;
            public Label Dot;
            public Label Name;
            public Label Details;
            public Label UpdateState;
            public Button UpdateButton;
            public Label Activity;
            public Label TaState;
            public Label TaNull;
            public Label ServiceState;
        }

        /// <summary>
        /// Panel that draws a 2-pixel border in StatusBorderColor. ResizeRedraw repaints the whole
        /// panel on resize, so the border follows the new size.
        /// </summary>
        private sealed class StatusBorderPanel : Panel
        {
            public Color StatusBorderColor = ModernBorder;

            public StatusBorderPanel()
            {
                SetStyle(ControlStyles.ResizeRedraw, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // The rectangle starts at 1,1 and is 3 pixels smaller than the client area, so the
                // 2-pixel pen stays inside it. For example, 200×100 gives 1,1,197,97, and Math.Max
                // keeps at least 1 on tiny panels.
                using (Pen pen = new Pen(StatusBorderColor, 2F))
                    e.Graphics.DrawRectangle(pen, 1, 1,
                        Math.Max(1, ClientSize.Width - 3), Math.Max(1, ClientSize.Height - 3));
            }
        }

        /// <summary>
        /// Flow panel with double buffering and all painting done in WM_PAINT, to reduce flicker
        /// when many cards are redrawn. UpdateStyles applies the new styles to the existing window.
        /// </summary>
        private sealed class BufferedFlowLayoutPanel : FlowLayoutPanel
        {
            public BufferedFlowLayoutPanel()
            {
                SetStyle(ControlStyles.OptimizedDoubleBuffer |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
                UpdateStyles();
            }
        }

        /// <summary>
        /// Plain TA status holder whose Status text defaults to "Deaktiviert" while Enabled is
        /// false.
        /// </summary>
        private sealed class TaSnapshot
        {
            public bool Enabled;
            public bool ErrorActive;
            public int NullToday;
            public int NullYesterday;
            public string Status = "Deaktiviert";
            public string ErrorText = "";
            public string ErrorDetectedAtUtc = "";
            public string LastFuelingAtUtc = "";
            public string Product = "";
            public string Liters = "";
            public string Amount = "";
            public string NullByPump = "";
            public string StatusAtUtc = "";
        }

        private sealed class ServiceMonitorSnapshot
        {
            public bool Healthy;
            public string Summary = "";
            public string Failed = "";
        }

        private sealed class ActiveSupportTechnician
        {
            public DateTime StartedUtc;
            public string ConnectionId = "";
            public string TechnicianId = "";
            public string TechnicianName = "";
            public string CompanyName = "";
        }

        private sealed class TechnicianConnectionEntry
        {
            public DateTime StartedUtc;
            public DateTime EndedUtc;
            public int DurationSeconds;
            public int ScreenshotCount;
            public bool Video;
            public bool StartScreenshot;
            public string ClientId = "";
            public string Alias = "";
            public string ComputerName = "";
            public string WindowsUser = "";
            public string TechnicianId = "";
            public string TechnicianName = "";
            public string CompanyName = "";
            public string EndReason = "";
        }

        private sealed class SupportConnectionEntry
        {
            public DateTime StartedUtc;
            public DateTime EndedUtc;
            public int DurationSeconds;
            public bool Active;
            public string ConnectionId = "";
            public string TechnicianId = "";
            public string TechnicianName = "";
            public string CompanyName = "";
            public string ComputerName = "";
            public string WindowsUser = "";
        }

        /// <summary>
        /// Update description. Each download URL has a matching SHA-256 field, and every string
        /// defaults to empty rather than null.
        /// </summary>
        private sealed class UpdateManifest
        {
            public bool mandatory;
            public string product = "";
            public string version = "";
            public string url = "";
            public string sha256 = "";
            public string serviceUrl = "";
            public string serviceSha256 = "";
            public string tankServiceAppUrl = "";
            public string tankServiceAppSha256 = "";
            public string tankServiceActionsUrl = "";
            public string tankServiceActionsSha256 = "";
            public string taHelperUrl = "";
            public string taHelperSha256 = "";
            public string updaterUrl = "";
            public string updaterSha256 = "";
            public string signerThumbprint = "";
            public string notes = "";
        }

        private sealed class JaldeLiaPendingScreenshot
        {
            public bool Automatic;
            public string Path = "";
        }

        private sealed class JaldeLiaPendingTransfer
        {
            public long Size;
            public string Direction = "";
            public string FileName = "";
            public string Result = "";
        }

        private sealed class JaldeLiaTwoFactorRequiredException : Exception
        {
            public JaldeLiaTwoFactorRequiredException(string message) : base(message) {}
        }

        /// <summary>
        /// WebClient whose requests time out after 15000 milliseconds. The null check leaves the
        /// base result unchanged when no request is created.
        /// </summary>
        private sealed class JaldeLiaWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null) request.Timeout = 15000;
                return request;
            }
        }

        private async void ConnectButton_Click(object s, EventArgs e) { await StartSession(); }

        /// <summary>
        /// Only the viewing side takes focus, and only while connected, so keystrokes reach the
        /// screen control's key handlers.
        /// </summary>
        private void Screen_MouseEnter(object sender, EventArgs e)
        {
            if (!isHost && connected) screen.Focus();
        }
        /// <summary>
        /// On the host, input is dropped while a technician is in control.
        /// ShouldDeferToActiveTechnician also shows the notice and returns before anything is sent.
        /// </summary>
        private async void Screen_KeyDown(object sender, KeyEventArgs e)
        {
            if (!IsDisposed && isHost && ShouldDeferToActiveTechnician("Remote-Tastatur"))
                return;
            await SendKey("key-down", e.KeyValue);
            e.Handled = e.SuppressKeyPress = true;
        }
        private async void Screen_KeyUp(object sender, KeyEventArgs e)
        {
            if (!IsDisposed && isHost && ShouldDeferToActiveTechnician("Remote-Tastatur"))
                return;
            await SendKey("key-up", e.KeyValue);
            e.Handled = e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Each settings control saves all settings as soon as it changes.
        /// </summary>
        private void SaveMirrorCheckBox_CheckedChanged(object sender, EventArgs e) { SaveSettings(); }
        private void SavePasswordCheckBox_CheckedChanged(object sender, EventArgs e) { SaveSettings(); }
        private void UnattendedCheckBox_CheckedChanged(object sender, EventArgs e) { SaveSettings(); }
        private void SettingsControl_Changed(object sender, EventArgs e) { SaveSettings(); }

        private void RemoteForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            HandleRemoteFormClosing(e);
        }

        /// <summary>
        /// Acts only in support mode, when the form is not closing and has just been minimized. A
        /// service management client always goes to the tray; otherwise it does so only when
        /// ShouldUseSupportTray allows. The window is set back to Normal before hiding, so it
        /// reopens restored from the tray.
        /// </summary>
        private void RemoteForm_Resize(object sender, EventArgs e)
        {
            if (!supportMode || modernProgramClosing || WindowState != FormWindowState.Minimized) return;
            if (IsServiceManagementClient())
            {
                WindowState = FormWindowState.Normal;
                HideSupportInTray();
            }
            else if (ShouldUseSupportTray())
            {
                WindowState = FormWindowState.Normal;
                HideSupportInTray();
            }
        }

        private void RefreshModernDevices()
        {
            UpdateModernAvailableDevices(true);
        }

        private void StopSessionRemoteEnded()
        {
            StopSession("Gegenseite oder Relay hat beendet.");
        }

        private Dictionary<string, object> CreateHostTelemetry()
        {
            return CreateHardwareTelemetry("host-telemetry");
        }

        /// <summary>
        /// Runs CollectHostTelemetry on the thread pool and blocks until it finishes.
        /// GetAwaiter().GetResult rethrows the original exception rather than an
        /// AggregateException. The "type" key is then set, replacing any value the collector put
        /// there.
        /// </summary>
        private Dictionary<string, object> CreateHardwareTelemetry(string type)
        {
            Dictionary<string, object> message = System.Threading.Tasks.Task.Run(CollectHostTelemetry).GetAwaiter().GetResult();
            message["type"] = type;
            return message;
        }

        /// <summary>
        /// Returns false unless support mode is on, a session is connected and at least one
        /// technician is active. When it blocks, it also shows the reason naming the input kind, so
        /// callers only return.
        /// </summary>
        private bool ShouldDeferToActiveTechnician(string inputKind)
        {
            if (!supportMode || !connected || activeSupportTechnicians.Count == 0) return false;
            ShowSupportActivity(inputKind + " bleibt gesperrt, solange ein Techniker diesen PC steuert.");
            return true;
        }

        private void CloseForm()
        {
            Close();
        }

        private void ShowTaRestartInputLocked()
        {
            ShowSupportActivity("TA-Neustart: Techniker-Maus und Klicks sind bis zum Abschluss kurz gesperrt.");
        }

        private void ShowTaRestartInputReleased()
        {
            ShowSupportActivity("TA-Neustart abgeschlossen oder abgebrochen: Techniker-Maus und Klicks sind wieder freigegeben.");
        }

        private void ExpandSupportIfCollapsed()
        {
            if (!IsDisposed && supportMode && supportCollapsed)
                SetSupportCollapsed(false);
        }

        private void ShowTankServiceAdminRequired()
        {
            // Tells the user that installing the tank service needs administrator rights, and that
            // the unattended agent will not bypass UAC, so it must be started interactively as
            // administrator.
            ShowModernMessage("ZalmerexTankstellenService", "Ein Techniker hat die Installation angefordert. Dafür werden lokale Administratorrechte benötigt. Der unbeaufsichtigte JALDELIA-Systemagent darf die Windows-UAC-Abfrage nicht umgehen; bitte JALDELIA Support interaktiv als Administrator starten und die Installation bestätigen.", true);
        }

        private void ShowTankServiceInstalled()
        {
            ShowSupportActivity("ZalmerexTankstellenService wurde in C:\\ZalmerexTankstellenService eingerichtet und gestartet.");
        }

        private ServiceMonitorSnapshot CheckMonitoredServicesSnapshot()
        {
            return CheckMonitoredServices();
        }

        /// <summary>
        /// All API calls below post to the same remote-api.php endpoint and differ only in the
        /// action name and payload; most send an empty payload.
        /// </summary>
        private Dictionary<string, object> FetchActiveTechnicians()
        {
            return JaldeLiaPostJson("remote-api.php", "active-technicians", new Dictionary<string, object>());
        }

        private void OpenApiSettings()
        {
            OpenJaldeLiaApiSettings();
        }

        private Dictionary<string, object> TestJaldeLiaApi()
        {
            return JaldeLiaPostJson("remote-api.php", "test", new Dictionary<string, object>());
        }

        /// <summary>
        /// Sends the same "test" action as TestJaldeLiaApi.
        /// </summary>
        private Dictionary<string, object> TestJaldeLiaConnection()
        {
            return JaldeLiaPostJson("remote-api.php", "test", new Dictionary<string, object>());
        }

        private void RefreshModernDeviceList()
        {
            UpdateModernAvailableDevices(true);
        }

        private Dictionary<string, object> FetchNextLaunch()
        {
            return JaldeLiaPostJson("remote-api.php", "launch-next", new Dictionary<string, object>());
        }

        private Dictionary<string, object> FetchNextUpdate()
        {
            return JaldeLiaPostJson("remote-api.php", "update-next", new Dictionary<string, object>());
        }

        /// <summary>
        /// Sends the current alert cursor with the request.
        /// </summary>
        private Dictionary<string, object> FetchTicketAlerts()
        {
            return JaldeLiaPostJson("remote-api.php", "ticket-alerts",
                new Dictionary<string, object> { { "cursor", jaldeLiaAlertCursor } });
        }
    }
}
