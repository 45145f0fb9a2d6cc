/*
 * Runs script in the page and feeds input to the browser control to check what reaches the host.
 * It covers title changes, V8 evaluation, window.open and window.close, keys, the context menu and
 * focus. Raise calls the protected Control handlers by reflection, and Popup scans the open forms
 * for a popup's browser window.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using CalviDex;
using CefSharp.WinForms;
using Xunit;
using C = CalviDex.BrowserIni.TCallBackCommand;

namespace CalviDex.Tests
{
	[Collection("host")]
	public class ScriptTests
	{
		static void Run(int ihandle, string sjavascript)
		{
			Host.WithAnsi(sjavascript, (p, n) => BrowserManager.XctJvscrptCalviDex(ihandle, p, n));
		}

		//l'input arriva al controllo come lo manda Windows Forms
		static void Raise(int ihandle, string smethod, EventArgs oargs)
		{
			// Invokes the named protected handler, such as OnKeyDown, on the ChromiumWebBrowser.
			typeof(Control).GetMethod(smethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Host.Chrome(ihandle), new object[] { oargs });
		}

		[Fact]
		public void ScriptRunsInThePage()
		{
			int h = Host.NewBrowser();
			Run(h, "document.title = 'from ' + 'script';");
			Assert.NotNull(Host.WaitFor(h, C.cbckTitleChangeEvent, e => e.Text == "from script"));
		}

		[Fact]
		public void V8EvaluationIsTrueOnlyForTheBooleanTrue()
		{
			int h = Host.NewBrowser();
			// BrowserGetV8ContextEval takes the script as an ANSI pointer and a length and returns
			// a bool.
			Func<string, bool> o_eval = s => Host.WithAnsi(s, (p, n) => Host.BrowserOf(h).BrowserGetV8ContextEval(p, n));
			Assert.True(o_eval("document.title = 'x'; 1 + 1 == 2"));
			Assert.False(o_eval("1 + 1 == 3"));
			Assert.False(o_eval("'true'"));
			Assert.False(o_eval("throw new Error('no')"));
		}

		//la finestra popup il cui browser ha caricato l'url, attesa per al massimo ims millisecondi
		static Form Popup(string surl, int ims)
		{
			System.Diagnostics.Stopwatch o_watch = System.Diagnostics.Stopwatch.StartNew();
			do
			{
				foreach (Form o_form in Application.OpenForms)
				{
					// Only forms whose first control is a ChromiumWebBrowser at exactly surl
					// count.
					ChromiumWebBrowser o_chrome = o_form.Controls.Count > 0 ? o_form.Controls[0] as ChromiumWebBrowser : null;
					if (o_chrome != null && o_chrome.Address == surl) { return o_form; }
				}
				Host.Pump(10);
			} while (o_watch.ElapsedMilliseconds < ims);
			return null;
		}

		[Fact]
		public void WindowOpenAndCloseReachTheHost()
		{
			int h = Host.NewBrowser();
			string ls_allowed = Host.Url("allowed"), ls_blocked = Host.Url("blocked");
			Run(h, "window.open('" + ls_allowed + "', 'side');");
			Assert.Equal(ls_allowed + "\u0001side", Host.WaitFor(h, C.cbckBeforeBrowserPopupEvent).Text);
			Form o_popup = Popup(ls_allowed, 10000);
			Assert.NotNull(o_popup);
			o_popup.Close();

			Host.Answer = e => e.Cmd == C.cbckBeforeBrowserPopupEvent ? 1 : 0;
			Run(h, "window.open('" + ls_blocked + "', 'side');");
			Assert.NotNull(Host.WaitFor(h, C.cbckBeforeBrowserPopupEvent, e => e.Text.StartsWith(ls_blocked)));
			// The shorter wait only has to show that no window appears.
			Assert.Null(Popup(ls_blocked, 1500));

			Run(h, "window.close();");
			Assert.NotNull(Host.WaitFor(h, C.cbckClose));
			// window.close is reported to the host but does not dispose the control.
			Assert.False(Host.Chrome(h).IsDisposed);
		}

		[Fact]
		public void KeysAndRightClickReachTheHost()
		{
			int h = Host.NewBrowser();
			Host.Answer = e => e.Cmd == C.cbckKeyEvent ? 1 : 0;
			KeyEventArgs o_key = new KeyEventArgs(Keys.A | Keys.Alt);
			Raise(h, "OnKeyDown", o_key);
			Host.Event o_event = Host.WaitFor(h, C.cbckKeyEvent);
			// P1 is 65, the key code of A; Handled is true because the host answered 1 to the key
			// event.
			Assert.Equal(new[] { 65, 0, 1 }, new[] { o_event.P1, o_event.P2, o_event.P3 });
			Assert.True(o_key.Handled);
			Raise(h, "OnKeyPress", new KeyPressEventArgs('b'));
			// For a key press, P1 holds the character itself.
			Assert.NotNull(Host.WaitFor(h, C.cbckKeyEvent, e => e.P1 == 'b' && e.P2 == 3 && e.P3 == 0));

			//0 dall'host: il menu predefinito si apre e Reload ricarica la pagina; 1: nessun menu
			ToolStripDropDown o_menu = (ToolStripDropDown)Host.Field(Host.Chrome(h), "mo_menu");
			Raise(h, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
			Assert.NotNull(Host.WaitFor(h, C.cbckMenuEvent));
			Assert.True(o_menu.Visible);
			// Items[2] is Reload; its before-browse P3 of 3 matches RLdCalviDex in the navigation
			// tests.
			o_menu.Items[2].PerformClick();
			Assert.Equal(3, Host.WaitFor(h, C.cbckBeforeBrowserEvent).P3);
			o_menu.Close();
			Host.Clear();
			Host.Answer = e => e.Cmd == C.cbckMenuEvent ? 1 : 0;
			Raise(h, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
			Assert.NotNull(Host.WaitFor(h, C.cbckMenuEvent));
			Assert.False(o_menu.Visible);
		}

		[Fact]
		public void FocusGoesToTheBrowserAndTheHostIsAsked()
		{
			int h = Host.NewBrowser();
			Assert.Equal(1, BrowserManager.CnFcsCalviDex(h));
			//1 dall'host blocca il focus: un tasto successivo non arriva all'host
			Host.Answer = e => e.Cmd == C.cbckSetFocusEvent ? 1 : 0;
			BrowserManager.StFcsCalviDex(h);
			Assert.NotNull(Host.WaitFor(h, C.cbckSetFocusEvent));
			Raise(h, "OnKeyDown", new KeyEventArgs(Keys.A));
			Host.Pump(200);
			Assert.Empty(Host.Of(h, C.cbckKeyEvent));
			Assert.False(Host.Chrome(h).Focused);

			Host.Answer = e => 0;
			Host.Clear();
			BrowserManager.StFcsCalviDex(h);
			Assert.NotNull(Host.WaitFor(h, C.cbckSetFocusEvent));
			// Answering 0 lets the control take focus, and keys reach the host again.
			Assert.True(Host.Chrome(h).Focused);
			Raise(h, "OnKeyDown", new KeyEventArgs(Keys.A));
			Assert.NotNull(Host.WaitFor(h, C.cbckKeyEvent));
		}
	}
}
