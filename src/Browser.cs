/*
 * Wraps one BrowserCEF3 window so a caller can drive it through plain calls that take native
 * pointers and lengths, and can embed it as a child of another window. The constructor creates the
 * browser, shows it and changes its window style from popup to child. If creation throws or gives
 * no window handle, the field stays null, and every later member then does nothing and returns 0,
 * false or an empty string. Each member tests the field outside the lock and again inside it.
 * BrowserSetParent records the previous parent so that a later BrowserResetParent can put it back.
 */
using System;
using System.Runtime.InteropServices;

namespace CalviDex
{
    public class Browser
    {
        /// <summary>
        /// GWL_STYLE is the GetWindowLong/SetWindowLong index of the window style; the two flags
        /// below are the style bits the constructor swaps.
        /// </summary>
        const int GWL_STYLE = -16;
        const uint WS_POPUP = 0x80000000;
        const uint WS_CHILD = 0x40000000;

        /// <summary>
        /// Null means no usable browser: it is assigned only in the constructor and cleared there
        /// on failure, by BrowserCloseBrowser and by the finalizer.
        /// </summary>
        private BrowserCEF3 mo_brwitem_browser;
        // Locks on a fixed object: the field can turn null between a member's outer check and its lock.
        private readonly object mo_brwitem_lock = new object();

        /// <summary>
        /// Returns the window's previous parent handle, or zero when the call fails.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetParent(IntPtr ihwndChild, IntPtr ihwndNewParent);

        /// <summary>
        /// Reads and writes the 32-bit value stored at the given index of a window, used here only
        /// for the style.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowLong(IntPtr ihwnd, int nindex);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SetWindowLong(IntPtr ihwnd, int nindex, uint dwnewlong);

        /// <summary>
        /// Nonzero while the browser is reparented: BrowserSetParent refuses to run again until
        /// BrowserResetParent sets this back to zero.
        /// </summary>
        private IntPtr mi_brwitem_parentoriginal = IntPtr.Zero;

        public Browser(string sapppath, int ibrowserid)
        {
            try
            {
                // Any exception from construction is swallowed, leaving the wrapper empty instead
                // of failing the caller.
                this.mo_brwitem_browser = new BrowserCEF3(sapppath, ibrowserid);
            }
            catch
            {
                this.mo_brwitem_browser = null;
            }
            finally
            {
                // The finally block runs after both outcomes, but after the catch the field is
                // null, so only a constructed browser goes on.
                if (this.mo_brwitem_browser != null)
                {
                    lock (this.mo_brwitem_lock)
                    {
                        if (this.mo_brwitem_browser != null)
                        {
                            // A zero handle means no native window exists, so the browser is
                            // dropped and the wrapper acts as empty.
                            if (this.mo_brwitem_browser.Handle != IntPtr.Zero)
                            {
                                this.mo_brwitem_browser.Show();
                                // For example, a style of 0x94000000 loses 0x80000000 to give
                                // 0x14000000, then gains 0x40000000 to give 0x54000000.
                                uint ui_style = GetWindowLong(this.mo_brwitem_browser.Handle, GWL_STYLE);
                                ui_style &= ~(WS_POPUP);
                                ui_style |= WS_CHILD;
                                SetWindowLong(this.mo_brwitem_browser.Handle, GWL_STYLE, ui_style);
                            }
                            else
                            {
                                this.mo_brwitem_browser = null;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Closes the form if BrowserCloseBrowser has not already done so; the empty catch keeps
        /// exceptions from escaping the finalizer thread, where an unhandled exception would end
        /// the process.
        /// </summary>
        ~Browser()
        {
            try
            {
                if (this.mo_brwitem_browser != null)
                {
                    lock (this.mo_brwitem_lock)
                    {
                        if (this.mo_brwitem_browser != null)
                        {
                            this.mo_brwitem_browser.CloseForm();
                        }
                        this.mo_brwitem_browser = null;
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// purl points to ilen ANSI bytes, with no terminator needed; a zero pointer or a length of
        /// zero or less is ignored. The bytes are copied into a string before the lock is taken,
        /// because that step only reads the caller's memory.
        /// </summary>
        public void StartNavigate(IntPtr purl, int ilen)
        {
            if ((this.mo_brwitem_browser != null) && (purl != IntPtr.Zero) && (ilen > 0))
            {
                string surl = Marshal.PtrToStringAnsi(purl, ilen);
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.Navigate(surl);
                    }
                }
            }
        }
        /// <summary>
        /// Once this has run, the wrapper stays empty for good: no member can create a new browser.
        /// </summary>
        public void BrowserCloseBrowser()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.CloseForm();
                    }
                    this.mo_brwitem_browser = null;
                }
            }
        }
        public void SetBrowserVisible(bool bvisible)
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.Visible = bvisible;
                    }
                }
            }
        }
        public void SetBrowserZoomLevel(double fzoomlevel)
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.SetBrowserItemZoomLevel(fzoomlevel);
                    }
                }
            }
        }
        public void SetBrowserFocus()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.SetBrowserItemFocus();
                    }
                }
            }
        }
        /// <summary>
        /// Passes on the browser's own int result, or 0 when there is no browser.
        /// </summary>
        public int CanBrowserFocus()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        return this.mo_brwitem_browser.CanBrowserItemFocus();
                    }
                }
            }
            return 0;
        }
        public void BrowserStopLoad()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemStopLoad();
                    }
                }
            }
        }
        public void BrowserReLoad()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemReLoad();
                    }
                }
            }
        }
        public void BrowserGoBack()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemGoBack();
                    }
                }
            }
        }
        public void BrowserGoForward()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemGoForward();
                    }
                }
            }
        }
        public void BrowserPrint()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemPrint();
                    }
                }
            }
        }
        /// <summary>
        /// Gives 0 both when there is no browser and when the browser reports 0.
        /// </summary>
        public int BrowserHasDocument()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        return this.mo_brwitem_browser.BrowserItemHasDocument();
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Gives an empty string when there is no browser.
        /// </summary>
        public string BrowserGetMainFrameUrl()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        return this.mo_brwitem_browser.BrowserItemGetMainFrameUrl();
                    }
                }
            }
            return string.Empty;
        }
        public void BrowserShowDevTools()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemShowDevTools();
                    }
                }
            }
        }
        /// <summary>
        /// Nothing is returned from this call, and unlike the other members, exceptions from the
        /// browser call are swallowed here.
        /// </summary>
        public void BrowserGetMainFrameSource()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        try
                        {
                            this.mo_brwitem_browser.BrowserItemGetMainFrameSource();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same pointer and length rules as StartNavigate, and the script text is copied
        /// before locking.
        /// </summary>
        public void BrowserExecuteJavaScript(IntPtr pjavascript, int ilen)
        {
            if ((this.mo_brwitem_browser != null) && (pjavascript != IntPtr.Zero) && (ilen > 0))
            {
                string sjavascript = Marshal.PtrToStringAnsi(pjavascript, ilen);
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemExecuteJavaScript(sjavascript);
                    }
                }
            }
        }
        /// <summary>
        /// The HTML is read as ilen ANSI bytes and given to the browser as one string.
        /// </summary>
        public void BrowserLoadString(IntPtr pshtml, int ilen)
        {
            if ((this.mo_brwitem_browser != null) && (pshtml != IntPtr.Zero) && (ilen > 0))
            {
                string shtml = Marshal.PtrToStringAnsi(pshtml, ilen);
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemLoadString(shtml);
                    }
                }
            }
        }
        public void BrowserSetShowModalMode()
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.BrowserItemSetShowModalMode();
                    }
                }
            }
        }
        /// <summary>
        /// The four values are passed to SetBounds unchanged.
        /// </summary>
        public void BrowserResizeForm(int ileft, int itop, int iwidth, int iheight)
        {
            if (this.mo_brwitem_browser != null)
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        this.mo_brwitem_browser.SetBounds(ileft, itop, iwidth, iheight);
                    }
                }
            }
        }
        /// <summary>
        /// False covers a missing browser, a bad pointer or length, and a false result from the
        /// evaluation, so a caller cannot tell these apart.
        /// </summary>
        public bool BrowserGetV8ContextEval(IntPtr pseval, int ilen)
        {
            if ((this.mo_brwitem_browser != null) && (pseval != IntPtr.Zero) && (ilen > 0))
            {
                string seval = Marshal.PtrToStringAnsi(pseval, ilen);
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        return this.mo_brwitem_browser.BrowserItemGetV8ContextEval(seval);
                    }
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Runs only when no earlier parent is recorded and the new parent is nonzero, so while a
        /// reparent is in force, later calls are ignored.
        /// </summary>
        public void BrowserSetParent(IntPtr icontrolhwnd)
        {
            if ((this.mo_brwitem_browser != null) && (this.mi_brwitem_parentoriginal == IntPtr.Zero) && (icontrolhwnd != IntPtr.Zero))
            {
                lock (this.mo_brwitem_lock)
                {
                    if ((this.mo_brwitem_browser != null) && (this.mo_brwitem_browser.Handle != IntPtr.Zero))
                    {
                        // The previous parent is saved from the return value; if SetParent fails
                        // it returns zero, nothing is recorded, and a later call may try again.
                        this.mi_brwitem_parentoriginal = SetParent(this.mo_brwitem_browser.Handle, icontrolhwnd);
                    }
                }
            }
        }
        /// <summary>
        /// Runs only while a previous parent is recorded and the browser still exists.
        /// </summary>
        public void BrowserResetParent()
        {
            if ((this.mo_brwitem_browser != null) && (this.mi_brwitem_parentoriginal != IntPtr.Zero))
            {
                lock (this.mo_brwitem_lock)
                {
                    if (this.mo_brwitem_browser != null)
                    {
                        // A browser without a window handle skips SetParent, but the saved parent
                        // is still cleared below.
                        if (this.mo_brwitem_browser.Handle != IntPtr.Zero)
                        {
                            SetParent(this.mo_brwitem_browser.Handle, this.mi_brwitem_parentoriginal);
                        }

                        // Clearing the saved handle lets the next BrowserSetParent take effect.
                        this.mi_brwitem_parentoriginal = IntPtr.Zero;
                    }
                }
            }
        }
    }
}
