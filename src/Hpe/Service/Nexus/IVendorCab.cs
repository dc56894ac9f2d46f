using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Service.Nexus;

/// <summary>
/// Defines the vendor cab extractor and verifier.
/// </summary>
public interface IVendorCab
{
    /// <summary>
    /// Verifies and optionally extracts the vendor's ODM cab.
    /// After extraction, the PE certificate embedded in the .dll will be verified.
    /// No extraction will be performed if any verification fails.
    /// </summary>
    /// <param name="requireSigned">
    /// Whether the PE certificate should be verified.
    /// This is mostly to support testing.
    /// </param>
    public Task<bool> VerifyAndExtractOdmAsync(string destinationPath,
        CancellationToken cancellationToken,
        bool requireSigned = true);
}
