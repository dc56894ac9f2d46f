using System;
using Google.Protobuf;

namespace Google.Hpe.Client.V1
{
    /// <summary>
    /// The host's performance characteristics as the client is told them.
    /// </summary>
    public sealed partial class PerformanceCharacteristics
    {
        /// <summary>The characteristics' wire form, base64-encoded, as LocalState carries them.</summary>
        public string GetAsBase64String() => Convert.ToBase64String(this.ToByteArray());
    }
}
