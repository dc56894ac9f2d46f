using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;

namespace Google.Hpe.Service.Launch;

/// <summary>
/// The access control list of a memory-mapped file (a Windows section object). .NET creates
/// memory-mapped files with the default security only, so the list is applied to the file's handle
/// right after it is created, with <see cref="ApplyTo"/>.
/// </summary>
public sealed class MemoryMappedFileSecurity : ObjectSecurity<MemoryMappedFileRights>
{
    /// <summary>Creates an empty list for a kernel object.</summary>
    public MemoryMappedFileSecurity()
        : base(isContainer: false, ResourceType.KernelObject)
    {
    }

    /// <summary>Writes the access rules of this list to <paramref name="memoryMappedFile"/>.</summary>
    public void ApplyTo(MemoryMappedFile memoryMappedFile)
    {
        Persist(memoryMappedFile.SafeMemoryMappedFileHandle);
    }
}
