// Stand-in per CefSharp (vedi README): l'inizializzazione del motore, le sue impostazioni e gli
// schemi personalizzati registrati, tenuti per ChromiumWebBrowser. Nessun processo Chromium.
using System;
using System.Collections.Generic;
using System.IO;

namespace CefSharp
{
	public static class Cef
	{
		//impostazioni ricevute da Initialize, null quando il motore non e inizializzato
		internal static CefSettings Settings { get; private set; }

		public static bool IsInitialized
		{
			get { return Settings != null; }
		}

		public static bool Initialize(CefSettings osettings)
		{
			if (Settings != null) { return false; }
			//il motore crea le cartelle della cache e dei dati utente: se non puo, non si inizializza
			try
			{
				foreach (string ls_path in new[] { osettings.CachePath, osettings.UserDataPath })
				{
					if (!string.IsNullOrEmpty(ls_path)) { Directory.CreateDirectory(ls_path.Replace('\\', Path.DirectorySeparatorChar)); }
				}
			}
			catch (Exception)
			{
				return false;
			}
			Settings = osettings;
			return true;
		}

		public static void Shutdown()
		{
			Settings = null;
		}
	}

	public static class CefSharpSettings
	{
		public static bool LegacyJavascriptBindingEnabled { get; set; }
	}

	public class CefSettings
	{
		public bool WindowlessRenderingEnabled { get; set; }
		public string CachePath { get; set; }
		public string LocalesDirPath { get; set; }
		public string ResourcesDirPath { get; set; }
		public string BrowserSubprocessPath { get; set; }
		public string UserDataPath { get; set; }
		public string Locale { get; set; }
		public LogSeverity LogSeverity { get; set; }
		public string LogFile { get; set; }
		public bool IgnoreCertificateErrors { get; set; }
		public List<CefCustomScheme> CefCustomSchemes { get; } = new List<CefCustomScheme>();

		//nessun rendering fuori schermo da ottimizzare qui
		public void SetOffScreenRenderingBestPerformanceArgs()
		{
		}

		public void RegisterScheme(CefCustomScheme oscheme)
		{
			CefCustomSchemes.Add(oscheme);
		}
	}

	public class CefCustomScheme
	{
		public string SchemeName { get; set; }
		public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
	}

	//0-4 livelli di log, 99 log disabilitato
	public enum LogSeverity { Default, Verbose, Info, Warning, Error, Disable = 99 }
}
