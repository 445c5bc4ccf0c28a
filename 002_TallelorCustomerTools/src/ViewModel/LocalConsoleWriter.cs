/*
 * A TextWriter that reports Write(string) calls through WriteEvent and WriteLine calls through
 * WriteLineEvent. The base TextWriter stores no text, so the events are the only output.
 */
using System;
using System.IO;
using System.Text;

namespace Tallelor.CustomerTools.ViewModel
{ 
    public class LocalConsoleWriterEventArgs : EventArgs
    {
        public string? Value { get; private set; }
        public bool IsWriteLine { get; private set; }

        public LocalConsoleWriterEventArgs(string value, bool isWriteLine)
        {
            Value = value;
            IsWriteLine = isWriteLine;
        }
    }

    public class LocalConsoleWriter : TextWriter
    {
        private bool isWriteLine = false;
        public override Encoding Encoding { get { return Encoding.UTF8; } }

        public override void Write(string? value)
        {
            // Suppressed while WriteLine(string) runs, in case the base WriteLine routes through
            // Write(string), so a line is not reported twice.
            if (WriteEvent is not null && !isWriteLine)
                WriteEvent.Invoke(this, new LocalConsoleWriterEventArgs(value, false));

            base.Write(value);
        }

        public override void WriteLine()
        {
            if (WriteLineEvent is not null)
                WriteLineEvent.Invoke(this, new LocalConsoleWriterEventArgs("", true));

            base.WriteLine();
        }

        public override void WriteLine(string? value)
        {
            // The flag is set for the duration of the base call and cleared after it.
            isWriteLine = true;
            if (WriteLineEvent is not null)
                WriteLineEvent.Invoke(this, new LocalConsoleWriterEventArgs(value, true));

            base.WriteLine(value);
            isWriteLine = false;
        }

        public event EventHandler<LocalConsoleWriterEventArgs>? WriteEvent;
        public event EventHandler<LocalConsoleWriterEventArgs>? WriteLineEvent;
    }
}
