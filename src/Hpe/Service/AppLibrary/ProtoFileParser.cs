using Google.Protobuf;
using Google.Hpe.Shared.V1;
using Google.Hpe.Utils;

namespace Google.Hpe.Service.AppLibrary
{
  public class ProtoFileParser<T> : IProtoFileParser<T>
    where T : IMessage<T>
  {
    private readonly MessageParser<T> _protoMessageParser;

    public ProtoFileParser(MessageParser<T> protoMessageParser)
    {
      _protoMessageParser = Require.NotNull(protoMessageParser);
    }

    /// <summary>
    /// Parses Protobuf file into specified type T instance.
    /// </summary>
    /// <param name="filePath">full path + file name for file to be parsed</param>
    /// <typeparam name="T">Data type for Protobuf being parsed i.e. PackageConfig or InstallerDownloadConfig</typeparam>
    public T ReadProtoFile(string filePath)
    {
      // Reads without locking the file, so a file that another process has open can still be
      // parsed. Parse errors propagate to the caller.
      var data = FileUtil.ReadAllBytesWithoutLocking(filePath);
      return _protoMessageParser.ParseFrom(data);
    }
  }
}
