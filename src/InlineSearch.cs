using System;

using System.Drawing;

using System.IO;

using System.Runtime.InteropServices;

using System.Windows.Forms;



namespace ZalmeZa

{

    sealed class InlineSearch : TextBox

    {
        /// <summary>
        /// The font is registered at most once per process. Flag 0x10 (FR_PRIVATE) keeps it private
        /// to this process; GDI+ does not see such a font, so it is also added to PrivateFonts for
        /// the box's Font. On failure the box falls back to Segoe UI.
        /// </summary>
        static readonly System.Lazy<bool> FontRegistered =
            new System.Lazy<bool>(delegate

        {
            string path = Path.Combine(
                Path.GetDirectoryName(
                    typeof(InlineSearch).Assembly.Location),
                "Fonts", "IRANSans.ttf");

            if (AddFontResourceEx(path, 0x10, IntPtr.Zero) <= 0)
                return false;
            PrivateFonts.AddFontFile(path);
            return true;
        });

        static readonly System.Drawing.Text.PrivateFontCollection PrivateFonts =
            new System.Drawing.Text.PrivateFontCollection();



        [DllImport("gdi32.dll",
            CharSet = CharSet.Unicode)]

        static extern int AddFontResourceEx(string file,

                                            uint flags,

                                            IntPtr reserved);



        [DllImport("user32.dll",
            CharSet = CharSet.Unicode)]

        static extern IntPtr SendMessage(IntPtr hwnd,

                                         int message,

                                         IntPtr param,

                                         string text);

        /// <summary>
        /// Kept in a field so it is disposed with the control.
        /// </summary>
        readonly Font searchFont;

        readonly string hint;



        public InlineSearch(string hint)

        {
            searchFont = FontRegistered.Value

                ? new Font(PrivateFonts.Families[0], 10.5f)

                : new Font("Segoe UI", 10.5f);

            Font = searchFont;
            this.hint = hint;
            AccessibleName = hint;
            BorderStyle = BorderStyle.None;
            RightToLeft = RightToLeft.Yes;
            BackColor = Color.White;
        }



        protected override void Dispose(bool disposing)

        {
            base.Dispose(disposing);

            if (disposing)
                searchFont?.Dispose();
        }



        protected override void OnHandleCreated(EventArgs e)

        {
            base.OnHandleCreated(e);

            // 0x1501 is EM_SETCUEBANNER, which shows the hint while the box is empty. It is sent
            // on every handle creation because a recreated handle loses it.
            SendMessage(Handle, 0x1501, IntPtr.Zero, hint);
        }
    }

}
