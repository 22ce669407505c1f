/*
 * Tests the SmartConvert plug-in through its public static API: loading by attribute and Awake,
 * detecting a file's decimal and list characters, converting between formats outside string
 * literals, reading, writing, reporting, parsing and logging. Reading a file stores the detected
 * mapping in the static SmartConvert.mapping, and writing with Reverse and reporting then use it.
 * Because that field and the logger callbacks are shared, each test starts from the constructor's
 * reset and parallel runs are turned off for the assembly.
 */
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenraTec.Tests
{
    public class SmartConvertTests
    {
        /// <summary>
        /// The sample uses ";" between members and "," as the decimal mark, so 12,5 is twelve and a
        /// half; several tests expect the source characters "," and ";" from it.
        /// </summary>
        const string File = "{\"name\": \"Sword\"; \"damage\": 12,5; \"level\": 3}";

        public class Item
        {
            public string name { get; set; }
            public float damage { get; set; }
            public int level { get; set; }
        }

        // The class keeps static state and reads the current culture: pin the culture to
        // "." and "," and start every test from a fresh mapping and no loggers.
        public SmartConvertTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            SmartConvert.mapping = new SmartConvert.RegionMapping();
            SmartConvert.loggingFlowCallback = null;
            SmartConvert.loggingJsonCallback = null;
        }

        [Fact]
        public void Loading_AttributeNamesPluginAndAwakeLogsActive()
        {
            BepInPlugin plugin = typeof(SmartConvert).GetCustomAttribute<BepInPlugin>();
            Assert.Equal(SmartConvert.Guid, plugin.GUID);
            Assert.Equal(SmartConvert.Name, plugin.Name);
            Assert.Equal(SmartConvert.Version, plugin.Version);

            // Awake writes through Debug.Log to standard output, so Console.Out is swapped for a
            // StringWriter; the finally puts it back even if Invoke throws, so later tests do not
            // write into the StringWriter.
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                object instance = Activator.CreateInstance(typeof(SmartConvert));
                typeof(SmartConvert).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(instance, null);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Equal("Smart Convert Plugin: " + typeof(SmartConvert).AssemblyQualifiedName + " Active.", output.ToString().Trim());
        }

        [Fact]
        public void Detecting_FindsSourceSeparatorsAndKeepsLocal()
        {
            SmartConvert.RegionMapping detected = SmartConvert.Json.JsonDetect(File);
            Assert.Equal(",", detected.source.fractionalCharacter);
            Assert.Equal(";", detected.source.listCharacter);
            Assert.Equal(SmartConvert.mapping.local.fractionalCharacter, detected.local.fractionalCharacter);
            Assert.Equal(SmartConvert.mapping.local.listCharacter, detected.local.listCharacter);

            // A string value that ends its object, an escaped quote and pretty-printing.
            detected = SmartConvert.Json.JsonDetect("{\"o\": {\"a\": \"x\\\", 1.5\"}; \"b\": \"y\"; \"c\": {\n  \"d\": 3\n}; \"e\": 12,5}");
            Assert.Equal(",", detected.source.fractionalCharacter);
            Assert.Equal(";", detected.source.listCharacter);
        }

        [Fact]
        public void Converting_ChangesSeparatorsOutsideStringsAndReverseRestores()
        {
            string source = "{\"a,b;c\": \"1,5; 2\"; \"d\": 12,5; \"e\": [1; 2]}";
            // The expected result shows the argument order: source decimal ",", source list ";",
            // local decimal ".", local list ",".
            SmartConvert.RegionMapping toLocal = new SmartConvert.RegionMapping(",", ";", ".", ",");
            string local = SmartConvert.Json.JsonChangeLocale(source, toLocal);
            Assert.Equal("{\"a,b;c\": \"1,5; 2\", \"d\": 12.5, \"e\": [1, 2]}", local);
            // Reverse swaps source and local, so converting the local text back gives the original
            // text.
            Assert.Equal(source, SmartConvert.Json.JsonChangeLocale(local, toLocal.Reverse()));
            // Because the quote is escaped, the string stays open and "1,5; 2" inside it is left
            // as it is, while b's 1,5 outside becomes 1.5.
            Assert.Equal("{\"a\": \"x\\\"1,5; 2\", \"b\": 1.5}", SmartConvert.Json.JsonChangeLocale("{\"a\": \"x\\\"1,5; 2\"; \"b\": 1,5}", toLocal));
        }

        [Fact]
        public void Reading_FillsClassAndLeavesDetectedMapping()
        {
            Item item = SmartConvert.Json.DeserializeObject<Item>(File);
            Assert.Equal("Sword", item.name);
            Assert.Equal(12.5f, item.damage);
            Assert.Equal(3, item.level);
            // The mapping detected while reading is left in the static field, and the writing test
            // relies on this when it calls Reverse.
            Assert.Equal(",", SmartConvert.mapping.source.fractionalCharacter);
            Assert.Equal(";", SmartConvert.mapping.source.listCharacter);
        }

        [Fact]
        public void Writing_PlainWithoutMappingAndInFileFormatWithReverse()
        {
            Item item = SmartConvert.Json.DeserializeObject<Item>(File);
            // With no mapping, the output matches Newtonsoft's own, with "." and ",".
            Assert.Equal(JsonConvert.SerializeObject(item, Formatting.None), SmartConvert.Json.SerializeObject(item, Formatting.None));
            // The reversed mapping turns the compact output back into the file's format: ";"
            // between members and "," in 12,5.
            Assert.Equal("{\"name\":\"Sword\";\"damage\":12,5;\"level\":3}", SmartConvert.Json.SerializeObject(item, Formatting.None, SmartConvert.mapping.Reverse()));
        }

        [Fact]
        public void Reporting_GivesSourceAndLocalCharacters()
        {
            SmartConvert.Json.DeserializeObject<Item>(File);
            // The local characters "," and "." come from the invariant culture set in the
            // constructor.
            Assert.Equal("{ \"Source\": {\"List\": \";\", \"Number\": \",\"}, \"Local\": {\"List\": \",\", \"Number\": \".\"} }", SmartConvert.Json.GetLastConversionInfo());
        }

        [Fact]
        public void Parsing_ReadsEitherDecimalCharacter()
        {
            // Each parser accepts either decimal mark, so "12,5" and "-3.25" both parse under the
            // invariant culture.
            Assert.Equal(12.5f, SmartConvert.ParseFloat("12,5"));
            Assert.Equal(-3.25f, SmartConvert.ParseFloat("-3.25"));
            Assert.Equal(12.5f, SmartConvert.ParseSingle("12,5"));
            Assert.Equal(-3.25f, SmartConvert.ParseSingle("-3.25"));
            Assert.Equal(12.5, SmartConvert.ParseDouble("12,5"));
            Assert.Equal(-3.25, SmartConvert.ParseDouble("-3.25"));
            Assert.Equal(12.5m, SmartConvert.ParseDecimal("12,5"));
            Assert.Equal(-3.25m, SmartConvert.ParseDecimal("-3.25"));
        }

        [Fact]
        public void Logging_FlowOnlyOrWithWholeJson()
        {
            List<string> flow = new List<string>();
            // With false, only flow messages are logged. With true, the whole input and output
            // JSON is also logged after a label and "\r\n".
            SmartConvert.SetLogger(flow.Add, false);
            SmartConvert.Json.DeserializeObject<Item>(File);
            Assert.Contains("SmartConvert: DeserializeObject", flow);
            Assert.Contains("SmartConvert: Json File List Separator Is ';'", flow);
            Assert.DoesNotContain(flow, m => m.StartsWith("SmartConvert: Input:"));

            List<string> all = new List<string>();
            SmartConvert.SetLogger(all.Add, true);
            SmartConvert.Json.DeserializeObject<Item>(File);
            Assert.Contains("SmartConvert: DeserializeObject", all);
            Assert.Contains("SmartConvert: Input:\r\n" + File, all);
            // The logged output is the converted text with the spacing of the input, not JSON that
            // Newtonsoft wrote again.
            Assert.Contains("SmartConvert: Output:\r\n{\"name\": \"Sword\", \"damage\": 12.5, \"level\": 3}", all);
        }

        [Fact]
        public void Detecting_WithoutStringValueFallsBackToCultureListSeparator()
        {
            SmartConvert.RegionMapping detected = SmartConvert.Json.JsonDetect("{\"a\": 2; \"b\": 1,5}");
            // With no string value in the input, ";" is not taken as the list character, and the
            // culture's list separator is reported instead.
            Assert.Equal(CultureInfo.CurrentCulture.TextInfo.ListSeparator, detected.source.listCharacter);
        }

        [Fact]
        public void Detecting_PassesOverWholeNumbers()
        {
            // The whole numbers 3 and 40 do not settle the decimal mark, so it comes from 12,5 at
            // the end.
            SmartConvert.RegionMapping detected = SmartConvert.Json.JsonDetect("{\"name\": \"Sword\"; \"level\": 3; \"count\": 40; \"damage\": 12,5}");
            Assert.Equal(",", detected.source.fractionalCharacter);
        }

        [Fact]
        public void NullInput_ThrowsWrappingExceptionWithCause()
        {
            // Null input comes out as a plain Exception with a fixed message, and the
            // NullReferenceException is kept as its InnerException.
            Exception detect = Assert.Throws<Exception>(() => SmartConvert.Json.JsonDetect(null));
            Assert.Equal("Unable To Detect Json Format.", detect.Message);
            Assert.IsType<NullReferenceException>(detect.InnerException);

            Exception convert = Assert.Throws<Exception>(() => SmartConvert.Json.JsonChangeLocale(null, new SmartConvert.RegionMapping()));
            Assert.Equal("Unable To Convert Json To Specified Format.", convert.Message);
            Assert.IsType<NullReferenceException>(convert.InnerException);
        }

        [Fact]
        public void Parsing_UnparsableTextGivesZero()
        {
            // Text that cannot be parsed gives 0 instead of throwing.
            Assert.Equal(0f, SmartConvert.ParseFloat("abc"));
        }
    }
}
