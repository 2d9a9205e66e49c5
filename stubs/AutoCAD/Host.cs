// Stand-in for AutoCAD's host side: loads a plug-in, calls Initialize on each IExtensionApplication,
// registers each [CommandMethod] and reads a command line from standard input.
//   mono AutoCAD.exe PLUGIN.dll [DRAWING.dxf]
// A line is a command, OPEN path, or the panel's page: page JSON (a message it sends),
// click URL (a link the person clicks), newwindow URL (a new window it asks for).
// The messages the page receives are printed as "page <- JSON".
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Autodesk.AutoCAD
{
    public static class Host
    {
        static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono AutoCAD.exe PLUGIN.dll [DRAWING.dxf]");
                return 1;
            }
            if (args.Length > 1) Execute("OPEN " + args[1]);
            Load(Assembly.LoadFrom(args[0]));
            string line;
            int printed = 0;
            while ((line = Console.ReadLine()) != null)
            {
                Execute(line);
                CoreWebView2 page = Page();
                for (; page != null && printed < page.Received.Count; printed++)
                    Console.WriteLine("page <- " + page.Received[printed]);
            }
            return 0;
        }

        /// <summary>Initializes the plug-in, as AutoCAD goes on when that fails, and registers its commands.</summary>
        public static void Load(Assembly plugin)
        {
            foreach (Type t in plugin.GetTypes())
            {
                try
                {
                    foreach (MethodInfo m in t.GetMethods())
                        foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                            commands[a.GlobalName] = m;
                    if (!typeof(IExtensionApplication).IsAssignableFrom(t)) continue;
                }
                catch (TypeLoadException) { continue; } // needs what this host lacks, such as WPF
                try { ((IExtensionApplication)Activator.CreateInstance(t)).Initialize(); }
                catch (System.Exception e) { Console.WriteLine("\n" + t.FullName + ".Initialize failed: " + e.Message); }
            }
        }

        /// <summary>Runs one command line.</summary>
        internal static void Execute(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (word.ToUpperInvariant())
                {
                    case "": return;
                    case "OPEN": DocumentCollectionExtension.Open(ApplicationServices.Core.Application.DocumentManager, rest, false); return;
                    case "PAGE": Browser().Send(rest); return;
                    case "CLICK": Browser().Click(rest); return;
                    case "NEWWINDOW": Browser().OpenWindow(rest); return;
                }
                MethodInfo m;
                if (!commands.TryGetValue(word.TrimStart('_'), out m))
                {
                    Console.WriteLine("Unknown command \"" + word.ToUpperInvariant() + "\".");
                    return;
                }
                object target = null;
                if (!m.IsStatic && !instances.TryGetValue(m.DeclaringType, out target))
                    instances[m.DeclaringType] = target = Activator.CreateInstance(m.DeclaringType);
                m.Invoke(target, null);
            }
            catch (System.Exception e)
            {
                Console.WriteLine((e is TargetInvocationException ? e.InnerException : e).Message);
            }
        }

        static CoreWebView2 Browser()
        {
            CoreWebView2 page = Page();
            if (page == null) throw new InvalidOperationException("No browser panel is open.");
            return page;
        }

        /// <summary>The browser in an open palette, if it has started.</summary>
        public static CoreWebView2 Page()
        {
            foreach (PaletteSet set in PaletteSet.All)
                foreach (Control palette in set.Palettes)
                    foreach (Control c in palette.Controls)
                        if (c is WebView2 web && web.CoreWebView2 != null) return web.CoreWebView2;
            return null;
        }
    }
}
