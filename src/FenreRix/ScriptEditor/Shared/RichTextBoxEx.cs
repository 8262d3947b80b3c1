using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Provides extension for RichTextBox.
    /// </summary>
    class RichTextBoxEx : RichTextBox
    {
        #region Constants
        private const uint EM_GETLINECOUNT = 0x00BA;
        private const uint EM_LINESCROLL = 0xB6;
        private const uint EM_GETFIRSTVISIBLELINE = 0xCE;
        #endregion

        #region Private members

        /// <summary>
        /// The font.
        /// </summary>
        private Font _Font;

        /// <summary>
        /// The external vertical scroll bar.
        /// </summary>
        private VScrollBar _scrollBar = null;

        /// <summary>
        /// Indicates whether the event was subscribed.
        /// </summary>
        private bool _scrollBarInitialized = false;

        /// <summary>
        /// Mouse wheel measured in delta.
        /// </summary>
        private int _WheelDelta;

        /// <summary>
        /// Mouse wheel measured in lines.
        /// </summary>
        private int _WheelScrollLines;
        #endregion

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageA(IntPtr hwnd, uint wMsg, IntPtr wParam, IntPtr lParam);
        #region Properties

        /// <summary>
        /// An external vertical scroll bar.
        /// </summary>
        public VScrollBar ExternalVScrollbar
        {
            get { return _scrollBar; }
            set 
            { 
                if (_scrollBarInitialized)
                {
                    _scrollBar.Scroll -= new ScrollEventHandler(ExternalScrollBar_Scroll);
                    _scrollBarInitialized = false;
                }
                _scrollBar = value; 
                InitializeExternalBar(); 
            }
        }

        /// <summary>
        /// Initializes an external bar.
        /// </summary>
        private void InitializeExternalBar()
        {
            if (!_scrollBarInitialized && _scrollBar != null)
            {
                // The handler is subscribed once per bar. The setter lets go of the bar before, so
                // only the bar assigned last drives scrolling.
                _scrollBar.Scroll += new ScrollEventHandler(ExternalScrollBar_Scroll);
                _scrollBarInitialized = true;
            }
        }
        
        /// <summary>
        /// Hendles the Scroll event of the external bar.
        /// </summary>
        /// <param name="sender">Event source.</param>
        /// <param name="e">Event agrs.</param>
        private void ExternalScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            // Dragging the external bar sets the first visible line, which scrolls the box to
            // match.
            this.FirstVisibleLine = e.NewValue;
        }

        /// <summary>
        /// Mouse wheel measured in delta.
        /// </summary>
        private int WheelDelta
        {
            get
            {
                // Zero means not yet read; the system value is read once and then cached.
                if (_WheelDelta == 0)
                {
                    _WheelDelta = SystemInformation.MouseWheelScrollDelta;
                }
                return _WheelDelta;
            }
        }
        
        /// <summary>
        /// Mouse wheel measured in lines.
        /// </summary>
        private int WheelScrollLines
        {
            get
            {
                if (_WheelScrollLines == 0)
                {
                    _WheelScrollLines = SystemInformation.MouseWheelScrollLines;
                }
                return _WheelScrollLines;
            }
        }
        #endregion

        /// <summary>
        /// Desides whether need to srcoll down or up.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch of 120 with 3 scroll lines gives -120/120*3 = -3, scrolling up three
            // lines. The sign is flipped because positive delta means wheel up. Integer division
            // drops partial notches, so deltas under one notch do nothing.
            Scroll(-e.Delta / WheelDelta * WheelScrollLines);
            // Marked handled, so the native control does not scroll by the wheel as well.
            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            if (handled != null)
                handled.Handled = true;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.UpdateExternalBarSettings();
        }

        protected override void OnVScroll(EventArgs e)
        {
            base.OnVScroll(e);
            this.UpdateExternalBarValue();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            this.UpdateExternalBarSettings();
        }

        /// <summary>
        /// Moves the cursor to the start of wrapped rich text box.
        /// </summary>
        public void MoveCursorToStart()
        {
            Select(0, 0);
        }

        /// <summary>
        /// Moves the cursor to the end of wrapped rich text box.
        /// </summary>
        public void MoveCursorToEnd()
        {
            // The selection start is clamped to the text end, so this puts the caret after the
            // last character.
            Select(int.MaxValue, 0);
        }

        /// <summary>
        /// Appends the text.
        /// </summary>
        /// <param name="strText">Text to append.</param>
        /// <param name="clrFore">Desired foreground color.</param>
        /// <param name="clrBack">Desired background color.</param>
        public void AppendText(string strText, Color clrFore, Color clrBack)
        {
            Select(int.MaxValue, 0);

            // Colours are compared by ARGB value with those at the end of the text, so named and
            // unnamed colours of the same value count as equal. If they match, they are not set.
            if (SelectionColor.ToArgb() != clrFore.ToArgb() || SelectionBackColor.ToArgb() != clrBack.ToArgb())
            {
                SelectionColor = clrFore;
                SelectionBackColor = clrBack;
            }  

            AppendText(strText);
        }

        /// <summary>
        /// Clears wrapped rich text box data.
        /// </summary>
        public new void Clear()
        {
            // The last font given to the Font setter is restored before clearing so new text uses
            // it.
            base.Font = _Font ?? base.Font;
            base.Clear();
        }

        /// <summary>
        /// Gets current visible lines count of wrapped rich text box.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public int VisibleLinesCount
        {
            // This truncates, so a partly visible bottom line is not counted.
            get { return (int)(this.Height / Font.GetHeight()); }
        }

        /// <summary>
        /// Gets current visible column count of wrapped rich text box.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public int VisibleColumnsCount
        {
            get
            {
                using (Graphics g = this.CreateGraphics())
                {
                    Size size = TextRenderer.MeasureText(g, "W", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
                    // Width is measured from "W", one of the widest glyphs, so this is a lower
                    // bound for proportional fonts.
                    return this.Width / size.Width;
                }
            }
        }

        /// <summary>
        /// Gets lines count of wrapped rich text box.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public int LinesCount
        {
            get { return SendMessageA(this.Handle, EM_GETLINECOUNT, IntPtr.Zero, IntPtr.Zero).ToInt32(); }
        }

        ///<summary>
        /// Gets or sets the first visible line of wrapped rich text box.
        ///</summary>
        [System.ComponentModel.Browsable(false)]
        public int FirstVisibleLine
        {
            get
            {
                return SendMessageA(this.Handle, EM_GETFIRSTVISIBLELINE, IntPtr.Zero, IntPtr.Zero).ToInt32();
            }
            set
            {
                // Setting this scrolls by the difference from the current first line, for example
                // from 10 to 25 scrolls 15 lines down.
                this.Scroll(value - this.FirstVisibleLine);
            }
        }
        
        /// <summary>
        /// Gets line index where is the cursor.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public int CurrentLine
        {
            get { return this.GetLineFromCharIndex(this.SelectionStart); }
        }

        /// <summary>
        /// Updates the settings of vertical scroll bar.
        /// </summary>
        private void UpdateExternalBarSettings()
        {
            if (_scrollBar == null)
            {
                return;
            }

            _scrollBar.Minimum = 0;
            // Maximum is the total line count, and LargeChange is the number of visible lines.
            _scrollBar.Maximum = this.LinesCount;
            _scrollBar.SmallChange = 1;
            _scrollBar.LargeChange = this.VisibleLinesCount;

            this.UpdateExternalBarValue();
        }

        /// <summary>
        /// Updates the value of vertical scroll bar.
        /// </summary>
        private void UpdateExternalBarValue()
        {
            if (_scrollBar != null)
            {
                // The value is clamped to Maximum, because setting a scroll bar Value outside its
                // range throws.
                _scrollBar.Value = Math.Min(this.FirstVisibleLine, _scrollBar.Maximum);
            }
        }

        /// <summary>
        /// Scrrols rich text box content.
        /// </summary>
        /// <param name="nCount">Delta.</param>
        private void Scroll(int nCount)
        {
            // The line delta goes in lParam and the horizontal delta in wParam, which is zero
            // here.
            SendMessageA(this.Handle, EM_LINESCROLL, IntPtr.Zero, new IntPtr(nCount));
        }

        public override Font Font
        {
            get
            {
                return base.Font;
            }
            // The font is remembered even when only the RTF size is rewritten, so Clear can apply
            // it later.
            set
            {
                // store the new font for future reference
                _Font = value;

                // if there is no existing text then store directly as rtf
                if (String.IsNullOrEmpty(Text))
                {
                    base.Font = value;
                    return;
                }

                // grab the current rtf that windows forms has remembers
                Regex fsRegex = new Regex(@"\\fs([0-9][0-9]*)");
                Match match = fsRegex.Match(Rtf);
                
                // standard rtf didnt contain the way to change the font size
                if (match == null || match.Groups.Count < 2)
                {
                    // default to the original string
                    base.Font = value;
                    return;
                }
                
                // grab the indicies that windows forms reserved for the font size
                int start = match.Groups[1].Index;
                int len = match.Groups[1].Length;

                // if they are arent valid for some reason then default
                if (start <= 0 || len <= 0)
                {
                    base.Font = value;
                    return;
                }

                // find the rtf that windows forms reserves for the font
                int fontStart = Rtf.IndexOf('\n');
                if (fontStart > 0)
                {                    
                    using (RichTextBox rtbin = new RichTextBox())
                    {
                        // set the rtf to have the desired font properties
                        rtbin.Font = value;
                        rtbin.Text = String.Empty;
                        
                        // find the rtf that windows forms reserves for the font
                        int rtbinCurlyLoc = rtbin.Rtf.IndexOf('\n');
                        if (rtbinCurlyLoc > 0)
                        {
                            // append the text in the text box (without windows forms edited rtf)
                            Rtf = rtbin.Rtf.Substring(0, rtbinCurlyLoc) +
                                  Rtf.Substring(fontStart, start - fontStart) +
                                  ((int)(value.SizeInPoints * 2)).ToString() +
                                  Rtf.Substring(start + len);
                            return;
                        }
                    }
                }

                // append the text in the text box (without windows forms edited rtf)
                Rtf = Rtf.Substring(0, start) +
                      ((int)(value.SizeInPoints * 2)).ToString() +
                      Rtf.Substring(start + len);
            }
        }
    }
}
