namespace Google.Hpe.Service.Util;

/// <summary>
/// A file extent, given by its next virtual cluster number and logical cluster number.
/// </summary>
internal struct Extent
{
    /// <summary>
    /// The next virtual cluster number.
    /// </summary>
    public LargeInteger NextVcn;

    /// <summary>
    /// The logical cluster number.
    /// </summary>
    public LargeInteger Lcn;
}
