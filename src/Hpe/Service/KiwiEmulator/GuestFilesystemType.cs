namespace Google.Hpe.Service.KiwiEmulator
{
    /// <summary>
    /// The filesystem the guest's userdata disk is formatted with.
    /// </summary>
    public enum GuestFilesystemType
    {
        Unspecified = 0,
        GuestFilesystemExt4 = 1,
        GuestFilesystemF2fs = 2,
    }
}
