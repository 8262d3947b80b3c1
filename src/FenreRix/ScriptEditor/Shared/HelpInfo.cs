/*
 * Shows help topics in a browser window and keeps back and forward history of the topic objects.
 * Prepare turns each topic into a page file through DataToXML and navigates to it. PrepareData
 * shows a topic without touching history, while UpdateData pushes the current topic onto the back
 * list and clears the forward list. Link clicks inside a page are cancelled and passed, as their
 * last URL segment, to HelpRequested subscribers. Page files of topics that are left are deleted,
 * with failures ignored.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

using System.IO;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.ScriptEditor.Shared
{
    public partial class HelpInfo : Form
    {
        /// <summary>
        /// Back and forward stacks of topic objects, top at the last index; e.g. after
        /// PrepareData(A), UpdateData(B), UpdateData(C) back is [A, B], and Back then leaves back
        /// [A], forward [C], current B.
        /// </summary>
        private IList<object> m_BackLinks = new List<object>();
        private IList<object> m_NextLinks = new List<object>();
        private HelpRequestedHandler _helpRequested;
        /// <summary>
        /// Page file of the topic on screen; it must be deleted before Prepare overwrites this
        /// field, or the old file is no longer reachable.
        /// </summary>
        private string m_Path;
        /// <summary>
        /// True only between Prepare's Navigate call and the Navigating event it raises, so that
        /// event is let through while later link clicks are intercepted.
        /// </summary>
        private bool m_MainLinkNavigate;
        private object m_CurrentData;

        public HelpInfo()
        {
            InitializeComponent();
            webBr.DocumentTitleChanged += new EventHandler(webBr_DocumentTitleChanged);
        }

        public HelpInfo(bool visible)
        {
            InitializeComponent();
            this.Visible = visible;
            webBr.DocumentTitleChanged += new EventHandler(webBr_DocumentTitleChanged);
        }

        private void webBr_DocumentTitleChanged(object sender, EventArgs e)
        {
            this.Text = webBr.DocumentTitle;
        }

        public void PrepareData(object data)
        {
            Application.DoEvents();
            Prepare(data);
            UpdateButtons();
        }
        
        public void UpdateData(object data)
        {
           
            // The bare catch also swallows the exception File.Delete throws while m_Path is still
            // null before any Prepare.
            try
            {
                File.Delete(m_Path);
            }
            catch
            {
                //possibly html file is locked by a process. We must ignore.
            }
            m_BackLinks.Add(m_CurrentData);
           
            Prepare(data);
            m_NextLinks.Clear();
            UpdateButtons();
        }

        public event HelpRequestedHandler HelpRequested
        {
            add { _helpRequested += value; }
            remove {_helpRequested -= value;}
        }

        private void Prepare(object data)
        {
            DataToXML d = new DataToXML();
            d.FillData(data);
            m_CurrentData = data;
            m_Path = d.Path;
            m_MainLinkNavigate = true;
            webBr.Navigate(m_Path);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                this.Close();
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Escape also closes the window when the key goes to the browser control rather than the
        /// form.
        /// </summary>
        private void webBr_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                this.Close();
            }
        }

        private void webBr_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string key = e.Url.Segments[e.Url.Segments.GetLength(0) - 1];
            if(key != string.Empty && !m_MainLinkNavigate)
            {
                // Cancelled even with no subscriber; the flag is already false here, so the early
                // return skips nothing.
                e.Cancel = true;
                if (_helpRequested != null)
                {
                    _helpRequested(this, key);
                    return;
                }
            }
            // Clears the flag after the main page's navigation so every later link is intercepted.
            m_MainLinkNavigate = false;
        }

        private void HelpInfo_Activated(object sender, EventArgs e)
        {
            webBr.Select();
        }

        /// <summary>
        /// The current topic goes onto the forward stack before the previous one is shown. Deleting
        /// the current page file may fail and is ignored, as in UpdateData.
        /// </summary>
        private void tsBtnBack_Click(object sender, EventArgs e)
        {
            if (m_BackLinks.Count > 0)
            {
                if (m_NextLinks == null)
                {
                    m_NextLinks = new List<object>();
                }
                m_NextLinks.Add(m_CurrentData);
                
                try
                {
                    File.Delete(m_Path);
                }
                catch
                {
                    //possibly html file is locked by a process. We must ignore.
                }
                // Reads the top entry before removing it; Prepare makes it the current topic.
                Prepare(m_BackLinks[m_BackLinks.Count - 1]);                
                m_BackLinks.RemoveAt(m_BackLinks.Count - 1);
            }
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Each button is enabled only while its stack is not empty.
            tsBtnBack.Enabled = m_BackLinks.Count > 0 ? true : false;
            tsBtnNext.Enabled = m_NextLinks.Count > 0 ? true : false;
        }

        private void tsBtnNext_Click(object sender, EventArgs e)
        {
            if (m_NextLinks.Count >0)
            {
                m_BackLinks.Add(m_CurrentData);

                try
                {
                    File.Delete(m_Path);
                }
                catch
                {
                    //possibly html file is locked by a process. We must ignore.
                }
                Prepare(m_NextLinks[m_NextLinks.Count-1]);
                m_NextLinks.RemoveAt(m_NextLinks.Count - 1);
            }
            UpdateButtons();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                //try delete last html file if we created and not exists more
                try
                {
                    // Removes the page of the last topic shown; a null path or locked file just
                    // throws into the empty catch.
                    File.Delete(m_Path);
                }
                catch
                {
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
