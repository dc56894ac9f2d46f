using System;

namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// An event of the emulator's system that carries <see cref="Data"/>.
/// </summary>
public class SystemEventArgs<T> : EventArgs
{
    public T Data { get; init; } = default!;
}
