using System;
using System.Drawing;
using System.Windows.Forms;

namespace EventLens
{
    /// <summary>
    /// Colours and fonts of the light or the dark look. Dark and Scale are read from the settings
    /// "dark" and "scale" once, on first use, so Settings.Load must run before anything touches
    /// Theme; SettingsForm changes them by restarting the program.
    /// </summary>
    internal static class Theme
    {
        public static readonly bool Dark;
        public static readonly double Scale;

        public static readonly Color Text, Muted, Accent, AccentTint, Err, ErrTint, Warn, WarnTint, Ok, OkTint,
            Info, InfoTint, Purple, Crit, RowCrit, Surface, Bg, Chrome, Border, Input, GridLine, Hover, TagBack;

        public static readonly Font F, FB, FSmall, FSmallB, FH1, FH2, FBig, FMono, FSym;

        // The explicit static constructor makes the settings be read at the first use of Theme,
        // not earlier.
        static Theme()
        {
            Dark = Settings.GetBool("dark", false);
            // Clamped so a hand-edited scale cannot make fonts of size zero or huge ones.
            Scale = Math.Max(0.75, Math.Min(1.5, Settings.GetDouble("scale", 1.0)));
            if (Dark)
            {
                Text = Rgb(226, 232, 240); Muted = Rgb(148, 163, 184);
                Accent = Rgb(96, 165, 250); AccentTint = Rgb(30, 58, 95);
                Err = Rgb(248, 113, 113); ErrTint = Rgb(69, 26, 30);
                Warn = Rgb(251, 191, 36); WarnTint = Rgb(66, 50, 15);
                Ok = Rgb(74, 222, 128); OkTint = Rgb(20, 60, 40);
                Info = Rgb(56, 189, 248); InfoTint = Rgb(12, 50, 75);
                Purple = Rgb(167, 139, 250); Crit = Rgb(239, 68, 68); RowCrit = Rgb(60, 30, 34);
                Surface = Rgb(30, 41, 59); Bg = Rgb(15, 23, 42); Chrome = Rgb(22, 32, 50);
                Border = Rgb(51, 65, 85); Input = Rgb(15, 23, 42); GridLine = Rgb(44, 56, 76); Hover = Rgb(41, 53, 72);
            }
            else
            {
                Text = Rgb(30, 41, 59); Muted = Rgb(100, 116, 139);
                Accent = Rgb(37, 99, 235); AccentTint = Rgb(219, 234, 254);
                Err = Rgb(220, 38, 38); ErrTint = Rgb(254, 226, 226);
                Warn = Rgb(180, 83, 9); WarnTint = Rgb(254, 243, 199);
                Ok = Rgb(21, 128, 61); OkTint = Rgb(220, 252, 231);
                Info = Rgb(2, 132, 199); InfoTint = Rgb(224, 242, 254);
                Purple = Rgb(124, 58, 237); Crit = Rgb(185, 28, 28); RowCrit = Rgb(255, 244, 244);
                Surface = Color.White; Bg = Rgb(244, 246, 250); Chrome = Color.White;
                Border = Rgb(224, 228, 236); Input = Color.White; GridLine = Rgb(238, 241, 246); Hover = Rgb(241, 245, 249);
            }
            TagBack = Bg;

            // A font missing here (Segoe UI, Consolas off Windows) is silently replaced by a
            // default one.
            F = Sized("Segoe UI", 9f, FontStyle.Regular);
            FB = Sized("Segoe UI", 9f, FontStyle.Bold);
            FSmall = Sized("Segoe UI", 8f, FontStyle.Regular);
            FSmallB = Sized("Segoe UI", 8f, FontStyle.Bold);
            FH1 = Sized("Segoe UI", 16f, FontStyle.Bold);
            FH2 = Sized("Segoe UI", 12.5f, FontStyle.Bold);
            FBig = Sized("Segoe UI", 20f, FontStyle.Bold);
            FMono = Sized("Consolas", 9f, FontStyle.Regular);
            // The icon font is Segoe Fluent Icons on Windows 11 and Segoe MDL2 Assets on Windows
            // 10. The name of the font actually created tells whether it exists; without either,
            // FSym is the text font and NavItem shows its Fallback glyph.
            FSym = Sized("Segoe Fluent Icons", 12f, FontStyle.Regular);
            if (FSym.Name != "Segoe Fluent Icons")
            {
                FSym = Sized("Segoe MDL2 Assets", 12f, FontStyle.Regular);
                if (FSym.Name != "Segoe MDL2 Assets") FSym = Sized("Segoe UI", 12f, FontStyle.Regular);
            }
        }

        static Color Rgb(int r, int g, int b) { return Color.FromArgb(r, g, b); }
        static Font Sized(string family, float points, FontStyle style) { return new Font(family, (float)(points * Scale), style); }

        /// <summary>
        /// Gives a form the palette: the form takes Bg and Text, which its labels and check boxes
        /// inherit, and every input box inside it takes Input. Other colours set on a control
        /// itself (Ui.Lbl, Ui.Btn, panels) are kept.
        /// </summary>
        public static void Skin(Form f)
        {
            f.BackColor = Bg;
            f.ForeColor = Text;
            SkinInputs(f.Controls);
        }

        static void SkinInputs(Control.ControlCollection cs)
        {
            foreach (Control c in cs)
            {
                // A RichTextBox is a Ui.ReadBox, which keeps its own Surface colours.
                bool input = (c is TextBoxBase && !(c is RichTextBox)) || c is ListBox || c is ComboBox || c is UpDownBase;
                if (input) { c.BackColor = Input; c.ForeColor = Text; }
                SkinInputs(c.Controls);
            }
        }

        // Audit Failure reads as an error and Audit Success as information, as in the report.
        public static Color LevelColor(string level)
        {
            switch (level)
            {
                case "Critical": return Crit;
                case "Error": case "Audit Failure": return Err;
                case "Warning": return Warn;
                default: return Info;
            }
        }

        public static Color LevelTint(string level)
        {
            switch (level)
            {
                case "Critical": case "Error": case "Audit Failure": return ErrTint;
                case "Warning": return WarnTint;
                default: return InfoTint;
            }
        }

        // Knowledge-base tags: Problem, Security, Info, Noise. Drawn on TagBack.
        public static Color TagColor(string tag)
        {
            switch (tag)
            {
                case "Problem": return Err;
                case "Security": return Purple;
                case "Info": return Info;
                default: return Muted;
            }
        }
    }
}
