/*
 * Tests AppUtils' global exception logging and ConsoleOutputter against real forms. RunForm starts
 * each form on its own STA thread and returns only after the form has been shown, so the test can
 * reach it through Invoke. Each test closes its form through Invoke when it ends.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TORDAFEN.NET.IO;
using TORDAFEN.NET.Utils;
using Xunit;
using Assert = Xunit.Assert;

namespace TORDAFEN.NET.Tests
{
    /// <summary>
    /// Windows Forms under Xvfb: each test runs a form on its own UI thread.
    /// </summary>
    public class FormsTest
    {
        public FormsTest() { TestLog.Configure(); }

        /// <summary>
        /// onUiThread runs before Application.Run, so handlers it attaches are in place before the
        /// first paint. The test fails if Shown does not come within 10 s.
        /// </summary>
        static Form RunForm(Action<Form> onUiThread)
        {
            Form form = null;
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                form = new Form();
                onUiThread(form);
                form.Shown += (s, e) => ready.Set();
                Application.Run(form);
            });
            // Windows Forms needs an STA thread, and being a background thread keeps a form that
            // is left open from holding the test process alive.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ready.WaitOne(10000), "form not shown");
            return form;
        }

        [Fact]
        public void GlobalExceptionOnTheFormsThreadIsLogged()
        {
            bool thrown = false;
            Form form = RunForm(f =>
            {
                AppUtils.LogGlobalException();
                // The flag makes Paint throw only once, because every later repaint would
                // otherwise throw again.
                f.Paint += (s, e) => { if (!thrown) { thrown = true; throw new InvalidOperationException("boom on ui"); } };
            });
            Assert.True(TestLog.Until(() => TestLog.Has("boom on ui")));
            form.Invoke(new Action(form.Close));
        }

        [Fact]
        public void ConsoleOutputLandsInTheTextBox()
        {
            // Output is expected to redirect the console, so the original writer is restored in
            // finally even when an assertion fails.
            TextWriter original = Console.Out;
            RichTextBox box = null;
            Form form = RunForm(f => { box = new RichTextBox(); f.Controls.Add(box); });
            var outputter = new ConsoleOutputter();
            // Output before a TextBox is set must throw AssertException.
            Assert.Throws<AssertException>(() => outputter.Output());
            outputter.TextBox = box;
            outputter.LinesWaterMark = 4;
            try
            {
                outputter.Output();
                form.Invoke(new Action(() => Console.Write("from ui\n")));
                Console.Write("from worker\n");
                Console.Write('!');
                Console.WriteLine();
                // Text written on the UI thread and on this thread is expected in the order
                // written, with "\n" line ends.
                Assert.Equal("from ui\nfrom worker\n!\n", (string)form.Invoke(new Func<string>(() => box.Text)));
                form.Invoke(new Action(() => { Console.WriteLine("three"); Console.WriteLine("four"); }));
                // Five lines have now been written against a watermark of 4, and the test expects
                // only the last line to remain.
                Assert.Equal("four\n", (string)form.Invoke(new Func<string>(() => box.Text)));
                // started makes the worker's writes overlap with the UI thread's. Both must finish
                // within 5 s, so writes from the UI thread and from another thread must not block
                // each other.
                var started = new ManualResetEvent(false);
                var worker = Task.Run(() => { started.Set(); for (int i = 0; i < 100; i++) Console.Write("w"); });
                IAsyncResult ui = form.BeginInvoke(new Action(() => { started.WaitOne(); for (int i = 0; i < 100; i++) Console.Write("u"); }));
                Assert.True(ui.AsyncWaitHandle.WaitOne(5000) && worker.Wait(5000), "writers deadlocked");
            }
            finally { Console.SetOut(original); }
            form.Invoke(new Action(form.Close));
        }
    }
}
