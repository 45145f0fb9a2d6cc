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
	[CollectionDefinition("host", DisableParallelization = true)]
	public class HostCollection { }

	//l'host nativo come lo vede la libreria: una callback vera, che registra cio che riceve
	public static class Host
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct Tag { public int Id, Cmd, P1, P2, P3; }

		public delegate int Callback(Tag otag);

		public class Event
		{
			public int Id, P1, P2, P3;
			public BrowserIni.TCallBackCommand Cmd;
			public string Text;
		}

		static readonly Callback mo_callback = OnCallback;
		public static readonly int CallbackPointer = Marshal.GetFunctionPointerForDelegate(mo_callback).ToInt32();
		public static readonly List<Event> Events = new List<Event>();
		//risposta dell'host a un evento: non zero vieta o segna come gestito
		public static Func<Event, int> Answer = e => 0;
		public static readonly string AppPath = Path.Combine(Path.GetTempPath(), "calvidex-tests") + "/";

		static readonly BrowserIni.TCallBackCommand[] ma_strings = {
			BrowserIni.TCallBackCommand.cbckAddressChangeEvent, BrowserIni.TCallBackCommand.cbckTitleChangeEvent,
			BrowserIni.TCallBackCommand.cbckLoadEndEvent, BrowserIni.TCallBackCommand.cbckBeforeBrowserEvent,
			BrowserIni.TCallBackCommand.cbckBeforeBrowserPopupEvent, BrowserIni.TCallBackCommand.cbckFileDownloadedEvent,
			BrowserIni.TCallBackCommand.cbckSourceHtmlEvent };

		static int OnCallback(Tag otag)
		{
			Event o_event = new Event { Id = otag.Id, Cmd = (BrowserIni.TCallBackCommand)otag.Cmd, P1 = otag.P1, P2 = otag.P2, P3 = otag.P3 };
			if (Array.IndexOf(ma_strings, o_event.Cmd) >= 0) { o_event.Text = Marshal.PtrToStringAnsi(new IntPtr(otag.P1), otag.P2); }
			lock (Events) { Events.Add(o_event); }
			return Answer(o_event);
		}

		public static int Init()
		{
			Directory.CreateDirectory(AppPath);
			return WithAnsi(AppPath, (p, n) => BrowserManager.NtlzCalviDex(p, n, 99, CallbackPointer));
		}

		//un browser nuovo, con il suo about:blank iniziale gia caricato
		public static int NewBrowser()
		{
			Init();
			int li_handle = BrowserManager.NwBrwsrCalviDex();
			WaitFor(li_handle, BrowserIni.TCallBackCommand.cbckLoadEndEvent);
			Clear();
			return li_handle;
		}

		public static T WithAnsi<T>(string s, Func<IntPtr, int, T> ocall)
		{
			IntPtr p = Marshal.StringToHGlobalAnsi(s);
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
			lock (Events) { return Events.FindAll(e => e.Id == ihandle && e.Cmd == ocmd); }
		}

		//attende un evento pompando i messaggi, come il ciclo dei messaggi dell'host
		public static Event WaitFor(int ihandle, BrowserIni.TCallBackCommand ocmd, Func<Event, bool> omatch = null, int itimeout = 10000)
		{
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
			do { Application.DoEvents(); System.Threading.Thread.Sleep(5); } while (o_watch.ElapsedMilliseconds < ims);
		}

		//il pannello BrowserCEF3 e il suo controllo del browser, letti dai campi privati
		public static object Field(object o, string sname)
		{
			return o.GetType().GetField(sname, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
		}

		public static BrowserCEF3 Panel(int ihandle)
		{
			var o_list = (Dictionary<int, Browser>)typeof(BrowserManager).GetField("obrowserlist", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			return (BrowserCEF3)Field(o_list[ihandle], "mo_brwitem_browser");
		}

		public static CefSharp.WinForms.ChromiumWebBrowser Chrome(int ihandle)
		{
			return (CefSharp.WinForms.ChromiumWebBrowser)Field(Panel(ihandle), "mo_frm_chrome");
		}
	}
}
