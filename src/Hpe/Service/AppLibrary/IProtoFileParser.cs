using Google.Hpe.Shared.V1;
using Google.Play.Games.Service.PcGameLibrary.Api;

namespace Google.Hpe.Service.AppLibrary {
  /// <summary>
  /// Reads from a .proto file and returns a constructed object based on the proto file.
  /// </summary>
  public interface IProtoFileParser<T> {
    /// <summary>
    /// Reads a .proto file from the given path.
    /// </summary>
    /// <param name="path">Path of the file.</param>
    /// <returns>Constructed object based on the reading</returns>
    T ReadProtoFile(string path);
  }
}
