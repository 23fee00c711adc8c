/*
 * Defines an exception whose constructors only forward the message and inner cause to
 * System.Exception.
 */
namespace Obtarel.Pmu.Analysis.Prony
{
    using System;

    public class MatlabException : Exception
    {
        public MatlabException() { }

        public MatlabException(string msg) : base(msg) { }

        public MatlabException(string msg, Exception inner) : base(msg, inner) { }
    }
}
