/*
 * Exception raised for pipeline registration and lookup errors; it carries only a message.
 */
using System;

namespace Riverheim.Pipeline
{
    internal class PipelineError : Exception
    {
        public PipelineError(string msg)
            : base(msg)
        {
        }
    }
}
