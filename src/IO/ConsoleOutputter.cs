/*
 * Redirects Console output into a RichTextBox: Output installs ConsoleWriter as Console.Out, and
 * every write appends to the box and scrolls to the end. Exceptions inside a write are swallowed,
 * so a console write never throws.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using TORDAFEN.NET.Utils;

namespace TORDAFEN.NET.IO
{
    public class ConsoleOutputter
    {
        ConsoleWriter cw = new ConsoleWriter();

        public void ChangeFontColor(Color color)
        {
            if( TextBox != null)
                TextBox.SelectionColor = color;
        }

        public void Output()
        {
            // TextBox must be set first, or the assert fails and Console.Out is left unchanged.
            Assert.NotNull(cw.rtb,"TextBox is null");
            System.Console.SetOut(cw);
        }

        public int LinesWaterMark { set => cw.linesWaterMark = value; }

        public RichTextBox TextBox {
            private get { return cw.rtb; }
            set { cw.rtb = value; }
        }
        class ConsoleWriter : TextWriter
        {
            public override System.Text.Encoding Encoding { get { return System.Text.Encoding.Default; } }
            public RichTextBox rtb;
            public int linesWaterMark = 2048;
            readonly object lock1 = new object();
            public override void Write(char value) { Write(value.ToString()); }
            public override void Write(char[] buffer, int index, int count) { Write(new string(buffer, index, count)); }
            public override void Write(string value)
            {
                try {
                    lock (lock1) {
                        DelegateUtils.Invoke<string>(rtb.AppendText, value);
                        DelegateUtils.Invoke(new System.Action(rtb.ScrollToCaret));

                        // The line-count check runs only when the call is already on the UI
                        // thread; once the box exceeds linesWaterMark lines (2048 by default), all
                        // of its text is cleared, not just the oldest lines.
                        if (rtb.InvokeRequired)
                            return;
                        if (rtb.Lines.Length > linesWaterMark)
                            rtb.Clear();
                    }
                } catch { }
            }
        }
    }
}
