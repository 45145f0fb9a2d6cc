/*
 * Checks the rest of the BrowserManager surface. It covers in-memory resources on the
 * x-tlink-resource scheme, downloads into the cache folder, zoom, visibility, bounds and DevTools.
 * It also checks reparenting into a host window (verified through X11), modal mode, destroy and
 * shutdown. AddResource hands bytes to the library and IsInside walks the X11 window tree; the
 * other tests go through Host.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CalviDex;
using CefSharp;
using Xunit;
using C = CalviDex.BrowserIni.TCallBackCommand;

namespace CalviDex.Tests
{
	[Collection("host")]
	public class WindowTests
	{
		static void AddResource(string sname, string scontent)
		{
			// The content is copied into an unmanaged buffer, which is freed once DdRsrcCalviDex
			// returns and before any page requests the resource.
			byte[] larr = System.Text.Encoding.ASCII.GetBytes(scontent);
			IntPtr p = Marshal.AllocHGlobal(larr.Length);
			Marshal.Copy(larr, 0, p, larr.Length);
			Host.WithAnsi(sname, (pn, n) => BrowserManager.DdRsrcCalviDex(pn, n, p, larr.Length));
			Marshal.FreeHGlobal(p);
		}

		[Fact]
		public void ResourcesLoadFromMemoryWithTheirMimeType()
		{
			int h = Host.NewBrowser();
			AddResource("Page", "<html><body>from memory</body></html>");
			AddResource("data", "binary");
			//il nome scritto con maiuscole arriva in minuscolo, come quello conservato
			Host.Navigate(h, "x-tlink-resource://Page|text/html");
			// The reported address keeps the |mime suffix after the resource name.
			Assert.Equal(200, Host.WaitFor(h, C.cbckLoadEndEvent, e => e.Text == "x-tlink-resource://page|text/html").P3);
			BrowserManager.GtMnFrmSrcCalviDex(h);
			Assert.Contains("from memory", Host.WaitFor(h, C.cbckSourceHtmlEvent).Text);

			//un tipo che non e una pagina viene scaricato
			Host.Navigate(h, "x-tlink-resource://data|application/octet-stream");
			Assert.NotNull(Host.WaitFor(h, C.cbckFileDownloadedEvent, e => e.P3 == 1));

			Host.Clear();
			// An unregistered name ends no load, and the control stays at the previous address.
			Host.Navigate(h, "x-tlink-resource://unknown|text/html");
			Host.Pump(500);
			Assert.Empty(Host.Of(h, C.cbckLoadEndEvent));
			Assert.Equal("x-tlink-resource://page|text/html", Host.Chrome(h).Address);
		}

		[Fact]
		public void DownloadWritesTheFileUnderCacheAndShowsTheWaitingPage()
		{
			int h = Host.NewBrowser();
			string ls_url = Host.Url("file.bin");
			Host.Navigate(h, ls_url);
			Host.Event o_done = Host.WaitFor(h, C.cbckFileDownloadedEvent, e => e.P3 == 1);
			Assert.Equal(ls_url, Host.Of(h, C.cbckFileDownloadedEvent)[0].Text);
			// The first download event carries the URL with P3 0; the one with P3 1 carries the
			// saved path.
			Assert.Equal(0, Host.Of(h, C.cbckFileDownloadedEvent)[0].P3);
			Assert.Matches(@"CACHE\\[0-9]{14}_file\.bin$", o_done.Text);
			// The path uses backslashes, which become slashes so File can open it on the X11
			// system these tests call into.
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(o_done.Text.Replace('\\', '/')));
			Assert.NotNull(Host.WaitFor(h, C.cbckLoadEndEvent, e => e.Text == "chrome-download://chromewebdata/"));
		}

		[Fact]
		public void ZoomVisibilityBoundsAndDevTools()
		{
			int h = Host.NewBrowser();
			BrowserManager.StZmLvlCalviDex(h, 2.0);
			Assert.Equal(2.0, Host.Chrome(h).ZoomLevel);
			BrowserManager.StVsblCalviDex(h, 0);
			Assert.False(Host.Panel(h).Visible);
			BrowserManager.StVsblCalviDex(h, 1);
			Assert.True(Host.Panel(h).Visible);
			BrowserManager.StFrmBndsCalviDex(h, 10, 20, 300, 200);
			Assert.Equal(new Rectangle(10, 20, 300, 200), Host.Panel(h).Bounds);
			BrowserManager.ShwDvTlsCalviDex(h);
			// DevTools opens as a form titled after the page, here the initial about:blank.
			Assert.Contains("DevTools - about:blank", System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<Form>(Application.OpenForms), f => f.Text));
		}

		[DllImport("libX11.so.6")]
		static extern IntPtr XOpenDisplay(IntPtr sname);

		[DllImport("libX11.so.6")]
		static extern bool XTranslateCoordinates(IntPtr odisplay, IntPtr isrc, IntPtr idest, int ix, int iy, out int ixdest, out int iydest, out IntPtr ichild);

		[DllImport("libX11.so.6")]
		static extern int XGetGeometry(IntPtr odisplay, IntPtr iwindow, out IntPtr iroot, out int ix, out int iy, out uint iwidth, out uint iheight, out uint iborder, out uint idepth);

		[DllImport("libX11.so.6")]
		static extern int XQueryTree(IntPtr odisplay, IntPtr iwindow, out IntPtr iroot, out IntPtr iparent, out IntPtr ichildren, out uint icount);

		/// <summary>
		/// Opened once per class; a null name makes Xlib use the DISPLAY environment variable.
		/// </summary>
		static readonly IntPtr mo_display = XOpenDisplay(IntPtr.Zero);

		//vero se la finestra X11 sta, a qualunque livello, dentro l'altra
		static bool IsInside(IntPtr iwindow, IntPtr iancestor)
		{
			IntPtr li_root, li_children;
			uint li_count;
			while (iwindow != IntPtr.Zero && iwindow != iancestor)
			{
				// XQueryTree's parent output replaces iwindow, so each round climbs one level. The
				// root's parent is 0, which ends the walk.
				XQueryTree(mo_display, iwindow, out li_root, out iwindow, out li_children, out li_count);
			}
			return iwindow == iancestor;
		}

		[Fact]
		public void ParentMovesTheWindowIntoTheHostControlAndBack()
		{
			int h = Host.NewBrowser();
			Form o_form = new Form { Width = 500, Height = 400 };
			Panel o_hostpanel = new Panel { Dock = DockStyle.Fill };
			o_form.Controls.Add(o_hostpanel);
			o_form.Show();
			IntPtr li_window = Host.Panel(h).Handle;
			// After reparenting, the bounds are relative to the host panel.
			BrowserManager.StFrmPrntCalviDex(h, o_hostpanel.Handle);
			BrowserManager.StFrmBndsCalviDex(h, 30, 40, 200, 100);
			Host.Pump(300);
			int li_x, li_y, li_gx, li_gy;
			uint li_width, li_height, li_border, li_depth;
			IntPtr li_child, li_root;
			Assert.True(IsInside(li_window, o_hostpanel.Handle));
			// Translating the window's origin into the panel's coordinates gives 30, 40, and its
			// geometry gives 200 by 100.
			XTranslateCoordinates(mo_display, li_window, o_hostpanel.Handle, 0, 0, out li_x, out li_y, out li_child);
			XGetGeometry(mo_display, li_window, out li_root, out li_gx, out li_gy, out li_width, out li_height, out li_border, out li_depth);
			Assert.Equal(new[] { 30, 40, 200, 100 }, new[] { li_x, li_y, (int)li_width, (int)li_height });
			BrowserManager.RstFrmPrntCalviDex(h);
			Host.Pump(100);
			Assert.False(IsInside(li_window, o_hostpanel.Handle));
			o_form.Close();
		}

		[Fact]
		public void ModalModeMutesEveryEventButLoadStartAndEnd()
		{
			int h = Host.NewBrowser();
			BrowserManager.StShwMdlMdCalviDex(h);
			Host.Navigate(h, Host.Url("a"));
			Host.Pump(1000);
			// The navigation still completes; only the events sent to the host are muted.
			Assert.Equal(Host.Url("a"), Host.Chrome(h).Address);
			Assert.Equal(new[] { C.cbckLoadStartEvent, C.cbckLoadEndEvent }, Host.Events.ConvertAll(e => e.Cmd).ToArray());
		}

		[Fact]
		public void DestroyDisposesThePanelAndLaterCallsDoNothing()
		{
			int h = Host.NewBrowser();
			BrowserCEF3 o_panel = Host.Panel(h);
			BrowserManager.DstryCalviDex(h);
			// Pumping lets the disposal run before it is checked. Afterwards the stale handle is
			// ignored and no event is recorded.
			Host.Pump(1500);
			Assert.True(o_panel.IsDisposed);
			Host.Navigate(h, Host.Url("a"));
			Assert.Equal(0, BrowserManager.HsDcmntCalviDex(h));
			Host.Pump(300);
			Assert.Empty(Host.Events);
		}

		[Fact]
		public void ShutDownClearsTheCallbackAndCef()
		{
			// Calling Init first ensures there is an engine to shut down.
			Host.Init();
			BrowserManager.NNtlzCalviDex();
			Assert.Equal(0, BrowserIni.mi_brwini_callbackfunc);
			Assert.False(Cef.IsInitialized);
			// Shows that the engine can start again after shutdown.
			Assert.Equal(0, Host.Init());
			Assert.True(Cef.IsInitialized);
		}
	}
}
