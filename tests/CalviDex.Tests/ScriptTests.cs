using System;
using System.Reflection;
using System.Windows.Forms;
using CalviDex;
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
			Func<string, bool> o_eval = s => Host.WithAnsi(s, (p, n) => Host.BrowserOf(h).BrowserGetV8ContextEval(p, n));
			Assert.True(o_eval("document.title = 'x'; 1 + 1 == 2"));
			Assert.False(o_eval("1 + 1 == 3"));
			Assert.False(o_eval("'true'"));
			Assert.False(o_eval("throw new Error('no')"));
		}

		[Fact]
		public void WindowOpenAndCloseReachTheHost()
		{
			int h = Host.NewBrowser();
			Run(h, "window.open('http://example.invalid/p', 'side');");
			Assert.Equal("http://example.invalid/p\u0001side", Host.WaitFor(h, C.cbckBeforeBrowserPopupEvent).Text);
			Run(h, "window.close();");
			Assert.NotNull(Host.WaitFor(h, C.cbckClose));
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
			Assert.Equal(new[] { 65, 0, 1 }, new[] { o_event.P1, o_event.P2, o_event.P3 });
			Assert.True(o_key.Handled);
			Raise(h, "OnKeyPress", new KeyPressEventArgs('b'));
			Assert.NotNull(Host.WaitFor(h, C.cbckKeyEvent, e => e.P1 == 'b' && e.P2 == 3 && e.P3 == 0));

			Raise(h, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
			Assert.NotNull(Host.WaitFor(h, C.cbckMenuEvent));
		}

		[Fact]
		public void FocusGoesToTheBrowserAndTheHostIsAsked()
		{
			int h = Host.NewBrowser();
			Assert.Equal(1, BrowserManager.CnFcsCalviDex(h));
			BrowserManager.StFcsCalviDex(h);
			Assert.NotNull(Host.WaitFor(h, C.cbckSetFocusEvent));
			Assert.True(Host.Chrome(h).Focused);
		}
	}
}
