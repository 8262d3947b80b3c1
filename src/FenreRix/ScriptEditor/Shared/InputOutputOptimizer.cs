/*
 * Batches text written to a RichTextBoxEx, so that a run in one colour pair is appended in a
 * single call instead of piece by piece. AppendText collects text in PrevText until the foreground
 * or background colour changes; a change first flushes the pending run in its old colours. Setting
 * PrevText turns the 100 ms timer on while text is pending and off once it is empty, and each tick
 * flushes through InvokeFunctionHelper. One lock guards the pending text and colours across
 * AppendText, Clear and the timer callback.
 */
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using FenreRix.UI.Controls.Base;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Reads two threads and output all information to windows form control
    /// </summary>
    internal class InputOutputOptimizer
    {
        private object _AppendTextLocker = new object();
        System.Timers.Timer outputTimer = new System.Timers.Timer();


        private string _prevText = string.Empty;

        private string PrevText
        {
            get
            {
                return _prevText;
            }

            set
            {
                _prevText = value;
                outputTimer.Enabled = !string.IsNullOrEmpty(_prevText);
            }
        }

        Color prevColor = SystemColors.WindowText;
        Color prevBackColorText = SystemColors.Window;

        private RichTextBoxEx richOutput;

        public InputOutputOptimizer(RichTextBoxEx richTextBox1)
        {
            richOutput = richTextBox1;
            outputTimer.Elapsed += Timer_Elapsed;
            outputTimer.Interval = 100;
        }

        /// <summary>
        /// Adds write output to internal collection
        /// </summary>
        public void AppendText(string text, Color colorText, Color backColorText)
        {
            lock (_AppendTextLocker)
            {
                // For example, "a" then "b" in red gather as "ab"; a following blue "c" writes
                // "ab" in red and starts a new run "c".
                if (colorText != prevColor || prevBackColorText != backColorText)
                {
                    WritePrevText();
                    prevColor = colorText;
                    prevBackColorText = backColorText;
                }
                PrevText += text;
            }
        }

        public void Clear()
        {
            lock (_AppendTextLocker)
            {
                // Pending text is written first so that a later timer flush cannot add it after
                // the clear; Refresh runs only when something was written.
                if (WritePrevText())
                {
                    richOutput.Refresh();
                }
                richOutput.Clear();
            }
        }

        /// <summary>
        /// Outputed necessary data if that time excited
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            InvokeFunctionHelper.InvokeFunction(richOutput, () =>
            {
                lock (_AppendTextLocker)
                {
                    WritePrevText();
                }
            });
        }

        /// <summary>
        /// Append a colored line of text
        /// </summary>
        private bool WritePrevText()
        {
            // Returns whether anything was written; emptying PrevText also stops the timer.
            if (!string.IsNullOrEmpty(PrevText))
            {
                richOutput.AppendText(PrevText, prevColor, prevBackColorText);
                PrevText = string.Empty;
                return true;
            }
            return false;
        }
    }
}
