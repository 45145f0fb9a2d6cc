/*
 * Drives navigation through BrowserManager against the local test server and checks the events
 * reported to the host. It covers their order and contents, cancelling by the host's answer,
 * history moves, stop, loading a string and the error page. Source asks for the page source and
 * reads it from the resulting event.
 */
using System;
using System.Runtime.InteropServices;
using CalviDex;
using Xunit;
using C = CalviDex.BrowserIni.TCallBackCommand;

namespace CalviDex.Tests
{
	[Collection("host")]
	public class NavigationTests
	{
		static string Source(int ihandle)
		{
			// Clearing first keeps an older source event from answering WaitFor.
			Host.Clear();
			BrowserManager.GtMnFrmSrcCalviDex(ihandle);
			return Host.WaitFor(ihandle, C.cbckSourceHtmlEvent).Text;
		}

		[Fact]
		public void NavigateReportsEveryStepAndThePageToTheHost()
		{
			int h = Host.NewBrowser();
			string ls_url = Host.Url("a");
			Host.Navigate(h, ls_url);
			// The load end carries the URL in Text and, in P3, 200, the status the test server
			// sends.
			Assert.Equal(200, Host.WaitFor(h, C.cbckLoadEndEvent, e => e.Text == ls_url).P3);
			Host.Event o_before = Assert.Single(Host.Of(h, C.cbckBeforeBrowserEvent));
			Assert.Equal(ls_url + "\u0001", o_before.Text);
			Assert.Equal(5, o_before.P3);
			// NewBrowser cleared the list, so this is the whole event sequence for one navigation.
			Assert.Equal(new[] { C.cbckBeforeBrowserEvent, C.cbckNavStateChangedEvent, C.cbckLoadStartEvent, C.cbckAddressChangeEvent, C.cbckTitleChangeEvent, C.cbckDocumentReady, C.cbckLoadEndEvent, C.cbckNavStateChangedEvent },
				Host.Events.ConvertAll(e => e.Cmd).ToArray());
			Assert.Equal("Ta", Host.Of(h, C.cbckTitleChangeEvent)[0].Text);
			Assert.Equal(ls_url, Host.Of(h, C.cbckAddressChangeEvent)[0].Text);
			// After the first real page only going back is possible, so P1 is 2.
			Assert.Equal(2, Host.Of(h, C.cbckNavStateChangedEvent)[1].P1);

			//la domanda non rilascia il browser del controllo: la seconda risponde come la prima
			Assert.Equal(1, BrowserManager.HsDcmntCalviDex(h));
			Assert.Equal(1, BrowserManager.HsDcmntCalviDex(h));
			Assert.Contains("page a", Source(h));
			IntPtr p = Marshal.AllocHGlobal(256);
			try
			{
				Assert.Equal(ls_url.Length, BrowserManager.GtMnRlCalviDex(h, p, 256));
				Assert.Equal(ls_url, Marshal.PtrToStringAnsi(p));
				// With a buffer of exactly the URL length, the call returns 0 instead of the
				// length.
				Assert.Equal(0, BrowserManager.GtMnRlCalviDex(h, p, ls_url.Length));
			}
			finally { Marshal.FreeHGlobal(p); }
		}

		[Fact]
		public void HostAnswerToBeforeBrowseCancelsTheNavigation()
		{
			int h = Host.NewBrowser();
			Host.Answer = e => e.Cmd == C.cbckBeforeBrowserEvent ? 1 : 0;
			Host.Navigate(h, Host.Url("a"));
			Assert.NotNull(Host.WaitFor(h, C.cbckBeforeBrowserEvent));
			// The pause gives a load that was not cancelled time to start before its absence is
			// asserted.
			Host.Pump(500);
			Assert.Empty(Host.Of(h, C.cbckLoadStartEvent));
			Assert.Empty(Host.Of(h, C.cbckAddressChangeEvent));
		}

		[Fact]
		public void BackForwardAndReloadMoveThroughHistory()
		{
			int h = Host.NewBrowser();
			Host.Navigate(h, Host.Url("a"));
			Host.WaitFor(h, C.cbckLoadEndEvent);
			Host.Navigate(h, Host.Url("b"));
			// The predicate on b skips the load end of a, which is still in the list.
			Host.WaitFor(h, C.cbckLoadEndEvent, e => e.Text == Host.Url("b"));
			Host.Clear();

			BrowserManager.GBckCalviDex(h);
			Assert.NotNull(Host.WaitFor(h, C.cbckLoadEndEvent, e => e.Text == Host.Url("a")));
			Assert.Equal(2, Host.Of(h, C.cbckBeforeBrowserEvent)[0].P3);
			//indietro e avanti possibili: 2 | 1
			Host.WaitFor(h, C.cbckNavStateChangedEvent, e => e.P1 == 3);
			Host.Clear();

			BrowserManager.GFrwrdCalviDex(h);
			Assert.NotNull(Host.WaitFor(h, C.cbckLoadEndEvent, e => e.Text == Host.Url("b")));
			Assert.NotNull(Host.WaitFor(h, C.cbckNavStateChangedEvent, e => e.P1 == 2));
			Host.Clear();

			BrowserManager.RLdCalviDex(h);
			Assert.NotNull(Host.WaitFor(h, C.cbckLoadEndEvent, e => e.Text == Host.Url("b")));
			Assert.Equal(3, Host.Of(h, C.cbckBeforeBrowserEvent)[0].P3);
		}

		[Fact]
		public void StopEndsASlowLoadShowingNothing()
		{
			int h = Host.NewBrowser();
			Host.Navigate(h, Host.Url("slow"));
			Assert.NotNull(Host.WaitFor(h, C.cbckLoadStartEvent));
			BrowserManager.StpLdCalviDex(h);
			// Pumping 4 s outlasts the server's 3 s delay, so a load that survived the stop would
			// have ended.
			Host.Pump(4000);
			Assert.Empty(Host.Of(h, C.cbckLoadEndEvent));
			Assert.Empty(Host.Of(h, C.cbckAddressChangeEvent));
		}

		[Fact]
		public void LoadStringShowsTheHtmlUnderATimestampAddress()
		{
			int h = Host.NewBrowser();
			Host.WithAnsi("<html><body>from string</body></html>", (p, n) => BrowserManager.LdStrngCalviDex(h, p, n));
			Host.Event o_end = Host.WaitFor(h, C.cbckLoadEndEvent);
			Assert.Matches("^http://[0-9]{14}/test$", o_end.Text);
			Assert.Contains("from string", Source(h));
		}

		[Fact]
		public void UnreachableUrlShowsTheErrorPage()
		{
			int h = Host.NewBrowser();
			Host.Navigate(h, "http://127.0.0.1:1/");
			// Port 1 on loopback is expected to refuse the connection, so the load ends on the
			// error page.
			Assert.NotNull(Host.WaitFor(h, C.cbckLoadEndEvent, e => e.Text == "chrome-error://chromewebdata/"));
			Assert.Contains("Impossibile raggiungere la pagina \"http://127.0.0.1:1/\"", Source(h));
		}
	}
}
