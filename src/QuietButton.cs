using System.Drawing;
using System.Windows.Forms;

namespace PrivateRemote {
    // A flat, borderless toolbar button; Primary gives the accented look of a dialog's main action.
    internal sealed class QuietButton : Button {
        private bool primary;
        internal QuietButton(string text, Image image) {
            Text = text; Image = image;
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            Primary = false;
        }
        internal bool Primary {
            get { return primary; }
            set {
                primary = value; BackColor = value ? Brand.Accent : Color.White; ForeColor = value ? Color.White : Brand.Ink;
                FlatAppearance.MouseOverBackColor = value ? ControlPaint.Dark(Brand.Accent, .05f) : Brand.Surface;
            }
        }
    }
}
