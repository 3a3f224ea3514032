using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace WebfaringSetup.Tests
{
    public class StartTests
    {
        [Fact]
        public void ExeHoldsTheViewAndArtThatTheWindowOpensWith()
        {
            // The repository's top, found from the test's own folder.
            var top = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(top.FullName, "src", "SetupWindow.cs"))) top = top.Parent;
            string src = Path.Combine(top.FullName, "src");
            string exe = Directory.GetFiles(Path.Combine(src, "bin"), "WebfaringSetup.exe", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            // Only its resources are read: WPF doesn't run here, so no type of it is touched.
            var asm = Assembly.LoadFile(exe);
            foreach (var res in new[] { "Setup.xaml", "logo-lockup.png", "icon.ico" })
                Assert.True(asm.GetManifestResourceStream(res) != null, res + " is not embedded");

            string xaml;
            using (var r = new StreamReader(asm.GetManifestResourceStream("Setup.xaml"))) xaml = r.ReadToEnd();
            // Filled as Colours fills it: SHADOW with a number, the rest with colours.
            xaml = Regex.Replace(xaml.Replace("{{SHADOW}}", "0.5"), @"\{\{\w+\}\}", "#FF808080");
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var named = XDocument.Parse(xaml).Descendants().Where(e => e.Attribute(x + "Name") != null)
                .ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);

            // Every element the window looks up by name, with the type it casts it to. The five
            // named only in ShowPage's array and the radio buttons' ternaries are added by hand.
            string code = File.ReadAllText(Path.Combine(src, "SetupWindow.cs"));
            var wanted = Regex.Matches(code, @"El<(\w+)>\(""(\w+)""\)")
                .Select(m => (type: m.Groups[1].Value, name: m.Groups[2].Value))
                .Concat(new[] { ("FrameworkElement", "Welcome"), ("FrameworkElement", "Personalise"),
                    ("FrameworkElement", "Result"), ("RadioButton", "ModeSystem"), ("RadioButton", "ThemeClassic") });
            foreach (var (type, name) in wanted)
            {
                Assert.True(named.ContainsKey(name), name + " is not in Setup.xaml");
                // FrameworkElement takes any element; other types must match exactly.
                if (type != "FrameworkElement") Assert.Equal(type + " " + name, named[name] + " " + name);
            }
        }
    }
}
