/*
 * Console trace listener that prefixes each string passed to Write with the local date and time
 * before the base listener writes it.
 */
namespace MeltaRa.Diagnostics
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public sealed class DateTimeConsoleTraceListener : TextWriterTraceListener
    {
        public DateTimeConsoleTraceListener(TextWriter writer,
            string name) : base(writer, name)
        {
        }

        public override sealed void Write(string message)
        {
            // Local time, day-month-year, seven fractional-second digits, then a space to separate
            // stamp from message.
            message = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffffff ") + message;
            base.Write(message);
        }
    }
}
