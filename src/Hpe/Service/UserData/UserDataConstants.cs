namespace Google.Hpe.Service.UserData;

/// <summary>
/// Constants related to the user data partition.
/// </summary>
public static class UserDataConstants
{
    /// <summary>
    /// The default user data image size in gigabytes.
    /// </summary>
    public const long DefaultUserDataImageSizeGb = 512;

    /// <summary>
    /// Bytes per GB.
    /// </summary>
    public const long BytesPerGb = 1024L * 1024L * 1024L;

    /// <summary>
    /// The default user data image size in bytes.
    /// </summary>
    public const long DefaultUserDataImgSize = DefaultUserDataImageSizeGb * BytesPerGb;
}
