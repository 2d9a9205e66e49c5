/*
 * Tests the PeltaVel plug-in in two ways. Some tests load its assembly into the host inside this
 * process and call its ribbon command or panel directly. Others run the host as a separate
 * program, feeding it lines: "page JSON" for a page message, "click" for a link click and
 * "newwindow" for a new window. They read back the "page <-" lines as the messages the page
 * received. In-process tests set variables such as XDG_DATA_HOME on this process and clear them in
 * finally, which relies on the assembly's disabled test parallelization. Commands that Host.Load
 * registers and every palette set made stay in static state for later in-process tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using Microsoft.Web.WebView2.WinForms;
using PeltaVel;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// A whole host input line: "page " plus the JSON, so Substring(5) leaves the bare JSON when
    /// the page is driven directly.
    /// </summary>
    const string Hello = "page {\"type\":\"hello\",\"id\":1}";
    /// <summary>
    /// Echoes the request's id 1; "AutoCAD 24.3" matches the host's Application.Version of 24.3, so
    /// changing that version changes this reply.
    /// </summary>
    const string HelloReply = "{\"version\":\"0.1.0\",\"cad\":\"AutoCAD 24.3\",\"type\":\"hello\",\"id\":1}";
    const string Dxf = "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n0\nENDSEC\n0\nEOF\n";
    /// <summary>
    /// The same text as Dxf with each newline written as the two characters \n, as it appears
    /// inside a JSON string value.
    /// </summary>
    const string DxfJson = "0\\nSECTION\\n2\\nENTITIES\\n0\\nLINE\\n8\\n0\\n0\\nENDSEC\\n0\\nEOF\\n";

    /// <summary>
    /// Tests use the file name Site.dxf, which shows up in pushDrawing replies.
    /// </summary>
    static string Drawing(string scratch)
    {
        string path = Path.Combine(scratch, "Site.dxf");
        File.WriteAllText(path, Dxf);
        return path;
    }

    [Fact]
    public void RibbonButtonRunsItsCommandThroughTheDocument()
    {
        string scratch = Mono.Scratch();
        // Sends the browser's profile folder into scratch; the browser test shows it lands under
        // XDG_DATA_HOME/PeltaVel/WebView2.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", scratch);
        try
        {
            Host.Load(typeof(RibbonCommand).Assembly);
            DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, Drawing(scratch), false);
            // The go message proves the button's CommandParameter reached the plug-in's command
            // through the document, whose SendStringToExecute runs it at once.
            new RibbonCommand().Execute(new RibbonButton { CommandParameter = "MLDRAINAGE" });
            // Hello is sent after the command, yet its reply comes first in Received, so the panel
            // holds the go message until the page says hello.
            Host.Page().Send(Hello.Substring(5));
            Assert.Equal(new[] { HelloReply, "{\"type\":\"go\",\"view\":\"drain\"}" }, Host.Page().Received);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
    }

    [Fact]
    public void CommandsOpenThePanelOnTheirViewQueuedUntilHello()
    {
        // Two commands before Hello and one after: the expected order is the hello reply, then
        // drain and osd in the order queued, then sewer sent straight away.
        var run = Mono.Host(Mono.Scratch(), "PeltaVel.dll", "PELTAVEL", "MLDRAINAGE", "MLOSD", Hello, "MLSEWER");
        Assert.Equal(new[] { HelloReply, "{\"type\":\"go\",\"view\":\"drain\"}", "{\"type\":\"go\",\"view\":\"osd\"}",
                             "{\"type\":\"go\",\"view\":\"sewer\"}" }, run.Page);
    }

    [Fact]
    public void SendPushesTheOpenDrawingAndNothingWithoutOne()
    {
        string scratch = Mono.Scratch();
        // The first MLSEND has no drawing and opens no panel, so the first Hello fails with the
        // host's "No browser panel is open."; after OPEN, MLSEND queues pushDrawing until the
        // second Hello.
        var run = Mono.Host(scratch, "PeltaVel.dll", "MLSEND", Hello, "OPEN " + Drawing(scratch), "MLSEND", Hello);
        Assert.Contains("No browser panel is open.", run.CommandLine);
        Assert.Equal(new[] { HelloReply, "{\"name\":\"Site.dxf\",\"text\":\"" + DxfJson + "\",\"type\":\"pushDrawing\"}" }, run.Page);
    }

    [Fact]
    public void SendWritesAnExportErrorOnTheCommandLine()
    {
        string scratch = Mono.Scratch();
        // TMPDIR names a folder that does not exist, so the plug-in's export into the temporary
        // folder fails and the file system's message is printed after the "Mobius-Lab: " prefix.
        string output = Mono.Run(scratch, "MLSEND\n", "AutoCAD.exe", "PeltaVel.dll " + Drawing(scratch),
                                 "TMPDIR=" + Path.Combine(scratch, "missing")).Output;
        Assert.Contains("Mobius-Lab: Could not find a part of the path", output);
    }

    [Fact]
    public void BrowserStartsWithItsProfileAgentDevToolsAndFirstPage()
    {
        string scratch = Mono.Scratch();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", scratch);
        // The spaces around the address must be trimmed; the expected source shows "/#home"
        // appended after Uri adds the root slash.
        Environment.SetEnvironmentVariable("PELTAVEL_URL", " http://localhost:5173 ");
        Environment.SetEnvironmentVariable("PELTAVEL_DEVTOOLS", "1");
        try
        {
            // WebPanel is built outside any palette set, so Host.Page never sees it; the browser
            // here starts synchronously, so its settings are ready when the constructor returns.
            var web = new WebPanel().Controls.OfType<WebView2>().Single();
            Assert.True(Directory.Exists(Path.Combine(scratch, "PeltaVel", "WebView2")));
            Assert.EndsWith(" PeltaVelAutoCAD/0.1.0", web.CoreWebView2.Settings.UserAgent);
            Assert.True(web.CoreWebView2.Settings.AreDevToolsEnabled);
            Assert.False(web.CoreWebView2.Settings.IsStatusBarEnabled);
            Assert.Equal("http://localhost:5173/#home", web.Source.AbsoluteUri);
            Assert.True(web.Visible);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELTAVEL_URL", null);
            Environment.SetEnvironmentVariable("PELTAVEL_DEVTOOLS", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }
    }

    [Fact]
    public void BrowserThatCannotStartLeavesTheErrorOnTheStatusLabel()
    {
        string file = Path.Combine(Mono.Scratch(), "file");
        File.WriteAllText(file, "");
        // XDG_DATA_HOME names an ordinary file, so creating the profile folder below it fails and
        // the browser never starts.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", file);
        try
        {
            var panel = new WebPanel();
            Assert.StartsWith("PeltaVel could not start its browser panel.", panel.Controls.OfType<Label>().Single().Text);
            Assert.Null(panel.Controls.OfType<WebView2>().Single().CoreWebView2);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
    }

    [Fact]
    public void GoogleSignInGetsANoticeAndOtherLinksGoToTheSystemBrowser()
    {
        string scratch = Mono.Scratch(), opened = Path.Combine(scratch, "opened");
        // Mono 6.8 never reaches xdg-open: its shell execute first runs the address itself as a
        // program found in PATH, so a program at that address stands in for the system browser.
        foreach (string url in new[] { "https://example.org/a", "https://www.peltavel.example/b" })
        {
            string browser = Path.Combine(scratch, "bin") + "/" + url;
            Directory.CreateDirectory(Path.GetDirectoryName(browser));
            File.WriteAllText(browser, "#!/bin/sh\necho " + url + " >> " + opened + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + browser).WaitForExit();
        }
        // Only the sign-in click may produce a page message; mailto and the last click must reach
        // neither the page nor the system browser, since opened is expected to hold exactly two
        // lines.
        var run = Mono.Host(scratch, "PeltaVel.dll", "PELTAVEL", "click https://accounts.google.com/signin",
                            "click https://example.org/a", "newwindow https://www.peltavel.example/b", "newwindow mailto:x@y.z",
                            "click https://your-project-ref.supabase.co/auth");
        Assert.Single(run.Page);
        Assert.Contains("Google does not allow its sign-in inside AutoCAD.", run.Page[0]);
        // The scripts run as separate processes that may finish after the host exits, so this
        // polls up to 50 × 100 ms = 5 s for both lines; the order is sorted because either may
        // write first.
        for (int i = 0; i < 50 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 2); i++) Thread.Sleep(100);
        Assert.Equal(new[] { "https://example.org/a", "https://www.peltavel.example/b" }, File.ReadAllLines(opened).OrderBy(l => l));
    }

    [Fact]
    public void MessagesFromOtherOriginsAreIgnored()
    {
        // Each Hello carries the address the page is at when it is sent, so the two come from
        // different origins and only one may be answered.
        var run = Mono.Host(Mono.Scratch(), "PeltaVel.dll", "PELTAVEL", "click https://challenges.cloudflare.com/x", Hello,
                            "click https://www.peltavel.example/#home", Hello);
        Assert.Equal(new[] { HelloReply }, run.Page);
    }

    [Fact]
    public void PageRequestsAreAnswered()
    {
        // Requests in order: getDrawing with no drawing, openDxf, getDrawing after it, and openDxf
        // with a name that is only ".dxf".
        var run = Mono.Host(Mono.Scratch(), "PeltaVel.dll", "PELTAVEL",
            "page {\"type\":\"getDrawing\",\"id\":2}",
            "page {\"type\":\"openDxf\",\"id\":3,\"name\":\"Level 2 (draft).dxf\",\"text\":\"" + DxfJson + "\"}",
            "page {\"type\":\"getDrawing\",\"id\":4}",
            "page {\"type\":\"openDxf\",\"id\":5,\"name\":\".dxf\",\"text\":\"" + DxfJson + "\"}");
        Assert.Equal("{\"text\":\"Open a drawing in AutoCAD first.\",\"type\":\"error\",\"id\":2}", run.Page[0]);
        // "Level 2 (draft)" keeps its spaces, turns each parenthesis into "_", then gets "_" and
        // six digits, giving e.g. "Level 2 _draft__123456.dxf".
        Assert.Matches("^{\"name\":\"Level 2 _draft__[0-9]{6}\\.dxf\",\"type\":\"opened\",\"id\":3}$", run.Page[1]);
        // The digits differ each run, so the name is read back from the reply to check that id 4
        // returns the file just opened as the drawing.
        string name = Regex.Match(run.Page[1], "Level[^\"]*").Value;
        Assert.Equal("{\"name\":\"" + name + "\",\"text\":\"" + DxfJson + "\",\"type\":\"drawing\",\"id\":4}", run.Page[2]);
        // A name with an empty stem falls back to "PeltaVel" before the six digits.
        Assert.Matches("^{\"name\":\"PeltaVel_[0-9]{6}\\.dxf\",\"type\":\"opened\",\"id\":5}$", run.Page[3]);
    }

    [Fact]
    public void BadRequestsGetErrorReplies()
    {
        var run = Mono.Host(Mono.Scratch(), "PeltaVel.dll", "PELTAVEL",
            "page {\"type\":\"openDxf\",\"id\":6,\"name\":\"a.dxf\",\"text\":\"0\\nEOF\\n\"}",
            "page {\"type\":\"openDxf\",\"id\":7,\"name\":\"a.dxf\"}",
            "page {not json",
            "page {\"type\":\"unknown\",\"id\":8}");
        // Four requests give three replies: the unknown type id 8 gets none, and the unparsable
        // line is answered with a null id because no id could be read.
        Assert.Equal(3, run.Page.Length);
        Assert.Equal("{\"text\":\"The page sent no drawing.\",\"type\":\"error\",\"id\":6}", run.Page[0]);
        Assert.StartsWith("{\"text\":", run.Page[1]);
        Assert.EndsWith(",\"type\":\"error\",\"id\":7}", run.Page[1]);
        Assert.EndsWith(",\"type\":\"error\",\"id\":null}", run.Page[2]);
    }
}
