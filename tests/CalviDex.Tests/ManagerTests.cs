/*
 * Checks BrowserManager's initialisation, shutdown and browser creation. It covers a failed start,
 * the stored settings and an out-of-range severity that is ignored. It also checks that the custom
 * scheme is registered only once and that new browsers get consecutive child-window handles.
 */
using System;
using CalviDex;
using CefSharp;
using Xunit;

namespace CalviDex.Tests
{
	[Collection("host")]
	public class ManagerTests
	{
		[Fact]
		public void InitialiseStoresPathSeverityCallbackAndRegistersSchemeOnce()
		{
			// Shutting down first makes the following init start the engine from scratch.
			BrowserManager.NNtlzCalviDex();
			//una cartella della cache che non si puo creare: il motore non parte e l'host non riceve 0
			string ls_bad = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "calvidex-badpath") + "/";
			System.IO.Directory.CreateDirectory(ls_bad);
			// A file named Browserv2 sits where the cache folder has to be created.
			System.IO.File.WriteAllText(ls_bad + "Browserv2", "");
			Assert.NotEqual(0, Host.WithAnsi(ls_bad, (p, n) => BrowserManager.NtlzCalviDex(p, n, 2, Host.CallbackPointer)));
			Assert.False(Cef.IsInitialized);
			Assert.Equal(0, Host.WithAnsi(Host.AppPath, (p, n) => BrowserManager.NtlzCalviDex(p, n, 2, Host.CallbackPointer)));
			Assert.Equal(Host.AppPath, BrowserIni.ms_brwini_apppath);
			Assert.Equal(2, BrowserIni.mi_brwini_browserlogseverity);
			Assert.Equal(Host.CallbackPointer, BrowserIni.mi_brwini_callbackfunc);
			Assert.True(Cef.IsInitialized);

			//fuori intervallo la severity resta; il motore non viene reinizializzato
			Assert.Equal(0, Host.WithAnsi(Host.AppPath, (p, n) => BrowserManager.NtlzCalviDex(p, n, 7, Host.CallbackPointer)));
			Assert.Equal(2, BrowserIni.mi_brwini_browserlogseverity);
			// Cef keeps its settings in a non-public static property. A single scheme entry after
			// several inits shows that registration happened once.
			CefSettings o_settings = (CefSettings)typeof(Cef).GetProperty("Settings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
			Assert.Equal(Host.AppPath + "Browserv2\\cache", o_settings.CachePath);
			Assert.Equal("x-tlink-resource", Assert.Single(o_settings.CefCustomSchemes).SchemeName);
		}

		[Fact]
		public void NewBrowserReturnsIncreasingHandlesOfChildWindows()
		{
			Host.Init();
			int li_first = BrowserManager.NwBrwsrCalviDex();
			int li_second = BrowserManager.NwBrwsrCalviDex();
			Assert.True(li_first > 0);
			Assert.Equal(li_first + 1, li_second);
			// -16 is the Win32 GWL_STYLE index; the child bit must be set and the popup bit clear.
			uint li_style = Browser.GetWindowLong(Host.Panel(li_second).Handle, -16);
			Assert.NotEqual(0u, li_style & 0x40000000u);
			Assert.Equal(0u, li_style & 0x80000000u);
		}
	}
}
