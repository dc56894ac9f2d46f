using Google.Hpe.Utils;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Defines the vendor cab factory.
/// </summary>
public interface IVendorCabFactory
{
    /// <summary>
    /// Creates a new vendor cab extractor.
    /// </summary>
    public IVendorCab Create(string sourceCabFile, IJobObject jobObject);
}
