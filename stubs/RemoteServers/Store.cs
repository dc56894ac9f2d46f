// Part of the remote servers' stand-in (see Program.cs): the folder that keeps what is uploaded to it, and the crash
// and trace upload endpoint.
using System.IO.Compression;

namespace Google.Hpe.Stubs.RemoteServers;

/// <summary>Keeps uploads as files: feedback under feedback/(account or anonymous)/, crash and trace reports under crash-reports/.</summary>
public sealed class Store
{
    private readonly string _folder;

    public Store(string folder) => _folder = folder;

    /// <summary>Writes <paramref name="bytes"/> as a new file of <paramref name="kind"/> and returns its id.</summary>
    public string Keep(string kind, string extension, byte[] bytes)
    {
        var id = Guid.NewGuid().ToString("N");
        var folder = Directory.CreateDirectory(Path.Combine(_folder, kind)).FullName;
        File.WriteAllBytes(Path.Combine(folder, id + extension), bytes);
        return id;
    }

    /// <summary>
    /// Keeps a posted report (a multipart form, gzip-compressed when the request says so) with its content type on the
    /// first line, and answers its report id as plain text, which the uploader logs.
    /// </summary>
    public async Task<IResult> KeepCrashReportAsync(HttpRequest request)
    {
        if (!request.ContentType?.StartsWith("multipart/form-data", StringComparison.Ordinal) ?? true)
        {
            return Results.BadRequest("expected a multipart form");
        }
        Stream body = request.Body;
        if (request.Headers.ContentEncoding.Contains("gzip"))
        {
            body = new GZipStream(body, CompressionMode.Decompress);
        }
        using var report = new MemoryStream();
        await report.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"Content-Type: {request.ContentType}\r\n\r\n"));
        await body.CopyToAsync(report);
        return Results.Text(Keep("crash-reports", ".multipart", report.ToArray()));
    }
}
