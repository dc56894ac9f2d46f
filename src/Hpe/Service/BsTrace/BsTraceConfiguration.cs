/*
 * Holds the trace process id and the emulator-to-trace pipe name. As struct fields, they default
 * to 0 and null.
 */
namespace Google.Hpe.Service.BsTrace
{
    public struct BsTraceConfiguration
    {
        public int BsTraceProcessId;
        public string EmulatorToBsTracePipeName;
    }
}
