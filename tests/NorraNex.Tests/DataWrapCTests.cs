/*
 * Exercises DataWrapC end to end: reading fields and records of a CSV, listing tables and
 * stored-procedure parameters of the test database, copying and exporting records with a progress
 * callback, and mapping paths and connection prefixes to format numbers, flags and format lists.
 * Each test writes its inputs into its own scratch folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TaldaRio;
using Xunit;

namespace NorraNex.Tests
{
    /// <summary>
    /// The data engine's reader and look-ups, through DataWrapC.
    /// </summary>
    public class DataWrapCTests : IDisposable
    {
        readonly string m_strFolder = TestSupport.NewFolder();

        public void Dispose()
        {
            Directory.Delete(m_strFolder, true);
        }

        [Fact]
        public void L4_ReadsFieldsAndRecordsOfACsvFile()
        {
            string strCsv = Path.Combine(m_strFolder, "sales.csv");
            // The header row gives the field names. The second record's empty name is the null
            // case checked below.
            File.WriteAllText(strCsv, "id,name,amount\n1,Ann,12.5\n2,,7\n");
            using (DataWrapC dw = new DataWrapC(strCsv))
            {
                Assert.Equal(3, dw.GetNumFields());
                DataWrapC.FieldInfo fi = dw.GetFieldInfo(1);
                Assert.Equal("name", fi.strFieldName);
                Assert.Equal("V_WString", DataWrapC.GetFieldTypeAsString(fi.ft));
                // The header is not counted, so two data lines give 2 records.
                Assert.Equal(2, dw.GetNumRecords());

                Assert.True(dw.GetNextRecord());
                Assert.Equal(1, dw.GetFieldAsInt(0));
                Assert.Equal("Ann", dw.GetFieldAsString(1));
                Assert.Equal(12.5, dw.GetFieldAsDouble(2));
                Assert.False(dw.IsFieldNull(1));

                Assert.True(dw.GetNextRecord());
                Assert.True(dw.IsFieldNull(1));
                Assert.False(dw.GetNextRecord());

                // GoRecord makes the next read start at that record.
                dw.GoRecord(1);
                Assert.True(dw.GetNextRecord());
                Assert.Equal(2, dw.GetFieldAsInt(0));
                dw.Close();
            }

            // A missing file fails in the constructor, and the message names the file.
            Exception ex = Assert.ThrowsAny<Exception>(() => new DataWrapC(Path.Combine(m_strFolder, "missing.csv")));
            Assert.Contains("missing.csv", ex.Message);
        }

        [Fact]
        public void L5_TablesAndProcedureParametersOfTheTestDatabase()
        {
            List<string> tables = DataWrapC.DWC_GetTableList2("odbc:" + TestSupport.Odbc, 23);
            Assert.Equal(new[] { "public.big_orders", "public.customers", "public.orders" }, tables.OrderBy(s => s).ToArray());

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(DataWrapC.DWC_GetSprocList2("odbc:" + TestSupport.Odbc, 23));
            // Each procedure is a Procedure element holding one Param element per parameter, with
            // its name and database type.
            XmlElement proc = TelbelorNetXmlUtil.GetChildren(doc.DocumentElement, "Procedure").Single(e => e.GetAttribute("Name") == "public.order_count");
            List<XmlElement> param = TelbelorNetXmlUtil.GetChildren(proc, "Param");
            Assert.Equal(new[] { "cust:int4", "since:date" }, param.Select(e => e.GetAttribute("Name") + ":" + e.GetAttribute("type")).ToArray());

            // Listing tables in a database that does not exist throws, passing on the database's
            // own error text.
            Exception ex = Assert.ThrowsAny<Exception>(() => DataWrapC.DWC_GetTableList2("odbc:" + TestSupport.Odbc.Replace("Database=norranex", "Database=nosuchdb"), 23));
            Assert.Contains("\"nosuchdb\" does not exist", ex.Message);
        }

        [Fact]
        public void L5_ListLongerThanTheFirstBufferIsFetchedAgain()
        {
            string strGdb = Path.Combine(m_strFolder, "big.gdb");
            Directory.CreateDirectory(strGdb);
            // Each name is "table_" plus three digits plus 80 x's, 89 characters, so 120 of them
            // run to about 10,700 characters. The list must be fetched again with a larger buffer.
            for (int i = 0; i < 120; i++)
                File.WriteAllText(Path.Combine(strGdb, "table_" + i.ToString("D3") + new string('x', 80)), "");
            Assert.Equal(120, DataWrapC.DWC_GetTableList2(strGdb, 20).Count);
            Assert.Equal(120, DataWrapC.DWC_GetTableList(strGdb).Count);
        }

        [Fact]
        public void L12_CopiesAndExportsRunsOfRecordsAndFields()
        {
            string strCsv = Path.Combine(m_strFolder, "people.csv");
            // The third column covers an empty last field and a quoted value with doubled quotes
            // and a comma. The copy must keep all of them byte for byte.
            File.WriteAllText(strCsv, "id,name,note\n1,Ann,\n2,Bob,\"says \"\"hi\"\", then\"\n3,Cy,x\n");
            string strOut = Path.Combine(m_strFolder, "out.csv");
            List<string> progress = new List<string>();
            // Every progress call is logged as "userData:percent", so each call below can be told
            // apart by its user data.
            DataWrapC.CallbackCopyFileProgress callback = (userData, dPercent) => { progress.Add(userData + ":" + dPercent); return 0; };
            StringBuilder error = new StringBuilder(256);

            // Copy returns the number of records written, 3, and its last progress report is 100
            // percent.
            Assert.Equal(3, DataWrapC.DWC_CopyDataWrapFile(strOut, strCsv, callback, 7, error));
            Assert.Equal("id,name,note\n1,Ann,\n2,Bob,\"says \"\"hi\"\", then\"\n3,Cy,x\n", File.ReadAllText(strOut));
            Assert.Equal("7:100", progress.Last());

            // Runs in the order given, a run past the last record stopping there; fields in the order listed.
            DataWrapC.SelectionObj[] runs = { new DataWrapC.SelectionObj(2, 5), new DataWrapC.SelectionObj(0, 1) };
            // Run (2, 5) starts at the last record, so it gives only Cy; run (0, 1) gives Ann.
            // Fields 1 then 0 give the name,id column order. That is 2 records, reported as 50
            // then 100 percent.
            Assert.Equal(2, DataWrapC.DWC_ExportYxdb(strOut, strCsv, runs, runs.Length, new[] { 1, 0 }, 2, callback, 9, error));
            Assert.Equal("name,id\nCy,3\nAnn,1\n", File.ReadAllText(strOut));
            Assert.Equal(new[] { "9:50", "9:100" }, progress.Skip(progress.Count - 2).ToArray());
            GC.KeepAlive(callback);

            // Both failures return -1 and write their reason into the error builder: a missing
            // source file, then an output folder that does not exist.
            Assert.Equal(-1, DataWrapC.DWC_CopyDataWrapFile(strOut, Path.Combine(m_strFolder, "missing.csv"), callback, 0, error));
            Assert.Contains("missing.csv", error.ToString());
            Assert.Equal(-1, DataWrapC.DWC_CopyDataWrapFile(Path.Combine(m_strFolder, "no", "out.csv"), strCsv, callback, 0, error));
            Assert.Contains("Unable to write file", error.ToString());
        }

        [Fact]
        public void L5_FormatNumbersFlagsAndAliases()
        {
            // Connection prefixes map to the FILE_FORMAT numbers: odbc 23, sdbc 26, oci 17, ocib
            // 43 and vlmn 42.
            Assert.Equal(23, DataWrapC.DWC_GetFileFormat2("odbc:DSN=x", true));
            Assert.Equal(26, DataWrapC.DWC_GetFileFormat2("sdbc:DSN=x", true));
            Assert.Equal(17, DataWrapC.DWC_GetFileFormat2("oci:u/p@db", true));
            Assert.Equal(43, DataWrapC.DWC_GetFileFormat2("ocib:u/p@db", true));
            Assert.Equal(42, DataWrapC.DWC_GetFileFormat2("vlmn:Site=a", true));
            Assert.Equal(32, DataWrapC.DWC_GetFileFormat2("/data/a.accdb", true));
            // An unrecognised extension gives -1.
            Assert.Equal(-1, DataWrapC.DWC_GetFileFormat2("/data/a.unknown", true));
            Assert.Equal(33, DataWrapC.DWC_GetFileFormat("/data/a.xlsx"));

            string strGdb = Path.Combine(m_strFolder, "a.gdb");
            Directory.CreateDirectory(strGdb);
            // A folder named .gdb is recognised as the file geodatabase format and is flagged as a
            // directory database.
            int nGdb = DataWrapC.DWC_GetFileFormat2(strGdb, true);
            Assert.Equal((int)SrcLibCpp.DataWrap.FileFormat.E_FF_ESRI_FILEGDB, nGdb);
            Assert.NotEqual(0, DataWrapC.DWC_GetFileFormatFlags(nGdb) & DataWrapC.FILE_FLAG_DIRECTORY_DB);
            Assert.NotEqual(0, DataWrapC.DWC_GetFileFormatFlags(23) & DataWrapC.FILE_FLAG_RELATION_DB);
            string strCsv = Path.Combine(m_strFolder, "a.csv");
            File.WriteAllText(strCsv, "a\n1\n");
            // A CSV is flagged as having no tables, and its options include a header-row setting.
            Assert.NotEqual(0, DataWrapC.DWC_GetFileFormatFlags(DataWrapC.DWC_GetFileFormat2(strCsv, true)) & DataWrapC.FILE_FLAG_NO_TABLES);
            Assert.Contains("HeaderRow", DataWrapC.DWC_GetFormatSpecificOptions(strCsv));

            // An alias that is not defined translates to an empty string.
            Assert.Equal("", DataWrapC.SRC_TranslateAlias("aka:NoSuchAlias"));

            // The format list keeps a format with every bit of the first mask and none of the second.
            Func<string, string[]> formats = strXml =>
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strXml);
                return TelbelorNetXmlUtil.GetChildren(doc.DocumentElement, "FileFormat").Select(e => e.GetAttribute("Format") + "=" + e.InnerText).ToArray();
            };
            StringBuilder builder = new StringBuilder(4096);
            Assert.True(DataWrapC.DWC_GetFFI(builder, builder.Capacity, DataWrapC.FILE_FLAG_DIRECTORY_DB, 0) > 0);
            Assert.Equal(new[] { "20=.gdb" }, formats(builder.ToString()));
            // Excluding read-only formats leaves only the CSV, numbered 99.
            DataWrapC.DWC_GetFFI3(builder, builder.Capacity, 0, DataWrapC.FILE_FLAG_READONLY, 0, 1);
            Assert.Equal(new[] { "99=.csv" }, formats(builder.ToString()));
            DataWrapC.DWC_GetFFI2(builder, builder.Capacity, DataWrapC.FILE_FLAG_RELATION_DB, 0, 1);
            Assert.Contains("23=odbc:", formats(builder.ToString()));
            // With an 8-character buffer the list cannot fit, and the call returns a negative
            // number below -8 rather than text.
            Assert.True(DataWrapC.DWC_GetFFI2(new StringBuilder(8), 8, 0, 0, 1) < -8);

            DataWrapC.SelectionObj[] runs = { new DataWrapC.SelectionObj(9, 1), new DataWrapC.SelectionObj(2, 50) };
            // SelectionObj sorts by first record, so (2, 50) comes before (9, 1).
            Array.Sort(runs);
            Assert.Equal(2, runs[0].m_nFirstRec);
        }
    }
}
