/*
 * Holds per-plate acquisition metadata as settable properties: ordered time points, wells and
 * fields, active wavelengths, plate extents, and frozen lookup tables from well and wavelength
 * names to indices and from four-integer keys to images.
 */
using FIVE.Geometry;
using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace FIVE.VelveRia
{
    public class CollectionData
    {
        /// <summary>
        /// Only the path is set here; every other property stays null, false or zero until a caller
        /// assigns it.
        /// </summary>
        public CollectionData(string path)
        {
            FullPath = path;
        }
        public string PlateId { get; set; }
        public bool IsTimeSeries { get; set; }

        public double PixelWidth_Um { get; set; }
        public byte[] OrderedTimePoints { get; set; }
        public ushort[] OrderedWells { get; set; }
        public ushort[] OrderedFOVs { get; set; }
        public bool[,] Row_Column { get; set; }

        public WaveLength[] ActiveWaveLengths { get; set; }
        public FovId MaxFOV { get; set; }
        public FovId MinFOV { get; set; }
        public float PlateX_um { get; set; }
        public float PlateY_um { get; set; }
        public FrozenDictionary<string, int> WellsToIndices { get; set; }
        public FrozenDictionary<string, int> WaveLengthNameToIndices { get; set; }
        public FrozenDictionary<(int, int, int, int), Non_XDCE_Image> ImageLookup { get; set; }

        public string FullPath { get; set; }
    }
}
