using System.Drawing;

namespace OblaVan {
    // Ein Bild- oder Monitorstand des Ziel-PCs, wie ihn die Techniker-Symbolleiste
    // für Screenshot, Videoaufnahme und Bildschirmwechsel liest.
    sealed class RemoteScreenPayload {
        public Image Image;
        public byte[] EncodedPayload;
        public int ScreenWidth;
        public int ScreenHeight;
        public bool IsMonitorResponse;
        public int MonitorIndex;
        public int MonitorCount;
        public bool IsEncodedFrame { get { return Image == null && EncodedPayload != null && EncodedPayload.Length > 0; } }
    }
}
