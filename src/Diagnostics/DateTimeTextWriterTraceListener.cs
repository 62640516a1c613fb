/*
 * Trace listener for a file stream or file path that stamps each string passed to Write with the
 * local date and time before the base listener writes it.
 */
namespace MeltaRa.Diagnostics
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public sealed class DateTimeTextWriterTraceListener : TextWriterTraceListener
    {
        public DateTimeTextWriterTraceListener(FileStream stream, string name)
            : base(stream, name)
        {
        }

        /// <summary>
        /// The one-string base constructor treats its argument as a file path to write to.
        /// </summary>
        public DateTimeTextWriterTraceListener(string name)
            : base(name)
        {
        }

        public override sealed void Write(string message)
        {
            // Same stamp format as the console listener, down to seven fractional-second digits.
            message = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffffff ") + message;

            // Invokes the inherited method.
            base.Write(message);
        }
    }
}
