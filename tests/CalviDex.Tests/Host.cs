/*
 * Acts as the native host that the library calls back. The hostcallback library forwards each
 * callback to OnCallback, which records it in Events and returns Answer. Tests call Init or
 * NewBrowser and drive BrowserManager with strings passed through WithAnsi. They then pump
 * messages with WaitFor or Pump until the events arrive. Url lazily starts a loopback HTTP server,
 * and Field, BrowserOf, Panel and Chrome reach private library state by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CalviDex;
using Xunit;

namespace CalviDex.Tests
{
	/// <summary>
	/// All test classes join this collection, so they run one at a time over Host's shared static
	/// state.
	/// </summary>
	[CollectionDefinition("host", DisableParallelization = true)]
	public class HostCollection { }

	//l'host nativo come lo vede la libreria: una callback vera, che registra cio che riceve
	public static class Host
	{
		//la callback nativa (examples/Host/hostcallback.c) inoltra qui i campi di TAG_BRWCALLBACK
		public delegate int Forward(int iid, int icmd, int iparam1, int iparam2, int iparam3);

		[DllImport("hostcallback")]
		static extern void SetHostForward(Forward oforward);

		[DllImport("hostcallback")]
		static extern IntPtr GetHostCallback();

		public class Event
		{
			public int Id, P1, P2, P3;
			public BrowserIni.TCallBackCommand Cmd;
			public string Text;
		}

		/// <summary>
		/// The static field keeps the delegate reachable while native code holds it. It must come
		/// before CallbackPointer, because static initializers run in textual order and Register
		/// reads it.
		/// </summary>
		static readonly Forward mo_forward = OnCallback;
		public static readonly int CallbackPointer = Register();
		public static readonly List<Event> Events = new List<Event>();
		//risposta dell'host a un evento: non zero vieta o segna come gestito
		public static Func<Event, int> Answer = e => 0;
		public static readonly string AppPath = Path.Combine(Path.GetTempPath(), "calvidex-tests") + "/";

		/// <summary>
		/// For these commands P1 is the address of ANSI text and P2 its length in bytes; other
		/// events keep Text null.
		/// </summary>
		static readonly BrowserIni.TCallBackCommand[] ma_strings = {
			BrowserIni.TCallBackCommand.cbckAddressChangeEvent, BrowserIni.TCallBackCommand.cbckTitleChangeEvent,
			BrowserIni.TCallBackCommand.cbckLoadEndEvent, BrowserIni.TCallBackCommand.cbckBeforeBrowserEvent,
			BrowserIni.TCallBackCommand.cbckBeforeBrowserPopupEvent, BrowserIni.TCallBackCommand.cbckFileDownloadedEvent,
			BrowserIni.TCallBackCommand.cbckSourceHtmlEvent };

		static int Register()
		{
			SetHostForward(mo_forward);
			return GetHostCallback().ToInt32();
		}

		static int OnCallback(int iid, int icmd, int iparam1, int iparam2, int iparam3)
		{
			Event o_event = new Event { Id = iid, Cmd = (BrowserIni.TCallBackCommand)icmd, P1 = iparam1, P2 = iparam2, P3 = iparam3 };
			if (Array.IndexOf(ma_strings, o_event.Cmd) >= 0) { o_event.Text = Marshal.PtrToStringAnsi(new IntPtr(iparam1), iparam2); }
			lock (Events) { Events.Add(o_event); }
			// This value goes back to the library as the host's answer to the event.
			return Answer(o_event);
		}

		public static int Init()
		{
			Directory.CreateDirectory(AppPath);
			// Returns the library's result, 0 on success; a repeated call while the engine is
			// running also returns 0.
			return WithAnsi(AppPath, (p, n) => BrowserManager.NtlzCalviDex(p, n, 99, CallbackPointer));
		}

		//un browser nuovo, con il suo about:blank iniziale gia caricato e l'host che risponde 0
		public static int NewBrowser()
		{
			Init();
			Answer = e => 0;
			int li_handle = BrowserManager.NwBrwsrCalviDex();
			// Waiting for the initial load end and pumping 200 ms lets trailing events land before
			// Clear, so each test starts with an empty list.
			WaitFor(li_handle, BrowserIni.TCallBackCommand.cbckLoadEndEvent);
			Pump(200);
			Clear();
			return li_handle;
		}

		public static T WithAnsi<T>(string s, Func<IntPtr, int, T> ocall)
		{
			IntPtr p = Marshal.StringToHGlobalAnsi(s);
			// The unmanaged copy is freed as soon as the call returns, even on an exception.
			// s.Length matches the byte count only for ASCII text.
			try { return ocall(p, s.Length); } finally { Marshal.FreeHGlobal(p); }
		}

		public static void WithAnsi(string s, Action<IntPtr, int> ocall)
		{
			WithAnsi(s, (p, n) => { ocall(p, n); return 0; });
		}

		public static void Navigate(int ihandle, string surl)
		{
			WithAnsi(surl, (p, n) => BrowserManager.NvgtCalviDex(ihandle, p, n));
		}

		public static void Clear()
		{
			lock (Events) { Events.Clear(); }
		}

		public static List<Event> Of(int ihandle, BrowserIni.TCallBackCommand ocmd)
		{
			// FindAll returns a new list, which stays usable after the lock is released.
			lock (Events) { return Events.FindAll(e => e.Id == ihandle && e.Cmd == ocmd); }
		}

		//attende un evento pompando i messaggi, come il ciclo dei messaggi dell'host
		public static Event WaitFor(int ihandle, BrowserIni.TCallBackCommand ocmd, Func<Event, bool> omatch = null, int itimeout = 10000)
		{
			// Returns the first match in arrival order, or null after itimeout milliseconds. An
			// event left from an earlier step matches at once, which is why tests call Clear
			// between steps.
			Stopwatch o_watch = Stopwatch.StartNew();
			while (o_watch.ElapsedMilliseconds < itimeout)
			{
				Event o_event = Of(ihandle, ocmd).Find(e => omatch == null || omatch(e));
				if (o_event != null) { return o_event; }
				Pump(10);
			}
			return null;
		}

		public static void Pump(int ims)
		{
			Stopwatch o_watch = Stopwatch.StartNew();
			// The do-while pumps at least once, even for 0 ms.
			do { Application.DoEvents(); System.Threading.Thread.Sleep(5); } while (o_watch.ElapsedMilliseconds < ims);
		}

		//server di prova su 127.0.0.1: /slow attende, /file.bin e un allegato, il resto una pagina col titolo T + percorso
		static string ms_prefix;

		public static string Url(string spath)
		{
			if (ms_prefix == null)
			{
				// Port 0 makes the system pick a free loopback port, which is released and then
				// reused for the HttpListener.
				var o_port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
				o_port.Start();
				ms_prefix = "http://127.0.0.1:" + ((System.Net.IPEndPoint)o_port.LocalEndpoint).Port + "/";
				o_port.Stop();
				var o_listener = new System.Net.HttpListener();
				o_listener.Prefixes.Add(ms_prefix);
				o_listener.Start();
				// The background thread serves one request at a time, so /slow holds up every
				// other request for 3 s.
				new System.Threading.Thread(() => { while (true) { Serve(o_listener.GetContext()); } }) { IsBackground = true }.Start();
			}
			return ms_prefix + spath;
		}

		static void Serve(System.Net.HttpListenerContext octx)
		{
			string ls_path = octx.Request.Url.AbsolutePath.TrimStart('/');
			byte[] larr_body = System.Text.Encoding.UTF8.GetBytes("<html><head><title>T" + ls_path + "</title></head><body>page " + ls_path + "</body></html>");
			if (ls_path == "slow") { System.Threading.Thread.Sleep(3000); }
			if (ls_path == "file.bin")
			{
				octx.Response.ContentType = "application/octet-stream";
				octx.Response.AddHeader("Content-Disposition", "attachment; filename=\"file.bin\"");
				larr_body = new byte[] { 1, 2, 3, 4 };
			}
			else { octx.Response.ContentType = "text/html"; }
			try { octx.Response.OutputStream.Write(larr_body, 0, larr_body.Length); octx.Response.Close(); } catch { }
		}

		//il pannello BrowserCEF3 e il suo controllo del browser, letti dai campi privati
		public static object Field(object o, string sname)
		{
			// Finds private and static fields declared on the runtime type. An unknown name makes
			// GetField return null, and the call then throws NullReferenceException.
			return o.GetType().GetField(sname, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
		}

		public static Browser BrowserOf(int ihandle)
		{
			// An unknown handle throws KeyNotFoundException.
			return ((Dictionary<int, Browser>)typeof(BrowserManager).GetField("obrowserlist", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[ihandle];
		}

		public static BrowserCEF3 Panel(int ihandle)
		{
			return (BrowserCEF3)Field(BrowserOf(ihandle), "mo_brwitem_browser");
		}

		public static CefSharp.WinForms.ChromiumWebBrowser Chrome(int ihandle)
		{
			return (CefSharp.WinForms.ChromiumWebBrowser)Field(Panel(ihandle), "mo_frm_chrome");
		}
	}
}
