using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;

namespace PowerMeasurement.Data.CsvData
{
    /// <summary>
    /// Reads comma-separated text back into strings or a DataTable. Rows are split on every
    /// character of the culture's ListSeparator that is not inside quotes, so a quoted field keeps
    /// the separators and line breaks it contains.
    /// </summary>
    public sealed class CsvImport : IDisposable
    {
        /// <summary>
        /// The _file name
        /// </summary>
        private string _fileName;

        /// <summary>
        /// The stream reader
        /// </summary>
        private StreamReader _streamReader;

        /// <summary>
        /// The field separator
        /// </summary>
        private string fieldSeparator;

        /// <summary>
        /// Gets a value indicating whether [end of data].
        /// </summary>
        /// <value><c>true</c> if [end of data]; otherwise, <c>false</c>.</value>
        public bool EndOfData
        {
            // This must be checked before ReadRow, because ReadLine returns null at the end of the
            // stream.
            get { return _streamReader.EndOfStream; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CsvImport" /> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <exception cref="System.ArgumentNullException">fileName;You must specify a file name.</exception>
        public CsvImport(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName", "You must specify a file name.");
            }
            _fileName = fileName;
            fieldSeparator = Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator;
            _streamReader = new StreamReader(_fileName);
        }

        /// <summary>
        /// Reads a delimited row.
        /// </summary>
        /// <returns>An array of <strong>System.String</strong> containing the row values.</returns>
        public string[] ReadRow()
        {
            // Each character of the separator is used as its own split point.
            var row = splitRow(readRecord(_streamReader), fieldSeparator);
            string[] output = new string[row.Length];
            for (int i = 0; i < row.Length; i++)
            {
                output[i] = cleanOutputValue(row[i]);
            }
            return output;
        }

        /// <summary>
        /// Finalizes the import file.
        /// </summary>
        public void Dispose()
        {
            if (_streamReader == null)
            {
                return;
            }
            _streamReader.Close();      //close the stream
            _streamReader.Dispose();    //dispose the stream
        }

        /// <summary>
        /// Reads the CSV from a stream
        /// </summary>
        /// <param name="csvData">The CSV data.</param>
        public static DataTable BuildDataTableFromStream(Stream csvData)
        {
            using (var dataTable = new DataTable())
            {
                dataTable.Locale = Thread.CurrentThread.CurrentCulture;
                BuildDataTableFromStream(csvData, dataTable);
                return dataTable;
            }
        }

        /// <summary>
        /// Reads the CSV stream to a data table.
        /// </summary>
        /// <param name="csvData">The CSV data.</param>
        /// <param name="dataTable">The data table.</param>
        public static void BuildDataTableFromStream(Stream csvData, DataTable dataTable)
        {
            // The stream must support Length, so it has to be seekable. The StreamReader below
            // closes csvData when it is disposed.
            bool haveDefinedColumns = true;
            if (csvData == null || dataTable == null || csvData.Length == 0)
            {
                return;
            }

            // Columns are created from the header line only when the table has none. Otherwise the
            // existing columns are kept.
            if (dataTable.Columns.Count == 0)
            {
                haveDefinedColumns = false;
            }
            //load DataTable from CSV stream
            using (StreamReader streamReader = new StreamReader(csvData))
            {
                //the values will be separated using the Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator string
                //because ListSeparator will be tuned according to the regional parameters
                string separator = Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator;

                // Read first line for headers

                string firstLine = readRecord(streamReader);
                if (String.IsNullOrEmpty(firstLine))
                {
                    return;
                }
                var headers = splitRow(firstLine, separator);
                for (int i = 0; i < headers.Length; i++)
                {
                    headers[i] = cleanOutputValue(headers[i]);
                }

                //load columns
                if (!haveDefinedColumns)
                {
                    for (int i = 0; i < headers.Length; i++)
                    {
                        // All created columns are strings, since no value types are inferred.
                        dataTable.Columns.Add(headers[i], typeof(string));
                    }
                }


                //read to end of stream
                while (!streamReader.EndOfStream)
                {
                    //get row data
                    string rowLine = readRecord(streamReader);

                    //create new row
                    DataRow dataRow = dataTable.NewRow();

                    //split by separator
                    string[] rowData = splitRow(rowLine, separator);
                    bool isRowEmpty = true;

                    //load rows
                    for (int i = 0; i < rowData.Length; i++)
                    {
                        // Cells are placed by matching the header name to an existing column.
                        // Extra cells beyond the header count and headers with no matching column
                        // are ignored.
                        if (i < headers.Length && dataTable.Columns.Contains(headers[i]))
                        {
                            string rowItem = cleanOutputValue(rowData[i]);
                            // Empty cells are not set, so those columns keep the row's default
                            // value.
                            if (!string.IsNullOrEmpty(rowItem))
                            {
                                dataRow[headers[i]] = rowItem;
                                isRowEmpty = false;
                            }
                        }
                    }

                    //add row to table
                    if (!isRowEmpty)
                    {
                        // A line in which every matched cell is empty, including a blank line, is
                        // not added to the table.
                        dataTable.Rows.Add(dataRow);
                    }
                }
            }
        }

        /// <summary>
        /// Cleans the output value.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>
        /// string
        /// </returns>
        private static string cleanOutputValue(string input)
        {
            // Trimming happens before quote stripping, so spaces outside the quotes are removed.
            // For example, ` "a""b" ` becomes a"b.
            string value = input.Trim();
            // Strip Leading and Trailing Quotes
            if (value.Length > 1 && value.StartsWith("\"", StringComparison.InvariantCulture) && value.EndsWith("\"", StringComparison.InvariantCulture))
            {
                value = value.Substring(1, value.Length - 2);
            }
            // Replace double quotes with single quotes
            value = value.Replace("\"\"", "\"");
            return value;
        }

        /// <summary>
        /// Reads one record, joining the next lines while a quoted value holds a line break.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The record, or null at the end of the stream.</returns>
        private static string readRecord(StreamReader reader)
        {
            string record = reader.ReadLine();
            while (record != null && record.Count(c => c == '"') % 2 == 1 && !reader.EndOfStream)
            {
                record += Environment.NewLine + reader.ReadLine();
            }
            return record;
        }

        /// <summary>
        /// Splits a record on each separator character that is not inside quotes.
        /// </summary>
        /// <param name="record">The record.</param>
        /// <param name="separator">The separator.</param>
        /// <returns>The cells, still quoted.</returns>
        private static string[] splitRow(string record, string separator)
        {
            var cells = new List<string>();
            bool inQuotes = false;
            int start = 0;
            for (int i = 0; i < record.Length; i++)
            {
                if (record[i] == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (!inQuotes && separator.IndexOf(record[i]) >= 0)
                {
                    cells.Add(record.Substring(start, i - start));
                    start = i + 1;
                }
            }
            cells.Add(record.Substring(start));
            return cells.ToArray();
        }
    }
}
