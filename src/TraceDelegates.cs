/*
 * Callback types for reporting trace errors and consuming protocol messages, decoded or as raw
 * bytes.
 */
using Calbevex.EDL.Trace;

namespace Calbevex.EDL.TraceService
{
    public delegate void TraceErrorProcessor(string error);

    public delegate bool TraceProtocolMessageConsumer(TelviniaTraceMessage msg, TelviniaTraceProtocolConnection conn);

    public delegate bool TraceProtocolByteConsumer(byte[] msg);
}
