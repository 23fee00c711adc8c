/*
 * Holds a mutable record of the context of a failed procedure. It captures its creator's stack
 * trace at construction. GetDescription builds multi-line text from only the fields that are set.
 * The Prepend and Change methods modify this same instance and return it, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Obtarel.Collections;

namespace Obtarel.Async
{
    public class ProcedureError
    {
        private readonly string _stackTrace;

        public ProcedureError()
        {            
            // Skipping one frame leaves out this constructor, so the trace starts at the code that
            // created the error. The true argument requests file and line information where it is
            // available.
            _stackTrace = new StackTrace(1, true).ToString();
        }

        public string ShortMessage { get; set; }
        public Exception Exception { get; set; }
        public string StackTrace
        {
            get { return _stackTrace; }
        }
        public string ParserName { get; set; }
        public string ProcedureName { get; set; }
        public string PortInfo { get; set; }
        public object DeviceInfo { get; set; }
        public IStateInfo LastState { get; set; }
        public byte[] PartialBuffer { get; set; }

        public override string ToString()
        {
            return GetDescription();
        }

        public ProcedureError PrependProcedureName(string prefix)
        {
            // A null name yields a trailing slash. For example, prefix "Upload" gives "Upload/" on
            // null and "Upload/Read" on "Read". PrependMessage behaves the same way.
            ProcedureName = prefix + "/" + ProcedureName;
            return this;
        }

        public ProcedureError ChangeStateInfo(IStateInfo state)
        {
            LastState = state;
            return this;
        }

        public ProcedureError PrependMessage(string message)
        {
            ShortMessage = message + "/" + ShortMessage;
            return this;
        }
                
        public string GetDescription()
        {
            var sb = new StringBuilder();

            AppendIfNotNull(sb, "Message", ShortMessage);
            AppendIfNotNull(sb, "Procedure", ProcedureName);
            AppendIfNotNull(sb, "Parser", ParserName);
            AppendIfNotNull(sb, "Last state", LastState);
            AppendIfNotNull(sb, "Device info", DeviceInfo);
            AppendIfNotNull(sb, "Comm port", PortInfo);
            AppendIfNotNull(sb, "Buffer (partial context)", PartialBuffer, 
                b => b.AsIndexable().ToHexString());


            // This blank line is always written, so the description of a fresh instance is only a
            // line break. ProcedureResult.ToString trims the text to detect that case.
            sb.AppendLine();

            AppendIfNotNull(sb, "Exception message", Exception, e => e.Message);
            // Writes the exception's full ToString after its message line.
            AppendIfNotNull(sb, "Exception details", Exception);
            if (Exception != null)
            {
                sb.AppendLine();
            }
            
            // Don't add stacktrace when nothing is specified - this error instance doesn't contain valid info about the context
            if (ShortMessage != null || ProcedureName != null || Exception != null)
            {
                AppendIfNotNull(sb, "Stack trace (for this ProcedureError instance)", StackTrace);
            }

            return sb.ToString();
        }

        /// <summary>
        /// For value type arguments, property is never null, so the line is always written.
        /// </summary>
        private void AppendIfNotNull<T>(StringBuilder sb, string name, T property, Func<T, string> render)
        {
            if (property != null)
            {
                sb.Append(name);
                sb.Append(": ");
                sb.AppendLine(render(property));
            } 
        }

        private void AppendIfNotNull<T>(StringBuilder sb, string name, T property)
        {
            AppendIfNotNull(sb, name, property, p => p.ToString());
        }
    }
}
