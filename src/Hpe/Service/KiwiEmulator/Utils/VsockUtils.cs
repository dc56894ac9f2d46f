/*
 * Builds vsock pipe names from a guid and a port. For port 5000 it yields the guid, then a
 * backslash, then vsock-5000, and the native form prefixes that with the local pipe namespace
 * \\.\pipe\.
 */
using System;

namespace Google.Hpe.Service.KiwiEmulator.Utils
{
    public static class VsockUtils
    {
        public static string GetVsockPipeName(Guid guid, int port)
        {
            return $"{guid}\\vsock-{port}";
        }

        public static string GetNativeVsockPipeName(Guid guid, int port)
        {
            return @"\\.\pipe\" + GetVsockPipeName(guid, port);
        }
    }
}
