using System.Runtime.InteropServices;

namespace FIVE.VelveRia;

internal static partial class JpegXrDecoder
{
    private const string VersionExport = "five_jxr_api_version";
    private const string DecodeExport = "five_jxr_decode";

    /// <summary>
    /// The decode entry point of a loaded library, or 0 and the reason when it lacks the exports
    /// or speaks another API version.
    /// </summary>
    private static unsafe (nint symbols, string? error) Exports(nint handle, string name)
    {
        if (!NativeLibrary.TryGetExport(handle, VersionExport, out var version) ||
            !NativeLibrary.TryGetExport(handle, DecodeExport, out var decode))
            return (0, $"{name} lacks the {VersionExport}/{DecodeExport} exports");
        int api = ((delegate* unmanaged[Cdecl]<int>)version)();
        return api == ExpectedApiVersion
            ? (decode, null)
            : (0, $"{name} has decoder API {api}, this copy of Five needs {ExpectedApiVersion}");
    }

    /// <summary>
    /// Decodes one JPEG XR block into width x height gray pixels of bytesPerPixel bytes each.
    /// </summary>
    public static unsafe byte[] Decode(byte[] data, int width, int height, int bytesPerPixel, string fileName)
    {
        if (!IsAvailable)
            throw new InvalidDataException($"{fileName} holds JPEG XR compressed images, but {MissingLibraryText}.");
        var pixels = new byte[checked(width * height * bytesPerPixel)];
        int result;
        fixed (byte* source = data)
        fixed (byte* target = pixels)
            result = ((delegate* unmanaged[Cdecl]<byte*, int, byte*, int, int, int, int>)Library.Value.handle)(
                source, data.Length, target, width, height, bytesPerPixel);
        if (result < 0)
            throw new InvalidDataException($"{fileName}: a JPEG XR block could not be decoded: {Describe(result, width, height, bytesPerPixel)}.");
        return pixels;
    }
}
