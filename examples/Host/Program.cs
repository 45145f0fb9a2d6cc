// Esempio: fa la parte dell'host nativo che carica CalviDex, e nient'altro. Una finestra con un
// pannello host e il ciclo dei messaggi; da standard input una chiamata per riga (funzione di
// BrowserManager e argomenti), stampa i valori restituiti ed ogni callback ricevuta.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CalviDex;

namespace Host
{
	/// <summary>
	/// Input is read on a background thread and each call line runs on the UI thread through
	/// Invoke. Native callbacks answer from mo_answers, which "return" lines fill.
	/// </summary>
	static class Program
	{
		//la callback nativa (hostcallback.c) inoltra qui i campi di TAG_BRWCALLBACK
		delegate int Forward(int iid, int icmd, int iparam1, int iparam2, int iparam3);

		[DllImport("hostcallback")]
		static extern void SetHostForward(Forward oforward);

		[DllImport("hostcallback")]
		static extern IntPtr GetHostCallback();

		/// <summary>
		/// Kept in a static field so the delegate stays reachable while native code holds its
		/// function pointer; a delegate reachable only during SetHostForward could be collected.
		/// </summary>
		static readonly Forward mo_forward = OnCallback;
		/// <summary>
		/// Answer per callback command, written by "return" lines on the input thread and read by
		/// OnCallback; a command without an entry answers 0.
		/// </summary>
		static readonly Dictionary<BrowserIni.TCallBackCommand, int> mo_answers = new Dictionary<BrowserIni.TCallBackCommand, int>();
		/// <summary>
		/// For these commands OnCallback reads iparam1 as the address and iparam2 as the length of
		/// an ANSI string.
		/// </summary>
		static readonly BrowserIni.TCallBackCommand[] ma_strings = {
			BrowserIni.TCallBackCommand.cbckAddressChangeEvent, BrowserIni.TCallBackCommand.cbckTitleChangeEvent,
			BrowserIni.TCallBackCommand.cbckLoadEndEvent, BrowserIni.TCallBackCommand.cbckBeforeBrowserEvent,
			BrowserIni.TCallBackCommand.cbckBeforeBrowserPopupEvent, BrowserIni.TCallBackCommand.cbckFileDownloadedEvent,
			BrowserIni.TCallBackCommand.cbckSourceHtmlEvent };
		static Panel mo_hostpanel;
		/// <summary>
		/// Set when NNtlzCalviDex is called from input, so the end of input does not call it again.
		/// </summary>
		static bool mb_shutdown;

		[STAThread]
		static void Main()
		{
			SetHostForward(mo_forward);
			Form o_form = new Form { Text = "CalviDex host", Width = 800, Height = 600 };
			mo_hostpanel = new Panel { Dock = DockStyle.Fill };
			o_form.Controls.Add(mo_hostpanel);
			// The reader starts after the form is shown, since Invoke needs the form's handle; as
			// a background thread it does not keep the process alive.
			o_form.Shown += (s, e) => new Thread(() => ReadInput(o_form)) { IsBackground = true }.Start();
			Application.Run(o_form);
		}

		static void ReadInput(Form oform)
		{
			string ls_line;
			while ((ls_line = Console.ReadLine()) != null)
			{
				// Splits into three pieces at most, so "return cbckLoadEndEvent 1" gives the
				// command, the enum name and 1.
				string[] larr = ls_line.Trim().Split(new[] { ' ' }, 3);
				if (larr[0] == "" || larr[0].StartsWith("#")) { continue; }
				if (larr[0] == "wait") { Thread.Sleep(int.Parse(larr[1])); continue; }
				if (larr[0] == "return")
				{
					lock (mo_answers) { mo_answers[(BrowserIni.TCallBackCommand)Enum.Parse(typeof(BrowserIni.TCallBackCommand), larr[1])] = int.Parse(larr[2]); }
					continue;
				}
				string ls_call = ls_line.Trim();
				// Invoke waits, so the next line is read only after this call returns.
				oform.Invoke(new MethodInvoker(() => Call(ls_call)));
			}
			oform.Invoke(new MethodInvoker(() => {
				if (!mb_shutdown) { BrowserManager.NNtlzCalviDex(); }
				Application.Exit();
			}));
		}

		//la funzione si trova per riflessione; IntPtr seguito da int e una stringa ANSI
		static void Call(string sline)
		{
			string ls_name = sline.Split(' ')[0];
			MethodInfo o_method = typeof(BrowserManager).GetMethod(ls_name, BindingFlags.Public | BindingFlags.Static);
			if (o_method == null) { Console.WriteLine("? " + ls_name); return; }
			ParameterInfo[] larr_params = o_method.GetParameters();
			// Counts the tokens the line must supply: the callback and the host handle are filled
			// in, and an IntPtr with its following int takes one token.
			int li_tokens = 0;
			for (int i = 0; i < larr_params.Length; i++)
			{
				if (larr_params[i].Name == "icallbackfunc" || IsHostHandle(larr_params, i)) { continue; }
				if (larr_params[i].ParameterType == typeof(IntPtr)) { i++; }
				li_tokens++;
			}
			// Splitting into li_tokens + 1 pieces keeps spaces in the last argument: for a method
			// F taking (int, IntPtr, int), "F 3 a b c" gives 3 and the string "a b c" with length
			// 5.
			string[] larr_args = sline.Split(new[] { ' ' }, li_tokens + 1);
			object[] larr_values = new object[larr_params.Length];
			List<IntPtr> lo_allocated = new List<IntPtr>();
			int li_arg = 1;
			try
			{
				for (int i = 0; i < larr_params.Length; i++)
				{
					Type o_type = larr_params[i].ParameterType;
					if (larr_params[i].Name == "icallbackfunc") { larr_values[i] = GetHostCallback().ToInt32(); }
					else if (IsHostHandle(larr_params, i)) { larr_values[i] = mo_hostpanel.Handle; }
					else if (o_type == typeof(IntPtr))
					{
						//GtMnRlCalviDex riceve un buffer della dimensione data, le altre una stringa
						string ls_text = larr_args[li_arg++];
						// The length is the parsed size for the buffer, or else the character
						// count without the terminator, and it fills the int parameter that
						// follows.
						int li_length = ls_name == "GtMnRlCalviDex" ? int.Parse(ls_text) : ls_text.Length;
						IntPtr p = ls_name == "GtMnRlCalviDex" ? Marshal.AllocHGlobal(li_length) : Marshal.StringToHGlobalAnsi(ls_text);
						lo_allocated.Add(p);
						larr_values[i] = p;
						larr_values[++i] = li_length;
					}
					else { larr_values[i] = Convert.ChangeType(larr_args[li_arg++], o_type, CultureInfo.InvariantCulture); }
				}
				object o_result = o_method.Invoke(null, larr_values);
				if (o_method.ReturnType != typeof(void)) { Console.WriteLine(ls_name + " -> " + o_result); }
				if (ls_name == "GtMnRlCalviDex" && (int)o_result > 0) { Console.WriteLine(ls_name + " url: " + Marshal.PtrToStringAnsi(lo_allocated[0])); }
				if (ls_name == "NNtlzCalviDex") { mb_shutdown = true; }
			}
			catch (Exception e)
			{
				Console.WriteLine(ls_name + " ! " + e.Message);
			}
			finally
			{
				// Freed right after the call, on success or failure, so the callee may use these
				// buffers only while it runs.
				foreach (IntPtr p in lo_allocated) { Marshal.FreeHGlobal(p); }
			}
		}

		//un IntPtr non seguito da un int e il controllo host
		static bool IsHostHandle(ParameterInfo[] arrparams, int i)
		{
			// For (IntPtr, IntPtr, int), the first IntPtr is the host handle, and the second, with
			// its int, is a string.
			return arrparams[i].ParameterType == typeof(IntPtr) && (i + 1 == arrparams.Length || arrparams[i + 1].ParameterType != typeof(int));
		}

		static int OnCallback(int iid, int icmd, int iparam1, int iparam2, int iparam3)
		{
			BrowserIni.TCallBackCommand o_cmd = (BrowserIni.TCallBackCommand)icmd;
			string ls_text = Array.IndexOf(ma_strings, o_cmd) >= 0 ? " " + Marshal.PtrToStringAnsi(new IntPtr(iparam1), iparam2).Replace("\u0001", "\\x01") : "";
			Console.WriteLine("callback " + iid + " " + o_cmd + " " + iparam1 + " " + iparam2 + " " + iparam3 + ls_text);
			int li_answer;
			// Locked like the reader's writes, since a "return" line may add answers while
			// callbacks arrive.
			lock (mo_answers) { return mo_answers.TryGetValue(o_cmd, out li_answer) ? li_answer : 0; }
		}
	}
}
