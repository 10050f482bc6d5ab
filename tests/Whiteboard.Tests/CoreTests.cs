using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Newtonsoft.Json.Linq;
using Norritec.Shared.Core;
using Norritec.Shared.Utilities;
using Xunit;
using static Norritec.Shared.Core.Properties;

namespace Whiteboard.Tests
{
    public class CoreTests
    {
        [Fact]
        public void PropertiesJsonRoundTripKeepsEachType()
        {
            Properties source = new Properties();
            source.Add("B", true);
            source.Add("I8", (sbyte)-5);
            source.Add("U8", (byte)200);
            source.Add("I32", -123456);
            source.Add("U32", 4000000000u);
            source.Add("Hex", 0xFF0000FFu);
            source.Add("F", 12.5f);
            source.Add("S", "hello world");
            JObject node = new JObject();
            Assert.True(source.ExportJson(node));

            PropertyList list = new PropertyList
            {
                { "B", PropertyType.Bool }, { "I8", PropertyType.Int8 }, { "U8", PropertyType.UInt8 },
                { "I32", PropertyType.Int32 }, { "U32", PropertyType.UInt32 }, { "Hex", PropertyType.UHex32 },
                { "F", PropertyType.Float }, { "S", PropertyType.String }, { "Color", PropertyType.UHex32 },
            };
            node.Add("Color", "0x80FF00FF");
            Properties loaded = new Properties();
            Assert.True(loaded.ImportJson(JObject.Parse(node.ToString()), list));

            Assert.True(loaded.PropGetAsBool("B"));
            Assert.Equal((sbyte)-5, loaded.PropGetAsInt8("I8"));
            Assert.Equal((byte)200, loaded.PropGetAsUInt8("U8"));
            Assert.Equal(-123456, loaded.PropGetAsInt("I32"));
            Assert.Equal(4000000000u, loaded.PropGetAsUInt("U32"));
            Assert.Equal(0xFF0000FFu, loaded.PropGetAsUInt("Hex"));
            Assert.Equal(0x80FF00FFu, loaded.PropGetAsUInt("Color"));
            Assert.Equal(12.5f, loaded.PropGetAsFloat("F"));
            Assert.Equal("hello world", loaded.PropGetAsString("S"));
        }

        [Fact]
        public void PropertiesKeepDecimalsAcrossCulturesAndTakeANewAttributeValue()
        {
            Properties source = new Properties();
            source.Add("F", -12.5f);
            JObject node = new JObject();
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { source.ExportJson(node); }
            finally { CultureInfo.CurrentCulture = culture; }
            Properties loaded = new Properties();
            loaded.ImportJson(node, new PropertyList { { "F", PropertyType.Float } });
            Assert.Equal(-12.5f, loaded.PropGetAsFloat("F"));

            source.AttribSet("F", "Unit", "cm");
            source.AttribSet("F", "Unit", "mm");
            Assert.Equal("mm", source.AttribGetAsString("F", "Unit"));
        }

        [Fact]
        public void PropertiesImportRefusesAnUnknownName()
        {
            PropertyList list = new PropertyList { { "X1", PropertyType.Float } };
            JObject node = JObject.Parse("{\"X1\":\"1\",\"Bogus\":\"2\"}");
            Assert.Throws<NotSupportedException>(() => new Properties().ImportJson(node, list));
        }

        private class Group : TestGroup
        {
            internal override bool Run(CancellationToken cancelToken) => true;
        }

        private class OtherTest : Group
        {
        }

        [Fact]
        public void TestGroupTakesEachDifferentTestOnce()
        {
            TestGroup group = new Group();
            Assert.True(group + new Group());
            Assert.True(group + new OtherTest());
            Assert.False(group + new OtherTest());
        }

        [Fact]
        public void CrashReportWritesWhereSetOutputSays()
        {
            CrashReport.CrashReportOutputEnum toFile = CrashReport.CrashReportOutputEnum.File;
            string firstDir = Directory.CreateTempSubdirectory("wb-crash").FullName, secondDir = Directory.CreateTempSubdirectory("wb-crash").FullName;
            File.WriteAllText(Path.Combine(secondDir, "CrashReport0000.txt"), "old");
            Assert.True(CrashReport.SetOutput(toFile, firstDir) && CrashReport.SetOutput(toFile, secondDir));
            Assert.Empty(Directory.GetFiles(firstDir));
            Assert.Equal("old", File.ReadAllText(Path.Combine(secondDir, "CrashReport0000.txt")));

            string given = Path.Combine(firstDir, "given.txt"), fresh = Path.Combine(firstDir, "fresh.txt");
            File.WriteAllText(given, "earlier\r\n");
            Assert.True(CrashReport.SetOutput(toFile, given));
            Assert.Single(Directory.GetFiles(secondDir));
            new CrashReport().DumpStack(null, null, "first");
            new CrashReport().DumpStack(null, null, "second");
            string text = File.ReadAllText(given);
            Assert.True(text.StartsWith("earlier") && text.Contains("first") && text.Contains("second"), text);

            Assert.True(CrashReport.SetOutput(toFile, secondDir) && CrashReport.SetOutput(toFile, fresh));
            new CrashReport().DumpStack(null, null, "third");
            Assert.Contains("third", File.ReadAllText(fresh));
            using (new FileStream(fresh, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                CrashReport report = new CrashReport();
                report.DumpStack(null, null, "locked");
                Assert.NotEmpty(report.GetLastError());
            }
            Directory.Delete(firstDir, true);
            Directory.Delete(secondDir, true);
        }

        [Fact]
        public void CompressStringRoundTrip()
        {
            string path = "L 1.5 2 3 4 2 L 3 4 5 6 2 ünïcode";
            byte[] zipped = CompressString.Zip(path);
            Assert.Equal(0x1F, zipped[0]);
            Assert.Equal(path, CompressString.Unzip(zipped));
        }

        [Fact]
        public void ZipArchiveUtilsSavesAndLoadsBinaryBlocks()
        {
            byte[] data = new byte[100000];
            new Random(4).NextBytes(data);
            MemoryStream stream = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                Assert.True(ZipArchiveUtils.SaveBinary(archive, "Page_1_BackgroundImage.png", data));
            }
            stream.Position = 0;
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                byte[] loaded;
                Assert.True(ZipArchiveUtils.LoadBinary(archive, "Page_1_BackgroundImage.png", out loaded));
                Assert.Equal(data, loaded);
                Assert.False(ZipArchiveUtils.LoadBinary(archive, "missing", out loaded));
                Assert.Null(loaded);
            }
        }
    }
}
