using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;

namespace PowerMeasurement.Data.CsvData
{
    /// <summary>
    /// Writes a file one quoted row at a time. The separator comes from the current culture's
    /// ListSeparator, so a file written under one regional setting may not split correctly under
    /// another.
    /// </summary>
    public sealed class CsvExport : IDisposable
    {
        /// <summary>
        /// The stream writer
        /// </summary>
        private readonly StreamWriter _streamWriter;

        /// <summary>
        /// The field separator
        /// </summary>
        private string fieldSeparator;

        /// <summary>
        /// The _file name
        /// </summary>
        private string _fileName = string.Empty;

        /// <summary>
        /// The cell format string quoted
        /// </summary>
        private static string CellFormatStringQuoted = "\"{0}\"";

        /// <summary>
        /// The date time output full format string
        /// </summary>
        private static string DateTimeOutputFullFormatString = @"yyyy'-'MM'-'dd HH':'mm':'ss";
        /// <summary>
        /// Initializes a new instance of the <see cref="CsvExport" /> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <exception cref="System.ArgumentNullException">fileName;You must specify a file name.</exception>
        public CsvExport(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("fileName", "You must specify a file name.");
            }

            _fileName = fileName;
            _streamWriter = new StreamWriter(_fileName);
            // The separator is captured once here, so later culture changes on the thread do not
            // affect rows written by this instance.
            fieldSeparator = Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator;
        }

        /// <summary>
        /// Writes delimited row.
        /// </summary>
        /// <param name="columns">The columns.</param>
        public void WriteRow(ICollection<object> columns)
        {
            if (columns == null || columns.Count == 0)
            {
                return;
            }

            //build the row data
            StringBuilder sb = new StringBuilder();

            foreach (var column in columns)
            {
                // Every cell is wrapped in quotes, so a separator or line break inside a value
                // stays inside the field. Only string values have their inner quotes doubled, in
                // GetValue.
                sb.AppendFormat(CellFormatStringQuoted, GetValue(column));
                sb.Append(fieldSeparator);
            }

            //remove trailing separator
            sb.Remove(sb.Length - fieldSeparator.Length, fieldSeparator.Length);

            //write row
            _streamWriter.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Finalizes the export file.
        /// </summary>
        public void Dispose()
        {
            if (_streamWriter == null)
            {
                return;
            }
            _streamWriter.Flush();      //flush any remaing data in stream to output
            _streamWriter.Close();      //close the stream
            _streamWriter.Dispose();    //dispose the stream
        }


        /// <summary>
        /// Creates a csv string from the given DataTable
        /// </summary>
        /// <param name="table">The table.</param>
        public static StringBuilder WriteToText(DataTable table)
        {
            // The method returns null rather than an empty builder when there is nothing to write,
            // so callers must check for null.
            if (table == null || table.Rows.Count == 0 || table.Columns.Count == 0) return null;
            StringBuilder csvResult = new StringBuilder();
            try
            {

                //the values will be separated using the Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator string
                //because ListSeparator will be tuned according to the regional parameters
                string separator = Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator;

                //add the column headers to the csv
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // The header uses Caption, not ColumnName. A reader that matches columns by
                    // name only finds them when the two are equal.
                    csvResult.AppendFormat(CellFormatStringQuoted, cleanOutputValue(table.Columns[i].Caption));
                    csvResult.Append(separator);
                }

                //remove trailing separator
                csvResult.Remove(csvResult.Length - separator.Length, separator.Length);

                csvResult.AppendLine();

                //iterate rows
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    StringBuilder row = GetCsvFromRow(table.Rows[i]);
                    if (row != null && row.Length > 0)
                    {
                        csvResult.Append(row);
                        csvResult.AppendLine();
                    }
                }
            }
            catch (Exception er)
            {
                // On failure, the text produced so far is returned with the exception message
                // between marker lines, instead of the exception being thrown.
                csvResult.AppendLine();
                csvResult.AppendLine("!!!!!!!!!!!!!!!!!!!!!!!");
                csvResult.Append(er.Message);
                csvResult.AppendLine();
                csvResult.AppendLine("!!!!!!!!!!!!!!!!!!!!!!!");
            }
            return csvResult;
        }

        /// <summary>
        /// Returns the csv from row.
        /// </summary>
        /// <param name="rowData">The row data.</param>
        /// <returns>
        /// string
        /// </returns>
        private static StringBuilder GetCsvFromRow(DataRow rowData)
        {
            // Get the current list separator from the system configuration
            string fieldSeparator = Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator;
            StringBuilder sb = new StringBuilder();

            //load rows
            for (int i = 0; i < rowData.ItemArray.Length; i++)
            {
                sb.AppendFormat(CellFormatStringQuoted, GetValue(rowData[i]));
                // The separator is added only between cells, so no trailing one needs removing
                // here.
                if (i != rowData.ItemArray.Length - 1)
                {
                    sb.Append(fieldSeparator);
                }
            }
            return sb;
        }

        /// <summary>
        /// Gets the output value.
        /// </summary>
        /// <param name="cellValue">The cell value.</param>
        /// <returns>
        /// string
        /// </returns>
        private static string GetValue(object cellValue)
        {
            string output;

            if (cellValue == null)
            {
                output = string.Empty;
            }
            //date time value, return local date and time
            else if (cellValue is DateTime)
            {
                var dateCellValue = (DateTime)cellValue;
                // A DateTime of Local or Unspecified kind is left as is, while the Utc kind is
                // converted to local time. The quoted format keeps '-' and ':' fixed, whatever the
                // culture's date separators are.
                output = (dateCellValue.Kind == DateTimeKind.Utc ? dateCellValue.ToLocalTime() : dateCellValue).ToString(DateTimeOutputFullFormatString);

            }
            //a numeric value, return as a number
            else if (isNumber(cellValue))
            {
                // A number is formatted in its own type with the current culture, so the decimal
                // mark may be a comma. A bool passes isNumber and becomes True or False here, which
                // a Boolean column reads back. For example, 2.5 gives "2,5" under a comma-decimal
                // culture.
                output = Convert.ToString(cellValue);
            }
            //everything else is considered string
            else
            {
                // Doubling quotes makes a"b come out as "a""b" once the cell quotes are added,
                // which CsvImport reads back as a"b.
                output = cleanOutputValue(cellValue.ToString());
            }

            return output;
        }

        /// <summary>
        /// Writes to stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="table">The table.</param>
        public static void WriteToStream(Stream stream, DataTable table)
        {
            if (stream == null) return;

            StringBuilder csvData = WriteToText(table);

            if (csvData == null) return;

            //data encoding
            StreamWriter writer = new StreamWriter(stream);
            UTF8Encoding encoding = new UTF8Encoding(true);
            // The UTF-8 preamble is written as characters ahead of the data, so the byte order
            // mark lands at the start of the stream.
            writer.Write(Encoding.UTF8.GetChars(encoding.GetPreamble()));
            writer.Write(csvData.ToString());
            // The writer is flushed but not disposed, which keeps the caller's stream open.
            // Position is then rewound so the caller can read from the start.
            writer.Flush();
            stream.Position = 0;
        }

        /// <summary>
        /// Determines whether the specified value object is number.
        /// </summary>
        /// <param name="value">The value object.</param>
        /// <returns>
        ///   <c>true</c> if the specified value object is number; otherwise, <c>false</c>.
        /// </returns>
        internal static bool isNumber(object value)
        {
            // Only built-in numeric types and bool count as numbers. Values of other types fall
            // through to ToString.
            if (value is float || value is double || value is decimal
                || value is int || value is sbyte || value is byte || value is short || value is ushort || value is uint || value is long || value is ulong)
            {
                return true;
            }
            if (value is bool)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cleans the output value.
        /// </summary>
        /// <param name="value">Value.</param>
        private static string cleanOutputValue(string value)
        {
            return value.Replace("\"", "\"\"");
        }
    }
}
