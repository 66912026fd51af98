/*
 * Fixed RGB colours for the viewer's look, plus a loader that builds the window icon from an
 * embedded resource.
 */
using System.Drawing;

namespace PrivateRemote {
    internal static class Brand {
        internal static readonly Color Ink = Color.FromArgb(32, 33, 36);
        internal static readonly Color Line = Color.FromArgb(226, 228, 232);
        internal static readonly Color Accent = Color.FromArgb(22, 119, 255);
        internal static readonly Color Muted = Color.FromArgb(110, 114, 122);
        internal static readonly Color Surface = Color.FromArgb(244, 245, 247);
        // The icon is a blank placeholder shipped as an embedded resource.
        internal static Icon LoadIcon() {
            // A name that matches no embedded resource yields a null stream, and the Icon
            // constructor then throws.
            using (System.IO.Stream stream = typeof(Brand).Assembly.GetManifestResourceStream("PrivateRemote.Brand.ico")) return new Icon(stream);
        }
    }
}
