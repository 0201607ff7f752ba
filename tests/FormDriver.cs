/*
 * Hosts the form on the calling test thread and uses a 50 ms timer to record and close each
 * message box, so modal boxes cannot block a test. Tests run one at a time because they share the
 * current directory, Settings.Default and this thread's synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _500082_MarsDataDownloadTool.Tests
{
    /// <summary>
    /// Opens the form as Program does, on the test's thread, and closes every message box it shows,
    /// recording the caption and text of each.
    /// </summary>
    sealed class FormDriver : IDisposable
    {
        public readonly MarsDataDownloadTool Form;
        public readonly List<string> Captions = new List<string>();
        public readonly List<string> Texts = new List<string>();
        private readonly System.Windows.Forms.Timer boxCloser = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly SynchronizationContext previousContext = SynchronizationContext.Current;

        public FormDriver()
        {
            // A Windows Forms context on this thread lets work the form posts back run whenever
            // messages are pumped here; Dispose restores the previous context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new MarsDataDownloadTool();
            Form.Show();
            boxCloser.Tick += (sender, e) =>
            {
                // Any open form other than the main one is taken for a message box. The list is
                // copied first because closing a box changes Application.OpenForms.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList())
                {
                    Captions.Add(box.Text);
                    // The message text is read by reflection from the box's non-public msgbox_text
                    // field.
                    Texts.Add((string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(box));
                    box.Close();
                }
            };
            boxCloser.Start();
        }

        /// <summary>
        /// Looks only among the form's direct child controls.
        /// </summary>
        public Control this[string name] => Form.Controls[name];

        public void Click(string button)
        {
            ((Button)this[button]).PerformClick();
        }

        /// <summary>Pumps the form's messages until done holds, for a minute at most.</summary>
        public void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromMinutes(1))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // The assert comes after the loop, so a timeout fails with the captions seen so far.
            Assert.True(done(), "timed out; message boxes: " + string.Join(", ", Captions));
        }

        public void Dispose()
        {
            // The timer is disposed first, so no tick runs against a closed form.
            boxCloser.Dispose();
            Form.Close();
            Form.Dispose();
            SynchronizationContext.SetSynchronizationContext(previousContext);
        }
    }
}
