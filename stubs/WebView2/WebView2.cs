// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.Core and .WinForms), whose
// runtime is the Windows-only Edge browser: the members the plug-in calls, and the page's side
// (what the page sends, the links and new windows it asks for, the messages it has received).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        /// <summary>Makes the user data folder; fails when it can't.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The address of the page shown.</summary>
        public string Source { get; private set; } = "about:blank";
        /// <summary>The page's side: every message it has received.</summary>
        public List<string> Received { get; } = new List<string>();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void PostWebMessageAsJson(string webMessageAsJson) { Received.Add(webMessageAsJson); }

        /// <summary>Goes to the address unless a NavigationStarting handler cancels it.</summary>
        internal void Navigate(string uri, bool userInitiated)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = userInitiated };
            NavigationStarting?.Invoke(this, e);
            if (!e.Cancel) Source = uri;
        }

        /// <summary>The page's side: the person clicks a link.</summary>
        public void Click(string uri) { Navigate(uri, true); }

        /// <summary>The page's side: it asks for a new window.</summary>
        public void OpenWindow(string uri)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri });
        }

        /// <summary>The page's side: it sends a message from its own address.</summary>
        public void Send(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        /// <summary>Setting it navigates the browser, which must have started.</summary>
        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
            set { CoreWebView2.Navigate(value.AbsoluteUri, false); }
        }
    }
}
