/*
 * Checks that CsvExport quotes every cell, doubles embedded quotes, formats numbers with the
 * current culture's list separator and decimal mark, and writes dates with no time zone shift. It
 * also checks that empty rows and empty tables produce no output, and that WriteToStream puts a
 * UTF-8 byte order mark before the same text WriteToText returns. Each culture-dependent assertion
 * runs inside a CultureScope, so the expected strings do not depend on the machine's culture.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace PowerMeasurement.Data.CsvData.Tests
{
    /// <summary>
    /// Tests of writing CSV with <see cref="CsvExport" />.
    /// </summary>
    public class CsvExportTests
    {
        /// <summary>
        /// Builds a table with a string and a numeric column.
        /// </summary>
        private static DataTable BuildTable()
        {
            // The quote inside the first name exercises quote doubling; 2.5 shows the decimal
            // mark, and 3.0 shows that a whole double is written as "3".
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Value", typeof(double));
            table.Rows.Add("a\"b", 2.5);
            table.Rows.Add("c", 3.0);
            return table;
        }

        [Fact]
        public void WriteRow_WritesQuotedCellsAndSkipsEmptyRows()
        {
            // An empty file name is rejected with the same ArgumentNullException as null.
            Assert.Throws<ArgumentNullException>(() => new CsvExport(null));
            Assert.Throws<ArgumentNullException>(() => new CsvExport(string.Empty));

            string fileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Saved so the finally block can restore the zone for later tests.
            string previousZone = Environment.GetEnvironmentVariable("TZ");
            try
            {
                // Away from UTC, so that a time shift of Unspecified values would show.
                Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
                // Drops the cached local zone so the TZ value just set takes effect.
                TimeZoneInfo.ClearCachedData();
                // The invariant culture fixes "," as separator and "." as decimal mark.
                using (new CultureScope(string.Empty))
                {
                    using (var export = new CsvExport(fileName))
                    {
                        // The null cell must come out as an empty quoted cell.
                        export.WriteRow(new object[] { "a\"b", 2.5, true, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Local), new DateTime(2024, 1, 2, 3, 4, 5), 638400000000000001L, null });
                        // Neither a null row nor an empty array may add a line; the expected text
                        // below has exactly one line.
                        export.WriteRow(null);
                        export.WriteRow(new object[0]);
                    }
                }

                // Both DateTimes give the same text, so neither the Local nor the Unspecified
                // value is converted, and the long keeps all 18 digits.
                Assert.Equal("\"a\"\"b\",\"2.5\",\"True\",\"2024-01-02 03:04:05\",\"2024-01-02 03:04:05\",\"638400000000000001\",\"\"" + Environment.NewLine, File.ReadAllText(fileName));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", previousZone);
                TimeZoneInfo.ClearCachedData();
                File.Delete(fileName);
            }
        }

        [Fact]
        public void WriteToText_WritesHeaderAndRows_OrNullWhenNothingToWrite()
        {
            using (new CultureScope(string.Empty))
            {
                // The header line comes from the column names, followed by one line per row.
                string expected = "\"Name\",\"Value\"" + Environment.NewLine
                    + "\"a\"\"b\",\"2.5\"" + Environment.NewLine
                    + "\"c\",\"3\"" + Environment.NewLine;
                Assert.Equal(expected, CsvExport.WriteToText(BuildTable()).ToString());
            }

            var noRows = new DataTable();
            noRows.Columns.Add("Name");
            // Null is returned for a null table, a table without columns, and a table with columns
            // but no rows.
            Assert.Null(CsvExport.WriteToText(null));
            Assert.Null(CsvExport.WriteToText(new DataTable()));
            Assert.Null(CsvExport.WriteToText(noRows));
        }

        [Fact]
        public void WriteToText_UsesSeparatorAndDecimalMarkOfCommaDecimalCulture()
        {
            // In de-DE the separator becomes ";" and 2.5 is written "2,5".
            using (new CultureScope("de-DE"))
            {
                string expected = "\"Name\";\"Value\"" + Environment.NewLine
                    + "\"a\"\"b\";\"2,5\"" + Environment.NewLine
                    + "\"c\";\"3\"" + Environment.NewLine;
                Assert.Equal(expected, CsvExport.WriteToText(BuildTable()).ToString());
            }
        }

        [Fact]
        public void WriteToStream_WritesByteOrderMarkAndRewindsOpenStream()
        {
            using (new CultureScope(string.Empty))
            using (var stream = new MemoryStream())
            {
                CsvExport.WriteToStream(stream, BuildTable());

                Assert.True(stream.CanRead);
                // The stream stays open and is rewound to 0, so a caller can read it straight
                // away.
                Assert.Equal(0, stream.Position);
                byte[] bytes = stream.ToArray();
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
                // After the three mark bytes, the content equals WriteToText's output.
                Assert.Equal(CsvExport.WriteToText(BuildTable()).ToString(), Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
            }
        }
    }
}
