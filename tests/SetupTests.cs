/*
 * Checks the setup program under Mono, with HOME, the registry and the temporary folder all in a
 * scratch folder. Key writes AutoCAD and WebView2 entries straight into Mono's file registry under
 * LocalMachine. Probe runs as Tests.exe in a process of its own and prints what the setup window
 * shows. Other tests run the setup with /quiet, /testdir and /uninstall, check exit codes and the
 * files and per-user uninstall entry it leaves, and load the installed DLL into the host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>Run as a program by the window's tests: prints the setup window's status and whether
/// Uninstall is enabled, as the person sees them.</summary>
static class Probe
{
    static void Main()
    {
        // Loaded from the working directory that Mono.Run sets; true lets Activator use a
        // non-public constructor.
        Type type = Assembly.LoadFrom("PeltaVel-AutoCAD-Setup.exe").GetType("LorvoVex.SetupForm");
        var form = (Form)Activator.CreateInstance(type, true);
        // Reads the form's private fields by name, so renaming status or remove breaks the window
        // tests.
        Func<string, Control> field = name => (Control)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        Console.WriteLine(field("status").Text);
        Console.WriteLine("Uninstall enabled: " + field("remove").Enabled);
    }
}

public class SetupTests
{
    const string Setup = "PeltaVel-AutoCAD-Setup.exe";

    /// <summary>Writes a value under HKEY_LOCAL_MACHINE in the scratch registry, where Mono keeps it.</summary>
    static void Key(string scratch, string key, string name, string value)
    {
        // Mono keeps each key as a lower-cased folder path holding values.xml, e.g. AutoCAD
        // LT\R24.3 becomes registry/LocalMachine/software/autodesk/autocad lt/r24.3; the file is
        // overwritten, so a key holds one value.
        string dir = Path.Combine(scratch, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.xml"),
            "<values><value name=\"" + name + "\" type=\"string\">" + value + "</value></values>");
    }

    static string Window(string scratch) { return Mono.Run(scratch, "", "Tests.exe", "").Output; }

    [Fact]
    public void InstallsIntoATestFolderWhereTheHostLoadsTheAddIn()
    {
        string scratch = Mono.Scratch(), t = Path.Combine(scratch, "T");
        // /testdir installs under T, and the check that ~/.mono/registry does not exist shows no
        // per-user registry entry is written in that mode.
        Assert.Equal(0, Mono.Run(scratch, "", Setup, "/quiet /testdir:" + t).Code);
        string contents = Path.Combine(t, "ApplicationPlugins", "PeltaVel.bundle", "Contents");
        Assert.True(File.Exists(Path.Combine(t, "Keep", Setup)));
        Assert.Contains("ModuleName=\"./Contents/PeltaVel.dll\"", File.ReadAllText(Path.Combine(contents, "..", "PackageContents.xml")));
        Assert.False(Directory.Exists(Path.Combine(scratch, ".mono", "registry")));
        // Page[1] because Page[0] is the hello reply; the go message proves the host loaded the
        // DLL from the installed bundle.
        var run = Mono.Host(scratch, Path.Combine(contents, "PeltaVel.dll"), "MLDRAINAGE", "page {\"type\":\"hello\",\"id\":1}");
        Assert.Equal("{\"type\":\"go\",\"view\":\"drain\"}", run.Page[1]);

        Assert.Equal(0, Mono.Run(scratch, "", Setup, "/uninstall /quiet /testdir:" + t).Code);
        Assert.False(Directory.Exists(Path.Combine(contents, "..")));
    }

    [Fact]
    public void InstallsForTheUserWithAnUninstallEntryUnlessAutoCADRuns()
    {
        string scratch = Mono.Scratch();
        // With XDG_CONFIG_HOME removed, the per-user plug-in folder is under HOME/.config, and on
        // Linux "Autodesk\ApplicationPlugins" is one folder name with a backslash in it.
        string bundle = Path.Combine(scratch, ".config", "Autodesk\\ApplicationPlugins", "PeltaVel.bundle");
        // Per-user keys go under HOME/.mono/registry, not under MONO_REGISTRY_PATH, which Key
        // writes LocalMachine values into.
        string entry = Path.Combine(scratch, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
                                    "currentversion", "uninstall", "peltavelautocad", "values.xml");
        Assert.Equal(0, Mono.Run(scratch, "", Setup, "/quiet").Code);
        Assert.True(File.Exists(Path.Combine(bundle, "Contents", "PeltaVel.dll")));
        string values = File.ReadAllText(entry);
        string kept = Path.Combine(scratch, ".local", "share", "PeltaVel", Setup);
        Assert.True(File.Exists(kept));
        Assert.Contains(">PeltaVel for AutoCAD<", values);
        Assert.Contains(">0.1.0<", values);
        // The uninstall command quotes the kept copy's path; the quotes appear as &quot; because
        // values.xml escapes them.
        Assert.Contains(">&quot;" + kept + "&quot; /uninstall /quiet<", values);

        // A copy of sleep named acad, running for 60 s, makes the setup see AutoCAD running:
        // install and uninstall then exit with 2 and leave the bundle in place.
        File.Copy("/bin/sleep", Path.Combine(scratch, "acad"));
        Process.Start("chmod", "+x " + Path.Combine(scratch, "acad")).WaitForExit();
        using (Process acad = Process.Start(Path.Combine(scratch, "acad"), "60"))
            try
            {
                Assert.Equal(2, Mono.Run(scratch, "", Setup, "/quiet").Code);
                Assert.Equal(2, Mono.Run(scratch, "", Setup, "/uninstall /quiet").Code);
                Assert.True(File.Exists(Path.Combine(bundle, "PackageContents.xml")));
            }
            finally { acad.Kill(); }

        // Once acad is killed, uninstall removes both the bundle and the uninstall entry.
        Assert.Equal(0, Mono.Run(scratch, "", Setup, "/uninstall /quiet").Code);
        Assert.False(Directory.Exists(bundle));
        Assert.False(File.Exists(entry));
    }

    [Fact]
    public void WindowListsTheSupportedAndOtherReleasesFromTheRegistry()
    {
        string scratch = Mono.Scratch();
        // The two keys that should be reported as found, for 2024 and 2021.
        Key(scratch, @"SOFTWARE\Autodesk\AutoCAD\R24.3\ACAD-7101:409", "ProductName", "AutoCAD 2024");
        Key(scratch, @"SOFTWARE\Autodesk\AutoCAD\R24.0\ACAD-4101:409", "ProductName", "AutoCAD 2021");
        // Two keys for 2026 yield one name in the not-supported line, and R23.1 for 2020 is not
        // listed at all.
        Key(scratch, @"SOFTWARE\Autodesk\AutoCAD\R25.1\ACAD-9101:409", "ProductName", "AutoCAD 2026");
        Key(scratch, @"SOFTWARE\Autodesk\AutoCAD\R25.0\ACAD-8101:409", "ProductName", "AutoCAD 2026");
        // A Profiles subkey with a ProductName must not count as a product.
        Key(scratch, @"SOFTWARE\Autodesk\AutoCAD\R24.3\Profiles", "ProductName", "Profile");
        Key(scratch, @"SOFTWARE\Autodesk\AutoCAD\R23.1\ACAD-3001:409", "ProductName", "AutoCAD 2020");
        // The LT key is ignored here because a full AutoCAD is present.
        Key(scratch, @"SOFTWARE\Autodesk\AutoCAD LT\R24.3", "ProductName", "AutoCAD LT 2024");
        // An EdgeUpdate client key with a pv value is what makes the WebView2 line say installed.
        Key(scratch, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", "120.0.1.2");
        string[] lines = Window(scratch).Split('\n');
        // The pattern accepts 2021 and 2024 in either order.
        Assert.Matches("^✔  Found: AutoCAD 202[14], AutoCAD 202[14]\\.$", lines[0]);
        Assert.Equal("✖  Not supported yet: AutoCAD 2026 (needs the coming AutoCAD 2025+ version of the add-in).", lines[1]);
        Assert.Equal("✔  Microsoft Edge WebView2 Runtime is installed.", lines[2]);
        Assert.Equal("Not installed yet.", lines[3]);
        Assert.Equal("Uninstall enabled: False", lines[4]);
    }

    [Fact]
    public void WindowTellsOfNoAutoCADOfLTOnlyAndOfAnInstalledAddIn()
    {
        string scratch = Mono.Scratch();
        // With an empty registry the first line says no supported AutoCAD was found.
        Assert.StartsWith("✖  No AutoCAD 2021–2024 was found on this PC.", Window(scratch));
        Key(scratch, @"SOFTWARE\Autodesk\AutoCAD LT\R24.3", "ProductName", "AutoCAD LT 2024");
        // Installing adds no AutoCAD key but makes the window say it is installed and enable
        // Uninstall; with no EdgeUpdate key the WebView2 line says it is missing.
        Mono.Run(scratch, "", Setup, "/quiet");
        string[] lines = Window(scratch).Split('\n');
        Assert.StartsWith("✖  Only AutoCAD LT was found.", lines[0]);
        Assert.StartsWith("✖  Microsoft Edge WebView2 Runtime is missing", lines[1]);
        Assert.Equal("Installed. Install again to update.", lines[2]);
        Assert.Equal("Uninstall enabled: True", lines[3]);
    }
}
