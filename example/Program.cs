using System;
using System.Data;
using System.IO;

namespace PowerMeasurement.Data.CsvData.Example
{
    /// <summary>
    /// Loads a CSV file into a DataTable, writes the table to another CSV file and prints that
    /// file back row by row.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example.
        /// </summary>
        /// <param name="args">The input and the output file names.</param>
        /// <returns>0 on success; 1 when the two file names are not given.</returns>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- IN.csv OUT.csv");
                return 1;
            }

            DataTable table;
            using (FileStream input = File.OpenRead(args[0]))
            {
                table = CsvImport.BuildDataTableFromStream(input);
            }

            using (FileStream output = File.Create(args[1]))
            {
                CsvExport.WriteToStream(output, table);
            }

            using (var import = new CsvImport(args[1]))
            {
                while (!import.EndOfData)
                {
                    Console.WriteLine(string.Join(" | ", import.ReadRow()));
                }
            }
            return 0;
        }
    }
}
