using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Google.Hpe.Service.CrashUploader;

/// <summary>
///     Provides an <see cref="HttpContent" /> type that compresses another http content with gzip when sent to a server.
/// </summary>
public class GzipContent : HttpContent
{
    /// <summary>
    /// Compresses the wrapped content while writing; its headers are copied across so the content
    /// type and boundary survive.
    /// </summary>
    private readonly HttpContent _content;

    /// <summary>
    ///     Initializes a new instance of <see cref="GzipContent" />.
    /// </summary>
    /// <param name="content">The http content to compress when sent to the server.</param>
    public GzipContent(HttpContent content)
    {
        foreach (var header in content.Headers)
        {
            Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        Headers.ContentEncoding.Add("gzip");
        _content = content;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        // leaveOpen is true so disposing the gzip stream flushes the gzip trailer but leaves the
        // transport stream open.
        using var gzip = new GZipStream(stream, CompressionMode.Compress, true);
        await _content.CopyToAsync(gzip);
    }

    protected override bool TryComputeLength(out long length)
    {
        // The compressed size is unknown until the body is written, so the body is sent without a
        // precomputed Content-Length.
        length = -1;
        return false;
    }
}
