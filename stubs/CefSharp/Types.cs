// Stand-in per CefSharp (vedi README): le interfacce, gli enum, gli argomenti degli eventi e le
// classi che src/ nomina. Le interfacce dichiarano solo i membri chiamati; un tipo che src/ nomina
// soltanto in una firma e una dichiarazione vuota.
using System;
using System.Collections.Generic;
using System.IO;

namespace CefSharp
{
	#region Browser, frame e richieste
	public interface IWebBrowser { }

	public interface IBrowser : IDisposable
	{
		bool IsSame(IBrowser obrowser);
		bool IsLoading { get; }
		void StopLoad();
		bool HasDocument { get; }
		IFrame MainFrame { get; }
	}

	public interface IFrame : IDisposable
	{
		bool IsMain { get; }
		string Url { get; }
		void LoadStringForUrl(string shtml, string surl);
		void ExecuteJavaScriptAsync(string scode, string sscripturl, int istartline);
	}

	public interface IRequest
	{
		string Url { get; }
		string Method { get; }
		ResourceType ResourceType { get; }
		TransitionType TransitionType { get; }
		IPostData PostData { get; }
	}

	public interface IPostData
	{
		IList<IPostDataElement> Elements { get; }
	}

	public interface IPostDataElement
	{
		PostDataElementType Type { get; }
		string GetBody();
	}

	public interface IResponse
	{
		bool IsReadOnly { get; }
		string MimeType { get; set; }
		int StatusCode { get; set; }
		string StatusText { get; set; }
	}

	public interface ICallback
	{
		void Continue();
	}
	#endregion

	#region Handler
	public interface ISchemeHandlerFactory
	{
		IResourceHandler Create(IBrowser obrowser, IFrame oframe, string sschemename, IRequest orequest);
	}

	public interface IResourceHandler : IDisposable
	{
		bool ProcessRequest(IRequest orequest, ICallback ocallback);
		void GetResponseHeaders(IResponse oresponse, out long iresponselength, out string sredirecturl);
		bool ReadResponse(Stream odataout, out int ibytesread, ICallback ocallback);
	}

	public interface IRequestHandler
	{
		CefReturnValue OnBeforeResourceLoad(IWebBrowser owebbrowser, IBrowser obrowser, IFrame oframe, IRequest orequest, IRequestCallback ocallback);
	}

	public interface IKeyboardHandler
	{
		bool OnKeyEvent(IWebBrowser owebbrowser, IBrowser obrowser, KeyType otype, int iwindowskeycode, int inativekeycode, CefEventFlags omodifiers, bool bissystemkey);
	}

	public interface IContextMenuHandler
	{
		bool RunContextMenu(IWebBrowser owebbrowser, IBrowser obrowser, IFrame oframe, IContextMenuParams oparameters, IMenuModel omodel, IRunContextMenuCallback ocallback);
	}

	public interface ILifeSpanHandler
	{
		bool DoClose(IWebBrowser owebbrowser, IBrowser obrowser);
		bool OnBeforePopup(IWebBrowser owebbrowser, IBrowser obrowser, IFrame oframe, string stargeturl, string stargetframename, WindowOpenDisposition otargetdisposition, bool busergesture, IPopupFeatures opopupfeatures, IWindowInfo owindowinfo, IBrowserSettings obrowsersettings, ref bool bnojavascriptaccess, out IWebBrowser onewbrowser);
	}

	public interface IDownloadHandler
	{
		void OnBeforeDownload(IWebBrowser owebbrowser, IBrowser obrowser, DownloadItem oitem, IBeforeDownloadCallback ocallback);
		void OnDownloadUpdated(IWebBrowser owebbrowser, IBrowser obrowser, DownloadItem oitem, IDownloadItemCallback ocallback);
	}

	public interface IBeforeDownloadCallback : IDisposable
	{
		bool IsDisposed { get; }
		void Continue(string sdownloadpath, bool bshowdialog);
	}

	public interface IRenderProcessMessageHandler
	{
		void OnContextCreated(IWebBrowser owebbrowser, IBrowser obrowser, IFrame oframe);
	}

	public interface IFocusHandler
	{
		void OnGotFocus(IWebBrowser owebbrowser, IBrowser obrowser);
		bool OnSetFocus(IWebBrowser owebbrowser, IBrowser obrowser, CefFocusSource osource);
	}

	public interface IAuthCallback { }
	public interface IBrowserSettings { }
	public interface IContextMenuParams { }
	public interface IDomNode { }
	public interface IDownloadItemCallback { }
	public interface IMenuModel { }
	public interface IPopupFeatures { }
	public interface IRequestCallback { }
	public interface IResponseFilter { }
	public interface IRunContextMenuCallback { }
	public interface ISelectClientCertificateCallback { }
	public interface ISslInfo { }
	public interface IWindowInfo { }
	#endregion

	#region Enum
	//i valori di tipo e modificatori sono quelli che l'host riceve dal motore
	public enum KeyType { RawKeyDown = 0, KeyUp = 2, Char = 3 }

	[Flags]
	public enum CefEventFlags { None = 0, ShiftDown = 2, ControlDown = 4, AltDown = 8 }

	/// <summary>
	/// These members are 0 to 3 here, while CefSharp gives them Chromium's negative net error
	/// numbers, such as -3 for Aborted.
	/// </summary>
	public enum CefErrorCode { Failed, Aborted, NameNotResolved, ConnectionRefused }
	public enum CefFocusSource { FocusSourceNavigation, FocusSourceSystem }
	public enum CefMenuCommand { }
	/// <summary>
	/// ContinueAsync is missing here, unlike CefSharp, where it follows Cancel and Continue.
	/// </summary>
	public enum CefReturnValue { Cancel, Continue }
	public enum CefTerminationStatus { }
	public enum PostDataElementType { Empty, Bytes, File }
	public enum ResourceType { MainFrame, SubFrame }
	//come nel motore: il tipo di origine nel byte basso, i qualificatori nei bit alti
	[Flags]
	public enum TransitionType : uint
	{
		Link = 0, Explicit = 1, AutoSubFrame = 3, FormSubmit = 7, Reload = 8, SourceMask = 0xFF,
		ForwardBack = 0x01000000, ChainStart = 0x10000000, ChainEnd = 0x20000000
	}
	public enum UrlRequestStatus { }
	/// <summary>
	/// NewPopup is 0 and the only member here; in CefSharp it comes after Unknown and the tab
	/// dispositions, so its number differs.
	/// </summary>
	public enum WindowOpenDisposition { NewPopup }
	#endregion

	#region Classi ed argomenti degli eventi
	public class Cookie { }
	public class JavascriptException { }

	public class DownloadItem
	{
		public string FullPath { get; set; }
		public string SuggestedFileName { get; set; }
		public string OriginalUrl { get; set; }
		public bool IsComplete { get; set; }
	}

	public class JavascriptResponse
	{
		public bool Success { get; set; }
		public string Message { get; set; }
		public object Result { get; set; }
	}

	public class LoadingStateChangedEventArgs : EventArgs { }

	public class AddressChangedEventArgs : EventArgs
	{
		public AddressChangedEventArgs(string saddress) { Address = saddress; }
		public string Address { get; }
	}

	public class TitleChangedEventArgs : EventArgs
	{
		public TitleChangedEventArgs(string stitle) { Title = stitle; }
		public string Title { get; }
	}

	public class FrameLoadStartEventArgs : EventArgs
	{
		public FrameLoadStartEventArgs(IFrame oframe, string surl) { Frame = oframe; Url = surl; }
		public IFrame Frame { get; }
		public string Url { get; }
	}

	public class FrameLoadEndEventArgs : FrameLoadStartEventArgs
	{
		public FrameLoadEndEventArgs(IFrame oframe, string surl, int istatus) : base(oframe, surl) { HttpStatusCode = istatus; }
		public int HttpStatusCode { get; }
	}

	public class LoadErrorEventArgs : EventArgs
	{
		public LoadErrorEventArgs(IFrame oframe, string surl, CefErrorCode ocode, string stext) { Frame = oframe; FailedUrl = surl; ErrorCode = ocode; ErrorText = stext; }
		public IFrame Frame { get; }
		public string FailedUrl { get; }
		public CefErrorCode ErrorCode { get; }
		public string ErrorText { get; }
	}
	#endregion
}
