/*
 * Walks up from the test output folder to find the source tree, reads App.xaml to learn which
 * resource dictionary file it merges, and collects every x:Key defined there. It then scans .xaml
 * and .cs files under the tree, skipping bin and obj folders, for StaticResource or
 * DynamicResource references and Language.Get or TryGet string keys. The test fails and lists each
 * used key not defined in that dictionary.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Updater.Tests
{
    public class ResourceKeysTest
    {
        [Fact]
        public void EveryKeyTheProgramUsesIsInTheApplicationDictionary()
        {
            string src = FindSrc();
            XNamespace presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Single throws unless App.xaml holds exactly one ResourceDictionary element; its
            // Source path is resolved relative to src.
            string source = XDocument.Load(Path.Combine(src, "App.xaml"))
                .Descendants(presentation + "ResourceDictionary").Single()
                .Attribute("Source").Value;
            var defined = XDocument.Load(Path.Combine(src, source))
                .Descendants().Select(e => (string)e.Attribute(xaml + "Key"))
                .Where(k => k != null).ToHashSet();

            var files = Directory.GetFiles(src, "*.*", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)
                    && !f.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar));
            // Group 1 captures the key: "{StaticResource TitleBrush}" yields TitleBrush, and
            // Language.Get("Retry") yields Retry; keys not written as string literals are not
            // matched.
            var used = files.Where(f => f.EndsWith(".xaml"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\{(?:Static|Dynamic)Resource\s+([^}\s]+)\s*\}"))
                .Concat(files.Where(f => f.EndsWith(".cs"))
                    .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Language\.(?:Try)?Get\(\s*""([^""]+)""")))
                .Select(m => m.Groups[1].Value).Distinct();

            var missing = used.Where(k => !defined.Contains(k)).OrderBy(k => k).ToList();
            Assert.True(missing.Count == 0, "Keys missing from " + source + ": " + string.Join(", ", missing));
        }

        private static string FindSrc()
        {
            // Climbs from the test binary folder through each parent; reaching the root without
            // finding src/App.xaml throws.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string src = Path.Combine(dir.FullName, "src");
                if (File.Exists(Path.Combine(src, "App.xaml")))
                {
                    return src;
                }
            }
            throw new DirectoryNotFoundException("src/App.xaml not found above " + AppContext.BaseDirectory);
        }
    }
}
