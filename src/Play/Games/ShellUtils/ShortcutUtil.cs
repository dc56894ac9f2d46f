using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Google.Play.Games.ShellUtils;

/// <summary>
/// The <see cref="IShortcutUtil"/> of the program. Shortcuts are written through the Windows
/// Shell's shell link object (<see cref="IShellLinkW"/> and IPersistFile); icons are PNG images in
/// an .ico file, decoded and scaled with WPF's imaging.
/// </summary>
public sealed class ShortcutUtil : IShortcutUtil
{
    /// <summary>The largest icon size Windows shows, in pixels.</summary>
    private const int MaxIconSize = 256;

    public Task CreateShortcutAsync(ShortcutDetails details) => Task.Run(() =>
    {
        object link = new ShellLink();
        try
        {
            var shellLink = (IShellLinkW)link;
            shellLink.SetPath(details.Target.Value ?? "");
            if (details.Description is not null)
            {
                shellLink.SetDescription(details.Description);
            }

            if (!string.IsNullOrEmpty(details.IconPathName.Value))
            {
                shellLink.SetIconLocation(details.IconPathName.Value, details.IconIndex);
            }

            ((IPersistFile)link).Save(details.PathName.Value, true);
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException)
        {
            throw new ShortcutException(ResultOf(e.HResult), $"Could not write the shortcut {details.PathName}", e);
        }
        finally
        {
            Marshal.ReleaseComObject(link);
        }
    });

    public Task CreateIconFromImageAsync(string imageFilePath, string iconFilePath) => Task.Run(() =>
    {
        try
        {
            var (png, width, height) = EncodeIconImage(imageFilePath);
            File.WriteAllBytes(iconFilePath, WrapPngAsIcon(png, width, height));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new ShortcutException(ResultOf(e.HResult), $"Could not write the icon {iconFilePath}", e);
        }
    });

    /// <summary>What a failure HRESULT of the shell or the file system means for a shortcut.</summary>
    internal static ShortcutResult ResultOf(int hresult) => unchecked((uint)hresult) switch
    {
        0x80070005 or 0x80030005 => ShortcutResult.AccessDenied, // E_ACCESSDENIED, STG_E_ACCESSDENIED
        0x80070002 or 0x80070003 or 0x80030003 => ShortcutResult.PathNotFound, // file/path not found, STG_E_PATHNOTFOUND
        0x800700CE => ShortcutResult.PathTooLong, // ERROR_FILENAME_EXCED_RANGE
        0x80070070 or 0x80030070 => ShortcutResult.DiskFull, // ERROR_DISK_FULL, STG_E_MEDIUMFULL
        _ => ShortcutResult.GenericError,
    };

    /// <summary>
    /// An .ico file holding one image, <paramref name="png"/>, stored as PNG (which Windows reads
    /// in icons since Vista). A side of 256 pixels is written as 0, as the format says.
    /// </summary>
    internal static byte[] WrapPngAsIcon(byte[] png, int width, int height)
    {
        const int headerSize = 6;
        const int entrySize = 16;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)0); // reserved
        writer.Write((ushort)1); // type: icon
        writer.Write((ushort)1); // image count
        writer.Write((byte)(width >= MaxIconSize ? 0 : width));
        writer.Write((byte)(height >= MaxIconSize ? 0 : height));
        writer.Write((byte)0); // no palette
        writer.Write((byte)0); // reserved
        writer.Write((ushort)1); // colour planes
        writer.Write((ushort)32); // bits per pixel
        writer.Write(png.Length);
        writer.Write(headerSize + entrySize);
        writer.Write(png);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>The image as PNG, scaled down to fit <see cref="MaxIconSize"/>, and its size.</summary>
    private static (byte[] Png, int Width, int Height) EncodeIconImage(string imageFilePath)
    {
        BitmapSource image;
        using (var input = File.OpenRead(imageFilePath))
        {
            image = BitmapFrame.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }

        double scale = Math.Min(1.0, (double)MaxIconSize / Math.Max(image.PixelWidth, image.PixelHeight));
        if (scale < 1.0)
        {
            image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        return (output.ToArray(), image.PixelWidth, image.PixelHeight);
    }
}
