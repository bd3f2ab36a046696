using System.Drawing;
using System.Windows.Forms;

namespace OblaVan
{
    // Farben der Menüs in der Markenoberfläche: helle Fläche, orange Auswahl, navyblaue Ränder.
    internal sealed class ZalmerexMenuColors : ProfessionalColorTable
    {
        private static readonly Color Cream = Color.FromArgb(238, 244, 248);
        private static readonly Color Orange = Color.FromArgb(253, 166, 27);
        private static readonly Color OrangeLight = Color.FromArgb(254, 181, 59);
        private static readonly Color Navy = Color.FromArgb(8, 32, 56);
        private static readonly Color Border = Color.FromArgb(25, 72, 106);

        public override Color ToolStripDropDownBackground { get { return Cream; } }
        public override Color MenuBorder { get { return Border; } }
        public override Color MenuItemBorder { get { return Orange; } }
        public override Color MenuItemSelected { get { return OrangeLight; } }
        public override Color MenuItemSelectedGradientBegin { get { return OrangeLight; } }
        public override Color MenuItemSelectedGradientEnd { get { return Orange; } }
        public override Color MenuItemPressedGradientBegin { get { return Orange; } }
        public override Color MenuItemPressedGradientMiddle { get { return Orange; } }
        public override Color MenuItemPressedGradientEnd { get { return Orange; } }
        public override Color MenuStripGradientBegin { get { return Orange; } }
        public override Color MenuStripGradientEnd { get { return Orange; } }
        public override Color ImageMarginGradientBegin { get { return Cream; } }
        public override Color ImageMarginGradientMiddle { get { return Cream; } }
        public override Color ImageMarginGradientEnd { get { return Cream; } }
        public override Color CheckBackground { get { return OrangeLight; } }
        public override Color CheckSelectedBackground { get { return Orange; } }
        public override Color CheckPressedBackground { get { return Orange; } }
        public override Color SeparatorDark { get { return Border; } }
        public override Color SeparatorLight { get { return Cream; } }
        public override Color ButtonSelectedBorder { get { return Navy; } }
    }
}
