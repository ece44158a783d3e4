using System;
using System.Globalization;
using System.Threading;

namespace PowerMeasurement.Data.CsvData.Tests
{
    /// <summary>
    /// Sets the thread's culture for one test and puts the previous one back when disposed.
    /// </summary>
    internal sealed class CultureScope : IDisposable
    {
        /// <summary>
        /// The culture in force before this scope
        /// </summary>
        private readonly CultureInfo _previousCulture = Thread.CurrentThread.CurrentCulture;

        /// <summary>
        /// Initializes a new instance of the <see cref="CultureScope" /> class.
        /// </summary>
        /// <param name="cultureName">Name of the culture; empty for the invariant culture.</param>
        public CultureScope(string cultureName)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(cultureName);
        }

        /// <summary>
        /// Restores the previous culture.
        /// </summary>
        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = _previousCulture;
        }
    }
}
