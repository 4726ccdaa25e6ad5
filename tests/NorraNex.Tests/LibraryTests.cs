/*
 * Tests TaldaRio library code in-process with xUnit, comparing whole outputs so that ordering and
 * exact formatting are checked too. Shared state is created fresh and removed afterwards. DataSets
 * clears its environment variable and deletes its temp file in a finally block. FileUtilsTests
 * gets a new temp folder for each test and deletes it in Dispose. The registry test deletes its
 * own key in finally.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using TaldaRio;
using Xunit;
using TL = TaldaRio.TelbelorLib_Dll_API;
using XU = TaldaRio.TelbelorNetXmlUtil;
using CT = TaldaRio.FileUtils.EFileCharacterType;

namespace NorraNex.Tests
{
    public class TelbelorLibTests
    {
        /// <summary>
        /// Writes strXml to a temp file, points NORRANEX_DATASETS at it and returns each parsed
        /// entry as text '=' value, so a whole list compares as one array. A null strXml leaves the
        /// variable unset, which gives the not-installed case.
        /// </summary>
        static string[] DataSets(string strXml)
        {
            string strFile = Path.GetTempFileName();
            File.WriteAllText(strFile, strXml ?? "");
            Environment.SetEnvironmentVariable("NORRANEX_DATASETS", strXml == null ? null : strFile);
            try
            {
                return TL.GuzzlerListDataSets_Parsed().Select(p => p + "=" + p.m_oValue).ToArray();
            }
            finally
            {
                // Cleared before the file goes, so no later test sees a variable naming a missing
                // file.
                Environment.SetEnvironmentVariable("NORRANEX_DATASETS", null);
                File.Delete(strFile);
            }
        }

        /// <summary>
        /// Datasets sharing a BaseName form a family. Each family gets a header valued
        /// Latest:&lt;BaseName&gt; and labelled with BaseDescription (Zed) or else BaseName (A),
        /// followed by its members newest first: A20 (2020) before A18 (2018). The ungrouped solo
        /// comes next. The closing Latest entry names A20, the newer of the two datasets carrying
        /// Default. The leading byte order mark must be accepted.
        /// </summary>
        [Fact]
        public void DataSetChoices_GroupedByFamilyNewestFirst_DefaultNotedOnLatestLast()
        {
            Assert.Equal(new[] {
                "A - Most Recent Vintage=Latest:A", "A20=a1", "A18=a0", "Zed - Most Recent Vintage=Latest:Z", "Z23=z2",
                "solo=solo", "Most Recent Install (currently A20)=Latest" }, DataSets("\uFEFF<L>" +
                "<DataSet Name='solo'/>" +
                "<DataSet Name='a0' Description='A18' BaseName='A' Vintage='2018' Default='true'/>" +
                "<DataSet Name='z2' Description='Z23' BaseName='Z' BaseDescription='Zed' Vintage='2023'/>" +
                "<DataSet Name='a1' Description='A20' BaseName='A' Vintage='2020' Default='True'/></L>"));
        }

        [Fact]
        public void DataSetChoices_NotInstalledOrUnusable_GiveOnePlaceholder()
        {
            // An unset variable gives the not-installed entry. XML with no DataSet elements and
            // truncated XML both give the same single 'No valid datasets found' entry, with no
            // exception.
            Assert.Equal(new[] { "Guzzler is not installed=Latest" }, DataSets(null));
            foreach (string strXml in new[] { "<L><Other/></L>", "<L><DataSet" })
                Assert.Equal(new[] { "No valid datasets found=Latest" }, DataSets(strXml));
        }

        [Fact]
        public void MakeCleanFullPath_TakesRelativeNameInContextFolder_AnyLength()
        {
            // Resolved against the context file's folder: /t/a/b, then .. gives /t/a, then
            // x/./y.txt gives /t/a/x/y.txt.
            Assert.Equal("/t/a/x/y.txt", TL.TELBELOR_MakeCleanFullPath("../x/./y.txt", "/t/a/b/ctx.xml"));
            string strLong = new string('n', 2100);
            Assert.Equal("/" + strLong, TL.TELBELOR_MakeCleanFullPath(strLong, "/ctx.xml"));
        }

        [Fact]
        public void AuthorizeLicense_Refuses()
        {
            Assert.False(TL.GUI_AuthorizeLicense_C("SOFTWARE\\T", "Co", "App", "1", "lic.txt", "1"));
        }
    }

    public class XmlUtilTests
    {
        static XmlElement Root(string strXml)
        {
            // PreserveWhitespace keeps whitespace-only text nodes, so the tests check that lookups
            // and index-based inserts skip them.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(strXml);
            return doc.DocumentElement;
        }

        [Fact]
        public void ChildLookups_FindElementsByName_ThrowOnlyWhenAsked()
        {
            XmlElement e = Root("<r> text<!--c--><a n='1'/><b/><a n='2'/> <a n='3'/></r>");
            Assert.Equal(new[] { "1", "2", "3" }, XU.GetChildren(e, "a").Select(x => x.GetAttribute("n")));
            Assert.Equal("1", XU.GetFirstChildByName(Root("<r><a n='1'/><a/></r>"), "a", true).GetAttribute("n"));
            // A null parent gives an empty sequence; a missing name gives null, and throws only
            // when the third argument is true.
            Assert.Empty(XU.GetChildren(null, "a"));
            Assert.Null(XU.GetFirstChildByName(e, "c", false));
            Assert.Equal("Missing XML node: c", Assert.Throws<TelbelorXmlException>(() => XU.GetFirstChildByName(e, "c", true)).Message);

            XmlElement p = Root("<r> <a/><b/></r>");
            // The index counts elements only. With children ' ', a, b, index 2 lands after b;
            // counting the whitespace node would put c before b.
            XU.AddChildAtIndex(p.OwnerDocument.CreateElement("c"), p, 2);
            Assert.Equal("<r> <a /><b /><c /></r>", p.OuterXml);
        }

        [Fact]
        public void TypedValues_RoundTrip_DefaultWhenMissingOrBad()
        {
            XmlElement e = Root("<r/>");
            Font font = new Font(FontFamily.GenericSansSerif, 10.5f, FontStyle.Bold | FontStyle.Italic);
            // Each value becomes a named child of e; the second save of i replaces -42, so 7 is
            // read back.
            XU.SaveAsXml(e, "b", true);
            XU.SaveAsXml(e, "i", -42);
            XU.SaveAsXml(e, "d", 2.5);
            XU.SaveAsXml(e, "s", "  padded ");
            XU.SaveAsXml(e, "named", Color.Red);
            XU.SaveAsXml(e, "rgb", Color.FromArgb(1, 2, 3));
            XU.SaveAsXml(e, "f", font);
            XU.SaveAsXml(e, "i", 7);

            XmlElement r = Root(e.OuterXml);
            Assert.True(XU.GetFromXml(r, "b", false));
            Assert.Equal(7, XU.GetFromXml(r, "i", 0));
            Assert.Equal(2.5, XU.GetFromXml(r, "d", 0.0));
            Assert.Equal("  padded ", XU.GetFromXml(r, "s", ""));
            Assert.Equal(Color.Red, XU.GetFromXml(r, "named", Color.Empty));
            Assert.Equal(Color.FromArgb(1, 2, 3), XU.GetFromXml(r, "rgb", Color.Empty));
            Font f = XU.GetFromXml(r, "f", (Font)null);
            Assert.Equal(font.Name + 10.5 + font.Style, f.Name + f.SizeInPoints + f.Style);

            Assert.Equal("dflt", XU.GetFromXml(r, "x", "dflt"));
            // These elements carry a value attribute. b reads False over a default of true, while
            // the unparsable i and the attribute-less d fall back to their defaults, 3 and 1.5.
            XmlElement bad = Root("<r><b value='False'/><i value='x'/><d/></r>");
            Assert.False(XU.GetFromXml(bad, "b", true));
            Assert.True(XU.GetFromXml(bad, "x", true));
            Assert.Equal(3, XU.GetFromXml(bad, "i", 3));
            Assert.Equal(1.5, XU.GetFromXml(bad, "d", 1.5));
        }

        [Fact]
        public void CompareXml_IgnoresFormattingAndComments_NotContent()
        {
            XmlElement a = Root("<r x='1'><!--c--><a n='1'>t</a><b/></r>");
            // bChildrenOnly true skips the roots' own attributes but compares everything beneath
            // them.
            Func<string, bool, bool> same = (s, bChildrenOnly) => XU.CompareXml(a, Root(s), bChildrenOnly);
            Assert.True(same("<r x='1'>\n  <a n='1'>t</a><!--c-->\n  <b/>\n</r>", false));
            Assert.True(same("<r x='2'><a n='1'>t</a><b/></r>", true));
            Assert.False(same("<r x='1'><a n='2'>t</a><b/></r>", true));
            foreach (string s in new[] { "<r x='2'><a n='1'>t</a><b/></r>", "<r x='1'><a n='1'>u</a><b/></r>", "<r x='1'><a n='1'>t</a><c/></r>",
                "<r x='1'><a n='1'>t</a><b/><c/></r>", "<r x='1'><a n='1' m='2'>t</a><b/></r>" })
                Assert.False(same(s, false));
            Assert.True(XU.CompareXml(null, null, false) && !XU.CompareXml(a, null, false));
        }

        [Fact]
        public void Values_TextOrCData_ReplacedAndReadBack()
        {
            // Text of all descendants is joined in order and trimmed: ' a', ' b ', 'c', ' ' become
            // 'a b c'.
            Assert.Equal("a b c", XU.GetFullValue(Root("<r> a<c> b <d>c</d></c> </r>"), true));
            XmlElement e = Root("<r> x <c/></r>");
            Assert.Equal("x", XU.GetValue(e, true));
            // The old text node is removed and the value is appended after <c/> as CDATA, keeping
            // its outer spaces. GetValue with true then returns them untrimmed.
            XU.SetValue(e, " keep ");
            Assert.Equal("<r><c /><![CDATA[ keep ]]></r>", e.OuterXml);
            Assert.Equal(" keep ", XU.GetValue(e, true));
            XU.SetValue(e, "a<b");
            Assert.Equal("<r><c />a&lt;b</r>", e.OuterXml);

            // CreateValueNode replaces e's value node. Text containing & becomes CDATA, plain text
            // becomes a text node, and the empty string removes the value and returns null.
            Assert.Equal(XmlNodeType.CDATA, XU.CreateValueNode(e, "a & b").NodeType);
            Assert.Equal("a & b", XU.GetValue(Root(e.OuterXml), true));
            Assert.Equal(XmlNodeType.Text, XU.CreateValueNode(e, "plain").NodeType);
            Assert.Null(XU.CreateValueNode(e, ""));
            Assert.Equal("<r><c /></r>", e.OuterXml);
        }

        [Fact]
        public void AddXmlStringAsChild_AppendsFragment_OptionallyWithoutWhitespace()
        {
            XmlElement e = Root("<r><a/></r>");
            // With true, whitespace-only text is dropped, and several top-level elements are
            // appended in order after a.
            XU.AddXmlStringAsChild(e, "<b>\n  <c/>\n</b> <d>x</d>", true);
            Assert.Equal("<r><a /><b><c /></b><d>x</d></r>", e.OuterXml);
            XU.AddXmlStringAsChild(e, "<e> <f/></e>", false);
            Assert.Equal("<e> <f /></e>", e.LastChild.OuterXml);
            Assert.Throws<XmlException>(() => XU.AddXmlStringAsChild(e, "<g>", false));
        }
    }

    public class FileUtilsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty folder, deleted
        /// with its contents in Dispose.
        /// </summary>
        readonly string t = TestSupport.NewFolder();

        public void Dispose() { Directory.Delete(t, true); }

        [Fact]
        public void PathFromFile_RelativePath_SameDirectory_LongPathName_OnRealFolders()
        {
            Directory.CreateDirectory(t + "/a/b");
            Directory.CreateDirectory(t + "/a/c/d");
            Assert.Equal(t + "/a", FileUtils.GetPathFromFile(t + "/a/f.txt"));
            Assert.Equal("C:\\a", FileUtils.GetPathFromFile("C:\\a\\b.txt"));
            Assert.Equal("", FileUtils.GetPathFromFile("/f.txt"));

            // Results use backslashes and end in one: b to c is ..\c\, a to c/d is c\d\, and a
            // folder to itself is .\. A relative target gives null.
            Assert.Equal("..\\c\\", FileUtils.GetRelativePath(t + "/a/b", t + "/a/c"));
            Assert.Equal("c\\d\\", FileUtils.GetRelativePath(t + "/a", t + "/a/c/d"));
            Assert.Equal(".\\", FileUtils.GetRelativePath(t + "/a/b", t + "/a/b"));
            Assert.Null(FileUtils.GetRelativePath(t + "/a", "a/b"));

            Assert.True(FileUtils.IsSameDirectory(t + "/a/b", t + "/a/b"));
            Assert.False(FileUtils.IsSameDirectory(t + "/a/b", t + "/a/c"));

            Assert.Equal(t + "/a", FileUtils.GetLongPathName(t + "/a"));
            Assert.Equal("", FileUtils.GetLongPathName(t + "/missing"));
            Assert.Equal("\\\\srv\\share", FileUtils.GetLongPathName("\\\\srv\\share"));
        }

        [Fact]
        public void FileCharacterType_FromByteOrderMarkOrZeroByte()
        {
            Action<CT, bool, byte[]> check = (type, bMarkerWanted, bytes) =>
            {
                File.WriteAllBytes(t + "/f.txt", bytes);
                bool bMarker;
                Assert.Equal(type, FileUtils.GetFileCharacterType(t + "/f.txt"));
                Assert.Equal(type, FileUtils.GetFileCharacterType(bytes, out bMarker));
                Assert.Equal(bMarkerWanted, bMarker);
            };
            check(CT.WideLE, true, new byte[] { 0xFF, 0xFE, 0x41 });
            check(CT.WideBE, true, new byte[] { 0xFE, 0xFF, 0x41 });
            // Without a mark, a zero byte decides: zero first means big-endian, zero second
            // little-endian.
            check(CT.WideBE, false, new byte[] { 0, 0x41 });
            check(CT.WideLE, false, new byte[] { 0x41, 0 });
            check(CT.Narrow, false, new byte[] { 0xEF, 0xBB, 0xBF });
        }

        [Fact]
        public void DeUrlEscape_DecodesHexPairsOnce()
        {
            // %20, %2f and %43 decode, in either hex case. %zz and the lone %4 stay as text. %25
            // becomes %, and the 41 after it is not decoded again.
            Assert.Equal("a b/C%zz%4%41", FileUtils.DeUrlEscape("a%20b%2f%43%zz%4%2541"));
        }

        [Fact]
        public void RecursiveDirectoryGetFiles_ListsNestedFiles()
        {
            Directory.CreateDirectory(t + "/s/u");
            string[] files = { t + "/1.txt", t + "/s/2.txt", t + "/s/u/3.txt" };
            foreach (string f in files)
                File.WriteAllText(f, "x");
            // Sorted ordinally first so the return order doesn't matter; a missing folder gives an
            // empty list.
            Assert.Equal(files, FileUtils.RecursiveDirectoryGetFiles(t).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Empty(FileUtils.RecursiveDirectoryGetFiles(t + "/missing"));
        }
    }

    public class StandardIconsTests
    {
        [Fact]
        public void Icons_LoadByNameAndId_WrongCaseNameThrows()
        {
            // Name lookup is case-sensitive: bluecheck loads, while BlueCheck throws a plain
            // Exception that wraps an inner one.
            Assert.NotNull(StandardIcons.LoadIconByName("bluecheck"));
            Assert.Equal(62, StandardIcons.GetImageList().Images.Count);
            Assert.Equal(new Size(16, 16), StandardIcons.LoadIconByID(StandardIcons.EImages.Clear).Size);
            Exception ex = Assert.Throws<Exception>(() => StandardIcons.LoadIconByName("BlueCheck"));
            Assert.Equal("BlueCheck is not a valid TaldaRio.Icons.StandardIcon", ex.Message);
            Assert.NotNull(ex.InnerException);
        }
    }

    public class ConstantsBaseTests
    {
        class TestConstants : ConstantsBase
        {
            public TestConstants(string strKey)
            {
                m_Assembly = typeof(ConstantsBase).Assembly;
                m_strAppIconName = "JalroRel.App.ico";
                m_strRegistryFolder = strKey;
            }
        }

        [Fact]
        public void IconAndInstallDir_FromAssemblyAndRegistry()
        {
            string strKey = "SOFTWARE\\NorraNexTest-" + Guid.NewGuid().ToString("N");
            string strAsmDir = Path.GetDirectoryName(typeof(ConstantsBase).Assembly.Location);
            try
            {
                // InstallDir falls back to the assembly's folder when the key is absent or its
                // value is empty; only a non-empty value is used as given.
                Assert.NotNull(new TestConstants(strKey).Icon);
                Assert.Equal(strAsmDir, new TestConstants(strKey).InstallDir);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
                {
                    key.SetValue("InstallDir", "");
                    Assert.Equal(strAsmDir, new TestConstants(strKey).InstallDir);
                    key.SetValue("InstallDir", "/opt/nx");
                    Assert.Equal("/opt/nx", new TestConstants(strKey).InstallDir);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(strKey, false);
            }
        }

        [Fact]
        public void AddPaths_JoinsWithOneSeparator()
        {
            // One separator joins the parts whether or not the base ends in one, keeping the
            // base's separator style; a null base yields the second part alone.
            Assert.Equal("C:\\a\\b", ConstantsBase.AddPaths("C:\\a", "b"));
            Assert.Equal("C:\\a\\b", ConstantsBase.AddPaths("C:\\a\\", "b"));
            Assert.Equal("/a/b", ConstantsBase.AddPaths("/a/", "b"));
            Assert.Equal("b", ConstantsBase.AddPaths(null, "b"));
        }
    }

    public class NameValuePairTests
    {
        [Fact]
        public void Pairs_ShownAndOrderedByName()
        {
            // Values are 0, -1, -2 for b, c, a. Sorting by value would give 'a c b', so 'a b c'
            // shows sorting is by name, and each pair prints as its name.
            var list = new[] { "b", "c", "a" }.Select((s, i) => new TNameValuePair<int>(s, -i)).ToList();
            list.Sort();
            Assert.Equal("a b c", string.Join(" ", list));
            ArrayList old = new ArrayList { new NameValuePair("y", 1), new NameValuePair("x", 2) };
            old.Sort();
            Assert.Equal("x y", string.Join(" ", old.ToArray()));
        }
    }
}
