/*
 * Reads the first image directory of a classic TIFF into a TiffTagSnapshot. TryRead checks the
 * header and loads every 12-byte directory entry into a tag table for the tag helpers. It then
 * merges their values by priority: the UIC1 tag first, then the parsed XML description, then the
 * plain description text or the resolution tags. A failed read or a handled I/O error leaves the
 * snapshot null and returns false.
 */
namespace FIVE.VelveRia;

internal static partial class TiffTagReader
{
    /// <summary>
    /// Reads the first image directory of a classic TIFF. Pixel size comes from the MetaMorph UIC1
    /// tag, then the MetaData description, then the resolution tags; the stage position and the
    /// other values likewise prefer UIC1. With scanMaxPixel the brightest pixel of an uncompressed
    /// 16-bit image is found. False for a file that is missing or not a readable TIFF.
    /// </summary>
    public static bool TryRead(string path, bool scanMaxPixel, out TiffTagSnapshot snapshot)
    {
        // Set first so every false return leaves the snapshot null.
        snapshot = null;
        try
        {
            // ReadWrite sharing lets the file be read while another process still has it open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = ReadAt(stream, 0, 8);
            // The 8-byte header holds the byte order, the magic number and the offset of the first
            // directory; 'II' means little-endian and 'MM' big-endian.
            if (header is null || !((header[0] == 'I' && header[1] == 'I') || (header[0] == 'M' && header[1] == 'M')))
                return false;
            bool little = header[0] == 'I';
            // 42 marks a classic TIFF, so BigTIFF's 43 is refused.
            if (U16(header, 2, little) != 42) return false;
            uint ifd = U32(header, 4, little);
            var countBytes = ReadAt(stream, ifd, 2);
            if (countBytes is null) return false;
            int count = U16(countBytes, 0, little);
            // Each entry is 12 bytes: tag, type, value count, then a 4-byte value or offset.
            var entries = ReadAt(stream, ifd + 2, count * 12);
            if (entries is null) return false;
            var tags = new Dictionary<ushort, (ushort Type, uint Count, uint Offset, int ValueIndex)>();
            // TryAdd keeps the first entry of a duplicated tag. ValueIndex points at the entry's
            // value field so inline values can be read straight from entries; entry 3 gives index
            // 44.
            for (int i = 0; i < count; i++)
                tags.TryAdd(U16(entries, i * 12, little),
                    (U16(entries, i * 12 + 2, little), U32(entries, i * 12 + 4, little), U32(entries, i * 12 + 8, little), i * 12 + 8));

            int width = ReadIntTag(tags, entries, TagWidth, little);
            int height = ReadIntTag(tags, entries, TagHeight, little);
            double xResolution = ReadRationalTag(stream, tags, TagXResolution, little);
            double yResolution = ReadRationalTag(stream, tags, TagYResolution, little);
            int unit = ReadIntTag(tags, entries, TagResolutionUnit, little);
            string description = ReadAsciiTag(stream, tags, entries, TagDescription);
            var uic = ReadUic1(stream, tags, little);
            var xml = ReadXmlDescription(description);

            // Resolution tags give pixels per inch (2) or per centimetre (3).
            double perUnit = unit == 3 ? 10000 : unit == 2 ? 25400 : 0;
            // With unit 3 and an XResolution of 20000 pixels per centimetre, this gives 10000 /
            // 20000 = 0.5 µm per pixel; any other unit or a zero resolution gives 0.
            double tagWidth = perUnit > 0 && xResolution > 0 ? perUnit / xResolution : 0;
            double tagHeight = perUnit > 0 && yResolution > 0 ? perUnit / yResolution : 0;
            var (textBinX, textBinY) = ParsePair(description, "Binning:");
            // A value of 0 or less counts as missing, so the next source is tried.
            int binX = uic.BinningX > 0 ? uic.BinningX : xml.BinningX > 0 ? xml.BinningX : textBinX;
            int binY = uic.BinningY > 0 ? uic.BinningY : xml.BinningY > 0 ? xml.BinningY : textBinY;
            string illumination = FirstNonEmpty(PlaneText(uic, "_IllumSetting_"), xml.IlluminationSetting);
            string objective = FirstNonEmpty(PlaneText(uic, "_MagSetting_"), xml.ObjectiveName);
            // Exposure prefers the XML value, unlike most other fields, and falls back to the
            // description text when both sources give 0.
            double exposure = xml.ExposureMs > 0 ? xml.ExposureMs : ParseExposure(PlaneText(uic, "Exposure Time"));

            // Stage and focus use ?? so that a real 0 position is kept. A pixel size from the
            // resolution tags is used only when IsPlausiblePixel accepts it. Math.Max stops a
            // missing binning of 0 from zeroing the chip size: 1024 pixels wide at binning 2 gives
            // 2048.
            snapshot = new TiffTagSnapshot
            {
                Width = width,
                Height = height,
                XResolution = xResolution,
                YResolution = yResolution,
                ResolutionUnit = unit,
                PixelWidthUm = uic.PixelWidthUm > 0 ? uic.PixelWidthUm : xml.PixelWidthUm > 0 ? xml.PixelWidthUm : IsPlausiblePixel(tagWidth) ? tagWidth : 0,
                PixelHeightUm = uic.PixelHeightUm > 0 ? uic.PixelHeightUm : xml.PixelHeightUm > 0 ? xml.PixelHeightUm : IsPlausiblePixel(tagHeight) ? tagHeight : 0,
                Description = description,
                DateTimeText = ReadAsciiTag(stream, tags, entries, TagDateTime),
                ChannelName = FirstNonEmpty(xml.ChannelName, FirstNonEmpty(illumination, uic.Name)),
                StageXUm = uic.StageXUm ?? xml.StageXUm,
                StageYUm = uic.StageYUm ?? xml.StageYUm,
                FocusZUm = uic.FocusZUm ?? xml.FocusZUm,
                WavelengthNm = uic.WavelengthNm > 0 ? uic.WavelengthNm : xml.WavelengthNm,
                ExposureMs = exposure > 0 ? exposure : ParseTextExposureMs(description),
                CameraBitDepth = ResolveBitDepth(uic, xml, description),
                MaxPixel = scanMaxPixel ? ScanMaxPixel(stream, tags, entries, little) : 0,
                Magnification = ParseMagnification(objective),
                ObjectiveName = objective,
                BinningX = binX,
                BinningY = binY,
                // The image covers the whole chip, so the chip is the image size times the binning.
                ChipWidth = width * Math.Max(1, binX),
                ChipHeight = height * Math.Max(1, binY),
                TransmittedLightShutterOpen = IsTransmittedShutterOpen(uic),
                IlluminationSetting = illumination,
            };
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException)
        {
            // Only I/O, access and overflow errors become false; any other exception reaches the
            // caller.
            return false;
        }
    }
}
