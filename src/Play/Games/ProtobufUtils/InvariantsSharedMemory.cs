using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Google.Protobuf;

namespace Google.Play.Games.ProtobufUtils;

/// <summary>
/// Unnamed shared memory holding one serialized proto message. Its handle is inheritable, so a
/// child process started afterwards can open the same memory from the handle value and size that
/// are passed to it on the command line.
/// </summary>
public sealed class InvariantsSharedMemory : IDisposable
{
    private readonly MemoryMappedFile _memory;
    private readonly int _size;

    private InvariantsSharedMemory(MemoryMappedFile memory, int size)
    {
        _memory = memory;
        _size = size;
    }

    /// <summary>
    /// Copies the serialized message into new shared memory of exactly its size.
    /// </summary>
    public static InvariantsSharedMemory CreateFromProto(IMessage message)
    {
        var bytes = message.ToByteArray();
        // A mapping can't be empty, so an empty message still takes one byte; the size reported
        // stays the message's own.
        var memory = MemoryMappedFile.CreateNew(null, Math.Max(bytes.Length, 1), MemoryMappedFileAccess.ReadWrite,
            MemoryMappedFileOptions.None, HandleInheritability.Inheritable);
        try
        {
            using var stream = memory.CreateViewStream(0, bytes.Length == 0 ? 1 : bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
        catch
        {
            memory.Dispose();
            throw;
        }

        return new InvariantsSharedMemory(memory, bytes.Length);
    }

    /// <summary>The OS handle of the mapping, valid until this object is disposed.</summary>
    public nint GetHandle() => _memory.SafeMemoryMappedFileHandle.DangerousGetHandle();

    /// <summary>The number of bytes of the serialized message.</summary>
    public int GetSize() => _size;

    public void Dispose() => _memory.Dispose();
}
