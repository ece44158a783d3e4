/*
 * Checks that CsvImport reads quoted rows back, undoing quote doubling, and reports EndOfData
 * after the last row. BuildDataTableFromStream either builds string columns from the header line
 * or fills a given table by matching header names. Rows whose cells are all empty are skipped. A
 * final test writes a table with CsvExport and reads it back through both paths to show the text
 * survives a round trip.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace PowerMeasurement.Data.CsvData.Tests
{
    /// <summary>
    /// Tests of reading CSV with <see cref="CsvImport" />.
    /// </summary>
    public class CsvImportTests
    {
        /// <summary>
        /// Wraps CSV text in a stream.
        /// </summary>
        private static Stream ToStream(string text)
        {
            // The bytes carry no byte order mark, and the stream starts at position 0.
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void ReadRow_ReadsFileBackUntilEndOfData()
        {
            Assert.Throws<ArgumentNullException>(() => new CsvImport(null));
            Assert.Throws<ArgumentNullException>(() => new CsvImport(string.Empty));

            string fileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                // In the third line the second cell is one unmatched quote, which is read back as
                // a single quote character.
                File.WriteAllText(fileName, "\"a\"\"b\",\"1\"\n\"c\",\"\"\n\"d\",\"\n");
                using (new CultureScope(string.Empty))
                using (var import = new CsvImport(fileName))
                {
                    // The doubled quote inside the first cell is read back as one.
                    Assert.Equal(new[] { "a\"b", "1" }, import.ReadRow());
                    Assert.False(import.EndOfData);
                    Assert.Equal(new[] { "c", "" }, import.ReadRow());
                    Assert.Equal(new[] { "d", "\"" }, import.ReadRow());
                    // EndOfData turns true only after the last line has been read.
                    Assert.True(import.EndOfData);
                }
            }
            finally
            {
                File.Delete(fileName);
            }
        }

        [Fact]
        public void BuildDataTableFromStream_CreatesStringColumnsAndSkipsEmptyLines()
        {
            using (new CultureScope(string.Empty))
            {
                // The row of empty quoted cells and the blank line are both skipped, which leaves
                // two data rows.
                DataTable table = CsvImport.BuildDataTableFromStream(ToStream("\"Name\",\"Value\"\n\"x\",\"1\"\n\"\",\"\"\n\n\"y\",\"2\"\n"));

                Assert.Equal(new[] { "Name", "Value" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
                // Columns are created as strings even when every value is numeric.
                Assert.Equal(typeof(string), table.Columns[1].DataType);
                Assert.Equal(2, table.Rows.Count);
                Assert.Equal(new object[] { "x", "1" }, table.Rows[0].ItemArray);
                Assert.Equal(new object[] { "y", "2" }, table.Rows[1].ItemArray);

                // An empty stream yields a table with no columns.
                Assert.Empty(CsvImport.BuildDataTableFromStream(new MemoryStream()).Columns);
            }
        }

        [Fact]
        public void BuildDataTableFromStream_FillsExistingTableByHeaderName()
        {
            var table = new DataTable();
            // The default of 7 is what an empty Count cell turns into.
            table.Columns.Add("Count", typeof(int)).DefaultValue = 7;
            table.Columns.Add("Name", typeof(string));

            using (new CultureScope(string.Empty))
            {
                // The "Unknown" column is not added, and the extra fourth cell is ignored. The
                // second data row is dropped because its Name and Count cells are empty, even
                // though its Unknown cell holds text.
                CsvImport.BuildDataTableFromStream(ToStream("\"Name\",\"Unknown\",\"Count\"\n\"x\",\"u\",\"3\",\"extra\"\n\"\",\"u\",\"\"\n\"y\",\"u\",\"\"\n"), table);
            }

            Assert.Equal(2, table.Columns.Count);
            Assert.Equal(2, table.Rows.Count);
            // Values follow the table's column order, Count then Name, not the file's, and "3"
            // becomes an int.
            Assert.Equal(new object[] { 3, "x" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { 7, "y" }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void BuildDataTableFromStream_ReadsBackWhatWriteToStreamWrote()
        {
            var table = new DataTable();
            table.Columns.Add("Text", typeof(string));
            table.Columns.Add("Number", typeof(double));
            // The quote in the name checks that header cells are unescaped like data cells.
            table.Columns.Add("Pipe 2\"", typeof(bool));
            table.Rows.Add("say \"hi\"", 2.5, true);
            table.Rows.Add(" padded ", 10.0, false);
            // Commas and a line break inside a quoted cell must not split the cell or the row.
            table.Rows.Add("a,b" + Environment.NewLine + "c,", 1.0, true);

            using (new CultureScope(string.Empty))
            using (var stream = new MemoryStream())
            using (var typedStream = new MemoryStream())
            {
                CsvExport.WriteToStream(stream, table);
                // Reading the same stream without seeking works because WriteToStream leaves it at
                // position 0.
                DataTable read = CsvImport.BuildDataTableFromStream(stream);

                Assert.Equal("Pipe 2\"", read.Columns[2].ColumnName);
                // Without a target table every value comes back as text: 10.0 becomes "10" and
                // true becomes "True".
                Assert.Equal(new object[] { "say \"hi\"", "2.5", "True" }, read.Rows[0].ItemArray);
                Assert.Equal(new object[] { " padded ", "10", "False" }, read.Rows[1].ItemArray);
                Assert.Equal(new object[] { "a,b" + Environment.NewLine + "c,", "1", "True" }, read.Rows[2].ItemArray);

                // Clone copies only the schema, so the target has double and bool columns and no
                // rows.
                DataTable typed = table.Clone();
                CsvExport.WriteToStream(typedStream, table);
                CsvImport.BuildDataTableFromStream(typedStream, typed);
                // With typed columns, the multi-line string, the double 1 and the bool true all
                // come back equal to the originals.
                Assert.Equal(table.Rows[2].ItemArray, typed.Rows[2].ItemArray);
            }
        }
    }
}
