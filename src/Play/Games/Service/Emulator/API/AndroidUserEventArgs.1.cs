namespace Google.Play.Games.Service.Emulator.API;

/// <summary>
/// An event raised for an Android user that carries <see cref="Data"/>.
/// </summary>
public class AndroidUserEventArgs<T> : AndroidUserEventArgs
{
    public T Data { get; init; } = default!;
}
