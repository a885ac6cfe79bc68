/*
 * Groups XDCE_Image records at a level such as plate, well or field, and builds lookup indices
 * over them lazily. Reading Wells, Rafts, ImageByName or the mask properties runs
 * Refresh_Wells_Rafts, which assigns time-series orders, splits images into child well groups,
 * loads each well's region JSON in parallel and then refreshes rafts. Reading Row_Count, FOV_Min,
 * WellFOV_to_Index and similar runs Check_XDCEImageGroup, which clusters plate X/Y coordinates
 * into grid indices and builds the position, well-field and channel-count indices that GetImage,
 * GetAdjacent and the closest-field queries read. Add raises all three dirty flags, while the
 * Images setter raises only Dirty. The region section reads and writes per-well JSON keyed by well
 * field, plus a timepoint suffix when a well has several timepoints.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CoreImageLoader;
using FIVE;
using FIVE.FOVtoRaftID;
using FIVE.ImageCheck;
using FIVE.Masks;

namespace FIVE.VelveRia
{
  public class XDCE_ImageGroup
  {
    public string FolderPath = "";
    public string FilePath = "";
    /// <summary>
    /// Child groups created here use Level "Wells" with the well label, or "Field" with the
    /// WellField string. NameAtLevel is also the key used for well navigation, calibration loading
    /// and point-list loading.
    /// </summary>
    public string Level = "";
    public string NameAtLevel = "";

    /// <summary>
    /// Both stay -1 until Check_XDCEImageGroup has run over a non-null image list.
    /// </summary>
    private int _Row_Count = -1, _Col_Count = -1;
    protected List<XDCE_Image> _Images;
    protected Dictionary<string, XDCE_ImageGroup> _Wells;
    protected Dictionary<string, XDCE_ImageGroup> _Rafts;
    /// <summary>
    /// The rebuild seeds these with int.MaxValue and int.MinValue, so an empty image list leaves
    /// them at those extremes.
    /// </summary>
    protected int _FOV_Min, _FOV_Max;
    protected ConcurrentDictionary<string, XDCE_ImageGroup> _WellFOV_Dict;
    /// <summary>
    /// Maps each WellField string to every image at that field, with all channels and timepoints
    /// together, in _Images order.
    /// </summary>
    protected Dictionary<string, List<XDCE_Image>> _WellFOV_to_Index;
    /// <summary>
    /// Keys are raw plate coordinates in microns, one per distinct value seen. Values are the
    /// 0-based column (X) or row (Y) index of the cluster each coordinate fell into.
    /// </summary>
    protected SortedList<double, int> _X_to_Index, _Y_to_Index;
    /// <summary>
    /// Key is (column index, row index). Each list holds every channel and timepoint found at that
    /// grid position.
    /// </summary>
    protected Dictionary<Tuple<int, int>, List<XDCE_Image>> _ImageByIndices;
    protected Dictionary<string, XDCE_Image> _ImageByName;
    protected short _Wavelength_Count;

    /// <summary>
    /// Dirty gates the grid and index rebuild, DirtyWells gates the well, name and mask split, and
    /// DirtyRafts gates the per-image raft refresh.
    /// </summary>
    protected bool Dirty = true, DirtyWells = true, DirtyRafts = true;

    private readonly object _calibrationLoadLock = new();

    /// <summary>
    /// Clustering tolerance in microns, reset to a quarter of the first image's width on every grid
    /// rebuild.
    /// </summary>
    private double XY_Basket_Threshold;
    private bool _CheckedForCalSettings = false;

    /// <summary>
    /// Set once a point-list load has been attempted, so a missing list is not searched for again
    /// on later reads.
    /// </summary>
    private bool _CheckForPointsList = false;

    private ImageCheck_PointList _ImageCheck_PointList;

    private static Random _Rand = new Random();

    private CalibrationRafts _CalibrationRaftSettings;

    private List<XDCE_Image> _MaskFields;
    private List<string> _MaskWells;

    [XmlIgnore]
    public string PathSearchMasks;
    /// <summary>
    /// Matches T plus one to five digits that starts the stem or follows '_' or '-', and ends the
    /// stem or precedes '_', '-' or '.'. For example, the stem "A1_F3_T012" gives order 12.
    /// </summary>
    private static readonly Regex RxTimeSeriesOrder = new Regex(
      @"(?:^|[_\-])T(?<order>\d{1,5})(?=$|[_\-\.])",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public XDCE_ImageGroup() { }

    [XmlIgnore]
    public INCELL_Folder ParentFolder { set; get; }

    /// <summary>
    /// Replacing the list forces an index rebuild on the next read. It does not mark wells or rafts
    /// dirty, so those caches keep reflecting the previous list.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public virtual List<XDCE_Image> Images
    {
      get { return _Images; }
      set { _Images = value; Dirty = true; }
    }

    /// <summary>
    /// Passing makeDirty false lets a loader append many images and rebuild once later. With the
    /// default, each call marks all three caches dirty.
    /// </summary>
    public void Add(XDCE_Image Img, bool makeDirty = true)
    {
      _Images ??= new List<XDCE_Image>();
      _Images.Add(Img);
      if (makeDirty)
        MakeDirty();

    }
    /// <summary>
    /// Draws distinct FOV numbers uniformly from [FOV_Min, FOV_Max). Random.Next excludes its upper
    /// bound, so FOV_Max itself is never returned. For example, FOV 1..9 with FOV_Count 20 gives
    /// rangeCount 8 and returns the 8 values 1..8 in set order.
    /// </summary>
    public List<int> RandomFields(int FOV_Count, bool UseMaskFields = false)
    {
      XDCE_ImageGroup Box = this;

      HashSet<int> Results = new HashSet<int>();
      HashSet<int> hsMaskFields = new HashSet<int>();

      if (UseMaskFields)
      {
        // Reading MaskFields runs Refresh_Wells_Rafts, so the mask list reflects the current well
        // split.
        hsMaskFields = new HashSet<int>(MaskFields.Select(x => x.FOV));
      }

      // The target count is capped by the span and, with masks, by the distinct drawable mask FOVs. This
      // keeps the loop below from running forever when fewer candidates exist.
      int rangeCount = Math.Min((Box.FOV_Max - Box.FOV_Min), (UseMaskFields) ? hsMaskFields.Count(f => f >= Box.FOV_Min && f < Box.FOV_Max) : Box.FOV_Max);

      // Duplicate draws, and draws outside the mask set, are discarded, and the loop keeps drawing
      // until the capped distinct count is reached.
      while (Results.Count < Math.Min(FOV_Count, rangeCount))
      {
        int possible = _Rand.Next(Box.FOV_Min, Box.FOV_Max);
        if (!UseMaskFields || hsMaskFields.Contains(possible))
          Results.Add(possible);
      }
      return Results.ToList();
    }

    public bool RaftsExist { get { return Rafts.Count > 0; } }

    public string PlateID { get { return ParentFolder.PlateID; } }
    /// <summary>
    /// Orders the parent's well labels by the text before the first '-', then by the number after
    /// it, with non-numeric parts placed last. For example, "B-10", "A-10" and "A-2" sort as A-2,
    /// A-10, B-10. The method returns the well before this group's label, or the same well when
    /// this is the first one.
    /// </summary>
    public XDCE_ImageGroup WellPrevious(XDCE_ImageGroup Parent, string PlateID)
    {
      var x = Parent.Wells.Keys.OrderBy(w => w.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0]).ThenBy(w => int.TryParse(w.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[1], out int xx) ? xx : int.MaxValue).ToList();
      int idx = x.IndexOf(NameAtLevel);

      if (idx > 0)
        idx -= 1;
      return Parent.Wells[x[idx]];
    }
    /// <summary>
    /// Uses the same ordering as WellPrevious and steps forward, returning the same well when this
    /// group is the last one.
    /// </summary>
    public XDCE_ImageGroup WellNext(XDCE_ImageGroup Parent, string PlateID)
    {
      var x = Parent.Wells.Keys.OrderBy(w => w.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0]).ThenBy(w => int.TryParse(w.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[1], out int xx) ? xx : int.MaxValue).ToList();
      int idx = x.IndexOf(NameAtLevel);

      if (idx < x.Count - 1)
        idx += 1;
      return Parent.Wells[x[idx]];
    }
    /// <summary>
    /// Runs in two stages. When DirtyWells is set, it rebuilds the well, raft and name dictionaries
    /// and the mask lists. When DirtyRafts is set, each image then writes its rafts into _Rafts.
    /// </summary>
    public void Refresh_Wells_Rafts(int grid = 21)
    {
      if (DirtyWells)
      {
        _Wells = new Dictionary<string, XDCE_ImageGroup>();
        _Rafts = new Dictionary<string, XDCE_ImageGroup>();
        _ImageByName = new Dictionary<string, XDCE_Image>();

        // The mask list path is built from the directory of FilePath, so a group needs FilePath
        // set before its wells are first read.
        PathSearchMasks = Path.Combine(Path.GetDirectoryName(FilePath), INCELL_Folder.DefaultMaskFolderName, INCELL_Folder.DefaultMaskListName);
        // The shared ErrorLog is assigned here, not appended to, so each well split starts the log
        // afresh with this path and the mask count.
        INCELL_Folder.ErrorLog = PathSearchMasks + "\r\n";

        _MaskFields = MaskList.XDCEImages_from_MaskList(this, PathSearchMasks);
        INCELL_Folder.ErrorLog += "\r\nMaskFields Count = " + _MaskFields.Count + "\r\n";
        _MaskWells = _MaskFields.Select(x => x.WellLabel).Distinct().ToList();

        // The dictionaries and mask lists are already replaced at this point, so with no images
        // Wells returns an empty dictionary. DirtyWells stays set, so the next read tries again.
        if (Images == null)
          return;

        // Well/raft regions normally use T001; time series folders have one
        // image row per timepoint and must keep their original TIME_INDEX.
        AssignTimeSeriesOrders(Images);

        // Dictionary.TryAdd keeps the first image for each upper-cased, extension-free name, so
        // later images with the same name cannot be reached by name.
        foreach (XDCE_Image img in Images)
        {
          if (!_Wells.ContainsKey(img.WellLabel))
          {
            // Child wells share FilePath and ParentFolder so they can find masks and region files.
            // Their own Add calls leave them dirty, so each child builds its indices on first use.
            _Wells.Add(img.WellLabel, new XDCE_ImageGroup()
            {
              FilePath = FilePath,
              Level = "Wells",
              NameAtLevel = img.WellLabel,
              ParentFolder = ParentFolder,
            });
          }
          _Wells[img.WellLabel].Add(img);
          string iName = Path.GetFileNameWithoutExtension(img.FileName.ToUpper());
          _ImageByName.TryAdd(iName, img);
        }

        // Region data is useful metadata, but its absence must not make the
        // wells unusable, so load failures are only traced.
        ParentFolder?.XDCE?.EnsureWellRegionFileCache();
        // EnsureWellRegionFileCache runs once before the loop, so the parallel per-well loads all
        // start after it. Parallelism is capped at 8 and at the loader's recommended worker count.
        Parallel.ForEach(_Wells.Values.ToList(),
          new ParallelOptions { MaxDegreeOfParallelism = Math.Min(8, CoreImageLoader.CpuBudget.RecommendedComputeWorkers) },
          well =>
          {
            try { well.LoadWellRegions(); }
            catch (Exception ex) { Trace.WriteLine($"Region load skipped for {well.NameAtLevel}: {ex.Message}"); }
          });
        // DirtyWells is cleared only after the split and the region loads complete.
        DirtyWells = false;
      }
      if (DirtyRafts)
      {
        // Each image adds its rafts into this group's shared _Rafts dictionary.
        foreach (XDCE_Image img in Images)
        {
          img.RefreshRafts(this, _Rafts);
        }
        DirtyRafts = false;
      }
    }
    [XmlIgnore]
    public Dictionary<string, XDCE_ImageGroup> Wells
    {
      get
      {
        Refresh_Wells_Rafts();
        return _Wells;
      }
    }

    /// <summary>
    /// Clearing DirtyWells makes the next Wells read return this dictionary as it is, instead of
    /// rebuilding it from Images.
    /// </summary>
    public void AddWellClean(XDCE_ImageGroup wellNew)
    {
      if (_Wells is null)
      {
        _Wells = new Dictionary<string, XDCE_ImageGroup>();
      }
      // Add "clean" well even if it already exists in Wells.
      _Wells.Add(wellNew.NameAtLevel, wellNew);
      // Do not set dirty as we don't want to overwrite the new well.
      DirtyWells = false;
    }

    [XmlIgnore]
    public Dictionary<string, XDCE_ImageGroup> Rafts
    {
      get
      {
        Refresh_Wells_Rafts();
        return _Rafts;
      }
    }

    /// <summary>
    /// Each of these reads runs the index rebuild first when Dirty is set.
    /// </summary>
    public int Row_Count { get { Check_XDCEImageGroup(); return _Row_Count; } }
    public int Col_Count { get { Check_XDCEImageGroup(); return _Col_Count; } }
    public int FOV_Min { get { Check_XDCEImageGroup(); return _FOV_Min; } }
    public int FOV_Max { get { Check_XDCEImageGroup(); return _FOV_Max; } }

    [XmlIgnore]
    public Dictionary<string, List<XDCE_Image>> WellFOV_to_Index
    {
      get
      {
        Check_XDCEImageGroup(); return _WellFOV_to_Index;
      }
    }
    [XmlIgnore]
    public SortedList<double, int> X_to_Index
    {
      get
      {
        Check_XDCEImageGroup(); return _X_to_Index;
      }
    }
    [XmlIgnore]
    public SortedList<double, int> Y_to_Index
    {
      get
      {
        Check_XDCEImageGroup(); return _Y_to_Index;
      }
    }

    [XmlIgnore]
    public Dictionary<string, XDCE_Image> ImageByName
    {
      get
      {
        Refresh_Wells_Rafts();
        return _ImageByName;
      }
    }

    /// <summary>
    /// Runs the index rebuild, which may first populate _Images through the Wells path, before
    /// counting.
    /// </summary>
    public int Count
    {
      get
      {
        Check_XDCEImageGroup();
        return Images.Count;
      }
    }

    protected void MakeDirty() { Dirty = DirtyWells = DirtyRafts = true; }  // To handle manual changes in Wells dictionary, may need more rework.

    /// <summary>
    /// Matches on the upper-cased name without its extension, so "a1_f1.tif" and "A1_F1.TIF" find
    /// the same image. Returns null when the name is absent.
    /// </summary>
    public XDCE_Image GetImage(string FileName)
    {
      string fileName = Path.GetFileNameWithoutExtension(FileName.ToUpper());

      if (ImageByName.ContainsKey(fileName))
      {
        return ImageByName[fileName];
      }
      return null;
    }
    /// <summary>
    /// Row and Col are cluster indices from the coordinate grid, not plate well rows or columns.
    /// </summary>
    public XDCE_Image GetImage(int Row, int Col, int WavelenthIndex, int TimeSeriesOrder = 1, bool allowFallback = true)
    {
      Check_XDCEImageGroup();
      // Column is stored before row.
      Tuple<int, int> key = new Tuple<int, int>(Col, Row);
      if (!_ImageByIndices.ContainsKey(key))
      {
        // Fallback uses the first indexed position when the requested one is
        // absent; callers that need the exact position disable it.
        if (!allowFallback)
          return null;
        // Tuple ordering compares the column index first, so the fallback is the lowest column and
        // then its lowest row. On an empty index, FirstOrDefault yields a default pair whose Key
        // is null.
        key = _ImageByIndices.OrderBy(t => t.Key).ThenBy(f => f.Value).FirstOrDefault().Key;
        if (key is null)
          return null;
      }

      // Within the chosen position, both the channel and the timepoint must match, otherwise the
      // result is null.
      return _ImageByIndices[key].FirstOrDefault(img => img.wavelength == WavelenthIndex && img.TimeSeriesOrder == TimeSeriesOrder);
    }

    /// <summary>
    /// Returns the first image in _Images order for that well field, or null when the field is
    /// unknown.
    /// </summary>
    public XDCE_Image GetImage_FromWellFOV(string Well_Field)
    {
      var l = GetImages_FromWellFOV(Well_Field);

      return l is null ? null : l[0];
    }
    /// <summary>
    /// Returns the list stored inside the index itself, so changes a caller makes to it alter the
    /// index.
    /// </summary>
    public List<XDCE_Image> GetImages_FromWellFOV(string Well_Field)
    {
      Check_XDCEImageGroup();
      if (!WellFOV_to_Index.ContainsKey(Well_Field))
      {
        return null;
      }

      return WellFOV_to_Index[Well_Field];
    }

    /// <summary>
    /// Does not run the rebuild itself, so _ImageByIndices must already be built by an earlier
    /// index read. A missing neighbour gives a new empty list.
    /// </summary>
    internal List<XDCE_Image> GetAdjacent(int FOVIndex_x, int FOVIndex_y, int Offset_x, int Offset_y)
    {
      Tuple<int, int> xy = new Tuple<int, int>(FOVIndex_x + Offset_x, FOVIndex_y + Offset_y);

      if (!_ImageByIndices.ContainsKey(xy))
      {
        return new List<XDCE_Image>();
      }
      return _ImageByIndices[xy];
    }

    /// <summary>
    /// The setter's value is overwritten by the next rebuild whenever Dirty is set.
    /// </summary>
    [XmlIgnore]
    public short Wavelength_Count
    {
      get
      {
        Check_XDCEImageGroup();
        return _Wavelength_Count;
      }
      set
      {
        _Wavelength_Count = value;
      }
    }

    /// <summary>
    /// Goes through WellFOV_to_Index, so enumerating it runs the rebuild when the group is dirty.
    /// </summary>
    public IEnumerable<string> WellFOV_Set
    {
      get
      {
        return WellFOV_to_Index.Keys;
      }
    }


    [XmlIgnore]
    public ConcurrentDictionary<string, XDCE_ImageGroup> WellFOV_Dict
    {
      get
      {
        Check_XDCEImageGroup();
        return _WellFOV_Dict;
      }
    }

    /// <summary>
    /// Clusters coordinates on each axis. For example, with a width of 200 µm the threshold is 50.
    /// X values 1000, 1010 and 1500 form the baskets {1000: 1000, 1010} and {1500}, which map to
    /// column indices 0, 0 and 1.
    /// </summary>
    private void _FillOutXYGrid()
    {
      var xBaskets = new SortedList<double, List<double>>(Images.Count);
      var yBaskets = new SortedList<double, List<double>>(Images.Count);

      try
      {
        XY_Basket_Threshold = Images[0].Width_microns / 4;
      }
      catch
      {
        // Reached when Images is empty or the first image's width cannot be read. It gives a fixed
        // 10 µm tolerance.
        XY_Basket_Threshold = 10;
      }

      foreach (XDCE_Image img in Images)
      {
        AddToBasket(xBaskets, img.PlateX_um);
        AddToBasket(yBaskets, img.PlateY_um);
      }

      _X_to_Index = CreateIndexMapping(xBaskets);
      _Y_to_Index = CreateIndexMapping(yBaskets);

    }

    /// <summary>
    /// A basket's key stays the first coordinate placed in it, and later coordinates are compared
    /// against that key, not against the basket's mean.
    /// </summary>
    private void AddToBasket(SortedList<double, List<double>> baskets, double coordinate)
    {
      double? closestBasket = null;
      double closestDistance = double.MaxValue;

      // Set bounds for binary search
      int low = 0, high = baskets.Count - 1;
      // Binary search for the closest basket
      while (low <= high)
      {
        int mid = low + (high - low) / 2;
        double currentBasket = baskets.Keys[mid];
        double difference = Math.Abs(currentBasket - coordinate);

        // Update if new closest basket found
        if (difference < closestDistance && difference <= XY_Basket_Threshold)
        {
          closestDistance = difference;
          closestBasket = currentBasket;
        }

        if (currentBasket < coordinate)
          low = mid + 1;
        else if (currentBasket > coordinate)
          high = mid - 1;
        else
          break;
      }
      if (closestBasket is double pickedBasket)
      {
        // Add coordinate to the closest found basket
        baskets[pickedBasket].Add(coordinate);
      }
      else
      {
        // Create a new basket if the coordinate is far from the others
        baskets[coordinate] = new List<double> { coordinate };
      }
    }
    /// <summary>
    /// Assigns ordinals in ascending basket-key order. The leftmost X cluster becomes column 0 and
    /// the lowest Y cluster becomes row 0.
    /// </summary>
    private SortedList<double, int> CreateIndexMapping(SortedList<double, List<double>> baskets)
    {
      SortedList<double, int> indexMapping = new SortedList<double, int>(baskets.Count);
      HashSet<double> usedKeys = new HashSet<double>(baskets.Count);
      int index = 0;
      foreach (KeyValuePair<double, List<double>> basket in baskets)
      {
        double key = Math.Round(basket.Value.Average());
        double step = 0.0000001;
        while (usedKeys.Contains(key))
        {
          key += step; // Slightly adjust the key to avoid collision
        }
        usedKeys.Add(key);

        foreach (double coordinate in basket.Value)
        {

          // Every raw coordinate becomes its own key, so a lookup by an image's exact PlateX_um or
          // PlateY_um succeeds.
          indexMapping[coordinate] = index;
        }
        index++;
      }
      return indexMapping;
    }

    /// <summary>
    /// The order stays 1 on failure. NumberStyles.None rejects signs and spaces, and ushort caps
    /// the value, so "T99999" fails while "Plate_T03.tif" gives 3.
    /// </summary>
    private static bool TryParseTimeSeriesOrderFromFileName(string fileName, out int order)
    {
      order = 1;
      if (string.IsNullOrWhiteSpace(fileName)) return false;

      string stem = Path.GetFileNameWithoutExtension(fileName);
      Match m = RxTimeSeriesOrder.Match(stem);
      if (!m.Success) return false;

      if (!ushort.TryParse(m.Groups["order"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out ushort parsed))
      {
        return false;
      }

      order = parsed;
      return true;
    }

    /// <summary>
    /// Returns false, so the caller falls back to file names, when any non-null image has no
    /// integer time index, has a negative one, or repeats a well, FOV, channel, Z and time
    /// combination. Returns true without changing anything when every image shares one timepoint.
    /// For example, time indices 0 and 1 become display orders 1 and 2, and those images are
    /// flagged as a time series.
    /// </summary>
    private static bool TryAssignTimeSeriesOrdersFromMetadata(IEnumerable<XDCE_Image> images)
    {
      var assigned = new Dictionary<XDCE_Image, int>();
      var acquisitionFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      int firstOrder = 0;
      bool sawMultipleOrders = false;

      // Channels from the same FOV and Z plane are one ZT dataset. Time must
      // be 0-based in the metadata and may be missing; if either metadata
      // contract is broken, use the filename path.
      foreach (XDCE_Image image in images)
      {
        if (image is null)
        {
          continue;
        }

        if (!TryParseTimeSeriesOrderFromMetadata(image, out int rawOrder) || rawOrder < 0)
        {
          return false;
        }

        string fov = $"{image.WellLabel}|{image.FOV.ToString(CultureInfo.InvariantCulture)}|{image.wavelength.ToString(CultureInfo.InvariantCulture)}|{MetadataZIndex(image)}|{rawOrder.ToString(CultureInfo.InvariantCulture)}";
        if (!acquisitionFields.Add(fov))
        {
          return false;
        }

        int displayOrder = rawOrder + 1;
        assigned[image] = displayOrder;
        // A display order is always at least 1 here, so 0 means no order has been recorded yet.
        if (firstOrder == 0)
        {
          firstOrder = displayOrder;
        }
        else if (displayOrder != firstOrder)
        {
          sawMultipleOrders = true;
        }
      }

      // Reached when every item is null, which lets the file-name path run.
      if (assigned.Count == 0)
      {
        return false;
      }

      // A single-timepoint dataset keeps the established filename-display contract.
      if (!sawMultipleOrders)
      {
        return true;
      }

      foreach (KeyValuePair<XDCE_Image, int> pair in assigned)
      {
        pair.Key.TimeSeriesOrder = pair.Value;
        pair.Key.IsTimeSeries = true;
      }

      return true;
    }

    /// <summary>
    /// A missing Z index gives an empty string, so images without one share a single Z value in the
    /// duplicate key.
    /// </summary>
    private static string MetadataZIndex(XDCE_Image image)
    {
      if (image.KVPs is not null && image.KVPs.TryGetValue("IDENTIFIER_Z_INDEX", out object value) && value is not null)
      {
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
      }

      return string.Empty;
    }

    /// <summary>
    /// Leaves order at 1 and returns false when the key is missing or null. The value is read
    /// through its invariant string form, so boxed numbers and numeric strings both parse.
    /// </summary>
    private static bool TryParseTimeSeriesOrderFromMetadata(XDCE_Image image, out int order)
    {
      order = 1;
      if (image?.KVPs is null || !image.KVPs.TryGetValue("IDENTIFIER_TIME_INDEX", out object value) || value is null)
      {
        return false;
      }

      return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out order);
    }

    /// <summary>
    /// Falls back to per-image parsing when the metadata pass fails. Images with neither a T suffix
    /// nor a time index keep their current TimeSeriesOrder.
    /// </summary>
    private static void AssignTimeSeriesOrders(IEnumerable<XDCE_Image> images)
    {
      if (images is null)
      {
        return;
      }

      if (TryAssignTimeSeriesOrdersFromMetadata(images))
      {
        return;
      }

      // Counts images per file name, ignoring case, so images that share one file name can be told
      // apart by metadata instead of their identical names.
      var fileDuplicateCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      foreach (XDCE_Image image in images)
      {
        string key = image.FileName ?? string.Empty;
        fileDuplicateCounts.TryGetValue(key, out int count);
        fileDuplicateCounts[key] = count + 1;
      }

      var parsed = new Dictionary<XDCE_Image, ParsedTimeSeriesOrder>();
      foreach (XDCE_Image image in images)
      {
        bool fileHasSameNameDuplicates = fileDuplicateCounts[image.FileName ?? string.Empty] > 1;
        // For vendor plates or shared file names, a metadata time index is preferred over the
        // file-name suffix.
        if ((image.Parent?.IsVendorPlate == true || fileHasSameNameDuplicates)
          && TryParseTimeSeriesOrderFromMetadata(image, out int metadataOrder))
        {
          parsed[image] = new ParsedTimeSeriesOrder(metadataOrder, TimeSeriesOrderSource.Metadata);
          continue;
        }

        if (!TryParseTimeSeriesOrderFromFileName(image.FileName, out int rawOrder))
        {
          if (!TryParseTimeSeriesOrderFromMetadata(image, out rawOrder))
          {
            continue;
          }
          parsed[image] = new ParsedTimeSeriesOrder(rawOrder, TimeSeriesOrderSource.Metadata);
          continue;
        }
        parsed[image] = new ParsedTimeSeriesOrder(rawOrder, TimeSeriesOrderSource.FileName);
      }

      // Some exports are zero-based, unlike the vendor T## suffix convention
      // and metadata indices. A zero file-name order shifts the whole T axis once.
      bool zeroBasedFileOrders = parsed.Values.Any(v => v.Source == TimeSeriesOrderSource.FileName && v.RawOrder == 0);

      var displayOrders = parsed.ToDictionary(
        kvp => kvp.Key,
        kvp =>
        {
          // Metadata orders are 0-based and always shift by one. File-name orders shift only when
          // some file-name order is 0. For example, files T0 and T1 give 1 and 2, while T1 and T2
          // stay 1 and 2. Math.Max lifts anything below 1 to 1.
          int displayOrder = kvp.Value.Source == TimeSeriesOrderSource.Metadata || zeroBasedFileOrders
            ? kvp.Value.RawOrder + 1
            : kvp.Value.RawOrder;
          return Math.Max(1, displayOrder);
        });

      // Keep the normal single-T1 datasets exactly on their established path.
      if (!displayOrders.Values.Distinct().Skip(1).Any())
      {
        return;
      }

      foreach (KeyValuePair<XDCE_Image, int> pair in displayOrders)
      {
        pair.Key.TimeSeriesOrder = pair.Value;
        pair.Key.IsTimeSeries = true;
      }
    }

    /// <summary>
    /// Pairs a raw order with where it came from, so the display conversion can treat file-name and
    /// metadata values differently.
    /// </summary>
    private readonly struct ParsedTimeSeriesOrder
    {
      public ParsedTimeSeriesOrder(int rawOrder, TimeSeriesOrderSource source)
      {
        RawOrder = rawOrder;
        Source = source;
      }

      public int RawOrder { get; }
      public TimeSeriesOrderSource Source { get; }
    }

    private enum TimeSeriesOrderSource
    {
      FileName,
      Metadata
    }

    /// <summary>
    /// Rebuild order matters: time-series orders come first, because they decide how channels are
    /// counted. The XY grid comes next, because the loop looks up every image's exact coordinates
    /// in it.
    /// </summary>
    protected void Check_XDCEImageGroup()
    {
      if (!Dirty)
      {
        return;
      }
      // A group can exist without an expanded image collection. Populate it
      // through the ordinary Wells path before rebuilding the indices.
      if (_Images is null)
      {
        Refresh_Wells_Rafts();
      }
      if (_Images is null)
        return;

      // For folders without an XDCE file, an empty group takes the image list of its first well by
      // reference, not as a copy. This relies on ParentFolder being set.
      if (ParentFolder.Type_NoXDCE && _Images.Count == 0 && Wells.Count > 0)
      {
        _Images = Wells.First().Value.Images;
      }

      AssignTimeSeriesOrders(_Images);

      _FillOutXYGrid();
      _WellFOV_to_Index = new Dictionary<string, List<XDCE_Image>>();
      _WellFOV_Dict = new ConcurrentDictionary<string, XDCE_ImageGroup>();
      _ImageByIndices = new Dictionary<Tuple<int, int>, List<XDCE_Image>>();
      _Wavelength_Count = 0;
      _FOV_Max = int.MinValue;
      _FOV_Min = int.MaxValue;
      HashSet<int> rows = new HashSet<int>();
      HashSet<int> cols = new HashSet<int>();

      // Time-series positions count distinct wavelengths, so 3 channels across 4 timepoints give
      // 3, not the list size of 12. Other positions use the list size, so two 2-channel FOVs at
      // one XY count as 4.
      var acquisitionCounts = new Dictionary<Tuple<int, int>, HashSet<int>>();

      foreach (XDCE_Image image in _Images)
      {
        Tuple<int, int> xy = new Tuple<int, int>(_X_to_Index[image.PlateX_um], _Y_to_Index[image.PlateY_um]);

        // Keep all timepoints and channels at the same XY.
        // Timepoint retrieval still filters by TimeSeriesOrder.
        if (!_ImageByIndices.ContainsKey(xy)) // To ensure that multiple FOV at the same X,Y are collected 
          _ImageByIndices.Add(xy, new List<XDCE_Image>()); // into one key with many FOV/Image/FileName elements.
        _ImageByIndices[xy].Add(image); // Expecting to have 'WavelengthCount' number of elements to select from.

        rows.Add(xy.Item2);
        cols.Add(xy.Item1);

        string WellFOV = image.WellField;

        if (!_WellFOV_to_Index.ContainsKey(WellFOV))
          _WellFOV_to_Index.Add(WellFOV, new List<XDCE_Image>());
        _WellFOV_to_Index[WellFOV].Add(image);

        if (!_WellFOV_Dict.ContainsKey(WellFOV))
        {
          _WellFOV_Dict.TryAdd(WellFOV, new XDCE_ImageGroup()
          {
            FilePath = FilePath,
            Level = "Field",
            NameAtLevel = WellFOV,
            ParentFolder = ParentFolder,
          });
        }
        _WellFOV_Dict[WellFOV].Add(image);

        if (image.IsTimeSeries)
        {
          if (!acquisitionCounts.TryGetValue(xy, out var channels))
          {
            channels = new HashSet<int>();
            acquisitionCounts.Add(xy, channels);
          }
          channels.Add(image.wavelength);
          int cnt = channels.Count;
          if (cnt > _Wavelength_Count)
            _Wavelength_Count = (short)cnt;
        }
        else
        {
          int cnt = _ImageByIndices[xy].Count;
          if (cnt > _Wavelength_Count)
            _Wavelength_Count = (short)cnt;
        }

        if (image.FOV < _FOV_Min)
          _FOV_Min = image.FOV;
        if (image.FOV > _FOV_Max)
          _FOV_Max = image.FOV;
      }

      // Counts are the distinct grid indices actually occupied, not the maximum index plus one.
      _Row_Count = rows.Count();
      _Col_Count = cols.Count();
      // Dirty is cleared only at the end, so an exception partway through leaves the group dirty
      // for the next read.
      Dirty = false;
    }

    /// <summary>
    /// Tests up to four positions, pairing the two nearest X keys with the two nearest Y keys, and
    /// keeps only positions whose first image contains the point. Returns the first such list, or
    /// null when none contains it.
    /// </summary>
    public List<XDCE_Image> GetClosestFields(double PlateX, double PlateY)
    {
      // ClosestPlateCoordinate reads the index properties, which runs the rebuild, so the private
      // maps used below are current.
      ClosestPlateCoordinate(PlateX, true, out double x1, out double x2);
      ClosestPlateCoordinate(PlateY, false, out double y1, out double y2);

      List<double> Xs = new List<double>(2);
      if (!double.IsNaN(x1))
        Xs.Add(x1);
      if (!double.IsNaN(x2))
        Xs.Add(x2);

      List<double> Ys = new List<double>(2);
      if (!double.IsNaN(y1))
        Ys.Add(y1);
      if (!double.IsNaN(y2))
        Ys.Add(y2);

      List<List<XDCE_Image>> results = new List<List<XDCE_Image>>();

      string debugString = "";

      foreach (double X in Xs)
      {
        foreach (double Y in Ys)
        {
          var tuple = new Tuple<int, int>(_X_to_Index[X], _Y_to_Index[Y]);

          if (_ImageByIndices.ContainsKey(tuple))
          {
            var ImageChannels = _ImageByIndices[tuple];
            debugString += ", " + ImageChannels[0].FOV;
            if (ImageChannels[0].ContainsPlateCoordinate(PlateX, PlateY))
            {
              results.Add(ImageChannels);
            }
          }
        }
      }
      if (results.Count > 1)
        Debugger.Break();
      if (results.Count == 0)
        return null;

      return results[0];
    }

    /// <summary>
    /// Returns the tiles containing the point, labelled "C", followed by the filled neighbours of
    /// the anchor position, labelled L, R, U, D, UL, UR, DL or DR. U and D follow the row index,
    /// which rises with plate Y. Each list appears at most once, compared element by element.
    /// </summary>
    public List<Tuple<List<XDCE_Image>, string>> GetClosestFieldsForLiveTile(double PlateX, double PlateY, double LEwidth_um)
    {
      List<Tuple<List<XDCE_Image>, string>> FindSurroundingValidImages(int xIndex, int yIndex)
      {
        // Define possible surrounding index transformations (left, right, up, down, and diagonals)
        List<Tuple<int, int, string>> possibleIndices = new List<Tuple<int, int, string>>
        {
            new Tuple<int, int, string>(xIndex - 1, yIndex, "L"),
            new Tuple<int, int, string>(xIndex + 1, yIndex, "R"),
            new Tuple<int, int, string>(xIndex, yIndex - 1, "U"),
            new Tuple<int, int, string>(xIndex, yIndex + 1, "D"),
            new Tuple<int, int, string>(xIndex - 1, yIndex - 1, "UL"),
            new Tuple<int, int, string>(xIndex + 1, yIndex - 1, "UR"),
            new Tuple<int, int, string>(xIndex - 1, yIndex + 1, "DL"),
            new Tuple<int, int, string>(xIndex + 1, yIndex + 1, "DR"),
        };

        // List to store the found valid images
        List<Tuple<List<XDCE_Image>, string>> validImages = new List<Tuple<List<XDCE_Image>, string>>();

        // Check each possible surrounding index pair in _ImageByIndices
        foreach (var Around in possibleIndices)
        {
          var index = new Tuple<int, int>(Around.Item1, Around.Item2);

          // Check if _ImageByIndices contains the key and add the value if valid
          if (_ImageByIndices.ContainsKey(index) && _ImageByIndices[index] != null && _ImageByIndices[index].Count > 0)
          {
            List<XDCE_Image> imageList = _ImageByIndices[index];
            if (!validImages.Any(v => v.Item1.SequenceEqual(imageList)))
            {
              validImages.Add(new Tuple<List<XDCE_Image>, string>(imageList, Around.Item3));
            }
          }
        }

        return validImages;
      }

      double X = 0, X2, Y = 0, Y2;

      ClosestPlateCoordinate(PlateX, true, out X, out X2);
      ClosestPlateCoordinate(PlateY, false, out Y, out Y2);

      List<Tuple<List<XDCE_Image>, string>> results = new List<Tuple<List<XDCE_Image>, string>>();

      string debugString = "";

      double Xcheck = 0, Ycheck = 0;

      // Only the positive excess is tested. With LEwidth_um 400 and a closest X of 1000, a PlateX
      // of 1250 gives 250 > 200 and returns an empty list, while 800 gives -200 and continues.
      if (PlateX - X > LEwidth_um / 2 || PlateY - Y > LEwidth_um / 2)
      {
        return results;
      }
      List<double> Xs = new List<double>(2);
      if (!double.IsNaN(X))
        Xs.Add(X);
      if (!double.IsNaN(X2))
        Xs.Add(X2);

      List<double> Ys = new List<double>(2);
      if (!double.IsNaN(Y))
        Ys.Add(Y);
      if (!double.IsNaN(Y2))
        Ys.Add(Y2);

      foreach (double xx in Xs)
      {
        foreach (double yy in Ys)
        {
          var tuple = new Tuple<int, int>(_X_to_Index[xx], _Y_to_Index[yy]);

          if (_ImageByIndices.ContainsKey(tuple))
          {
            var ImageChannels = _ImageByIndices[tuple];
            debugString += ", " + ImageChannels[0].FOV;
            if (ImageChannels[0].ContainsPlateCoordinate(PlateX, PlateY))
            {
              Xcheck = xx;
              Ycheck = yy;
              if (!results.Any(v => v.Item1.SequenceEqual(ImageChannels)))
              {
                results.Add(new Tuple<List<XDCE_Image>, string>(ImageChannels, "C"));
              }
            }
          }
        }
      }

      // Neighbours are anchored on the containing tile when one is found. Otherwise they are
      // anchored on the nearest keys.
      if (results.Count > 0)
      {
        X = Xcheck;
        Y = Ycheck;
      }
      var Surr = FindSurroundingValidImages(_X_to_Index[X], _Y_to_Index[Y]);

      if (Surr != null && Surr.Count > 0)
      {
        foreach (var result in Surr)
        {
          if (!results.Any(v => v.Item1.SequenceEqual(result.Item1)))
          {
            results.Add(result);
          }
        }
      }
      return results;
    }

    /// <summary>
    /// Returns up to two nearest raw coordinates on one axis, with NaN for any slot left unfilled.
    /// A target equal to either end returns that end and its inner neighbour directly.
    /// </summary>
    public void ClosestPlateCoordinate(double target, bool searchX, out double closest, out double nextClosest, bool allowExactMatch = true)
    {
      closest = nextClosest = double.NaN;
      double[] arr = searchX ? X_to_Index.Keys.ToArray() : Y_to_Index.Keys.ToArray();

      if (arr.Length == 0)
        return;

      if (arr.Length == 1)
      {
        closest = arr[0];
        return;
      }

      if (arr[arr.Length - 1] == target)
      {
        closest = arr[arr.Length - 1];
        nextClosest = arr[arr.Length - 2];
        return;
      }
      else if (arr[0] == target)
      {
        closest = arr[0];
        nextClosest = arr[1];
        return;
      }

      // Checks the five indices from two below to two above the insertion point. For example, with
      // keys [100, 200, 300, 400] and target 260 the insertion point is 2, the distances are 160,
      // 60, 40 and 140, and the result is 300, then 200.
      int insertIndex = Array.BinarySearch(arr, target);
      if (insertIndex < 0)
      {
        insertIndex = ~insertIndex; // Get the insertion point
      }

      // Create a list of candidate indices around the insertion index
      var candidateIndices = new List<int>();
      for (int offset = -2; offset <= 2; offset++)
      {
        int candidateIndex = insertIndex + offset;
        if (candidateIndex >= 0 && candidateIndex < arr.Length)
        {
          candidateIndices.Add(candidateIndex);
        }
      }

      // Sort candidates by their difference from the target value
      var sortedCandidates = candidateIndices
          .Select(i => new { Value = arr[i], Dist = Math.Abs(arr[i] - target) })
          .OrderBy(c => c.Dist)
          .ThenBy(c => c.Value) // When equal, lowest value first
          .Take(2)
          .ToList();

      // Repeats the selection with keys equal to the target removed, so an interior exact hit is
      // replaced by its two nearest other keys.
      if(!allowExactMatch)
      {
        sortedCandidates = candidateIndices
            .Select(i => new { Value = arr[i], Dist = Math.Abs(arr[i] - target) })
            .Where(t => t.Value != target)
            .OrderBy(c => c.Dist)
            .ThenBy(c => c.Value) // When equal, lowest value first
            .Take(2)
            .ToList();
      }
      
      if (sortedCandidates.Count == 0)
      {
        return;
      }
      if(sortedCandidates.Count == 1)
      {
        closest = sortedCandidates[0].Value;
        return;
      }

      closest = sortedCandidates[0].Value;
      nextClosest = sortedCandidates[1].Value;
    }

    /// <summary>
    /// A mask list is produced on every well split, even when Images is null, because it is loaded
    /// before the early return.
    /// </summary>
    [XmlIgnore]
    public List<XDCE_Image> MaskFields { get { Refresh_Wells_Rafts(21); return _MaskFields; } }
    [XmlIgnore]
    public List<string> MaskWells { get { Refresh_Wells_Rafts(21); return _MaskWells; } }


    [XmlIgnore]
    public bool HasMasks { get { return MaskFields.Count > 0; } }

    /// <summary>
    /// Scans Images in order, so results come back in image order across the whole group.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public List<XDCE_Image> GetFields(int FOV, int TimeSeriesOrder = 1)
    {
      var l = new List<XDCE_Image>(9);
      foreach (var x in Images)
      {
        // Return the requested series. Nonseries images are assigned order 1;
        // no hidden substitute when requested order is missing.
        if (x.FOV == FOV && x.TimeSeriesOrder == TimeSeriesOrder)
        {
          l.Add(x);
        }
      }

      return l;
    }

    /// <summary>
    /// Reads _Images directly without running any rebuild. Duplicate FOV numbers in the input are
    /// collapsed by the set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public List<XDCE_Image> GetFields(IEnumerable<int> FOV, int TimeSeriesOrder = 1)
    {
      var l = new List<XDCE_Image>(17);
      HashSet<int> results = new HashSet<int>(FOV);

      for (int i = 0; i < _Images.Count; i++)
      {
        XDCE_Image x = _Images[i];
        if (results.Contains(x.FOV) && x.TimeSeriesOrder == TimeSeriesOrder)
        {
          l.Add(x);
        }
      }
      return l;
    }

    /// <summary>
    /// First narrows to the FOV and timepoint, then returns the first image with the requested
    /// wavelength.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public XDCE_Image GetField(int FOV, Int16 wavelength, int TimeSeriesOrder = 1)
    {
      var l = GetFields(FOV, TimeSeriesOrder);
      if (l.Count < 1)
      {
        return null;
      }
      try
      {
        return l.FirstOrDefault(x => x.wavelength == wavelength && x.TimeSeriesOrder == TimeSeriesOrder);
      }
      catch { }
      return null;

    }
    /// <summary>
    /// Copies only the folder, name and level. The new group has no images or cached indices and
    /// builds them after images are added.
    /// </summary>
    public static XDCE_ImageGroup CopyExisting(XDCE_ImageGroup Original_XIG, INCELL_Folder NewFolder, float Magnification_New)
    {
      XDCE_ImageGroup new_XIG = new XDCE_ImageGroup();
      new_XIG.ParentFolder = NewFolder;
      new_XIG.NameAtLevel = Original_XIG.NameAtLevel;
      new_XIG.Level = Original_XIG.Level;
      return new_XIG;
    }

    #region Regions I/O per well


    /// <summary>
    /// Depends on the group having at least one image, and uses the first image's well label.
    /// </summary>
    public string WellRegionFileName
    {
      get
      {
        return "Regions_" + Images[0].WellLabel + ".json";
      }
    }
    public string WellRegionFilePath
    {
      get
      {
        return Path.Combine(ParentFolder.XDCE.FolderPath, WellRegionFileName);
      }
    }

    /// <summary>
    /// True when the images carry at least two distinct TimeSeriesOrder values.
    /// </summary>
    private static bool HasMultipleTimepoints(IEnumerable<XDCE_Image> images)
    {
      return images is not null && images.Select(img => img.TimeSeriesOrder).Distinct().Skip(1).Any();
    }

    /// <summary>
    /// Gives the WellField alone, or with ".T" and a three-digit order appended; for example, order
    /// 7 adds ".T007".
    /// </summary>
    private static string WellRegionKey(XDCE_Image img, bool includeTimepoint)
    {
      return $"{img.WellField}" + (includeTimepoint ? $".T{img.TimeSeriesOrder:D3}" : string.Empty);
    }

    private string FindWellRegionFile()
    {
      // The first image's label is used only when NameAtLevel is null. An empty or whitespace
      // label returns null without searching.
      string wellLabel = NameAtLevel ?? Images?.FirstOrDefault()?.WellLabel;
      if (string.IsNullOrWhiteSpace(wellLabel))
      {
        return null;
      }

      // This can search the very large data folder. Keep reads on-demand and
      // cache by well so repeated dashboard updates do not walk large disks.
      return ParentFolder?.XDCE?.FindWellRegionFile(wellLabel);
    }

    private string FindLatestSegRunRegionFile()
    {
      // Uses the same label rule as FindWellRegionFile, but asks the XDCE folder for the newest
      // segmentation-run region file.
      string wellLabel = NameAtLevel ?? Images?.FirstOrDefault()?.WellLabel;
      if (string.IsNullOrWhiteSpace(wellLabel))
      {
        return null;
      }

      return ParentFolder?.XDCE?.FindLatestSegRunRegionFile(wellLabel);
    }

    /// <summary>
    /// Returns the newest segmentation-run region file for this well, or null when the label is
    /// blank or no file is found.
    /// </summary>
    public string LatestSegRunRegionFilePath()
    {
      return FindLatestSegRunRegionFile();
    }

    /// <summary>
    /// Uses the same label rule, searching for the newest segmentation-run spot region file.
    /// </summary>
    private string FindLatestSegRunSpotRegionFile()
    {
      string wellLabel = NameAtLevel ?? Images?.FirstOrDefault()?.WellLabel;
      return string.IsNullOrWhiteSpace(wellLabel)
        ? null
        : ParentFolder?.XDCE?.FindLatestSegRunSpotRegionFile(wellLabel);
    }

    /// <summary>
    /// Returns the newest spot region file for this well, or null when the label is blank or none
    /// is found.
    /// </summary>
    public string LatestSegRunSpotRegionFilePath()
    {
      return FindLatestSegRunSpotRegionFile();
    }


    /// <summary>
    /// Orders are assigned first so that timepoint keys in the file match the images. With the
    /// default clearExisting of false, images absent from the file keep their current rafts, while
    /// matched images have theirs replaced.
    /// </summary>
    public void LoadWellRegions(bool refreshFileCache = false, bool clearExisting = false)
    {
      AssignTimeSeriesOrders(Images);

      if (refreshFileCache)
      {
        // Call this intentionally after file mutations; ordinary reads share
        // an expanding cache rather than restating the entire data tree.
        ParentFolder?.XDCE?.InvalidateWellRegionFileCache();
      }

      if (clearExisting)
      {
        ClearLoadedRegions();
      }

      string regionFilePath = FindWellRegionFile();
      if (string.IsNullOrWhiteSpace(regionFilePath))
      {
        return;
      }

      LoadWellRegionsFromFile(regionFilePath);
    }

    /// <summary>
    /// Clears regions by default. Returns true only when a file is found and at least one image
    /// receives regions.
    /// </summary>
    public bool LoadLatestSegRunRegions(bool clearExisting = true)
    {
      AssignTimeSeriesOrders(Images);

      if (clearExisting)
      {
        ClearLoadedRegions();
      }

      string regionFilePath = FindLatestSegRunRegionFile();
      return !string.IsNullOrWhiteSpace(regionFilePath) && LoadWellRegionsFromFile(regionFilePath);
    }

    /// <summary>
    /// Loads a caller-chosen file with the same key matching. Clears existing regions first by
    /// default.
    /// </summary>
    public bool LoadRegionsFromFile(string regionFilePath, bool clearExisting = true)
    {
      AssignTimeSeriesOrders(Images);

      if (clearExisting)
      {
        ClearLoadedRegions();
      }

      return LoadWellRegionsFromFile(regionFilePath);
    }

    /// <summary>
    /// Empties each image's raft dictionary in place and resets its calibration code. Images whose
    /// Rafts is null are skipped.
    /// </summary>
    private void ClearLoadedRegions()
    {
      if (Images is null)
      {
        return;
      }

      foreach (XDCE_Image image in Images)
      {
        if (image?.Rafts is not null)
        {
          image.Rafts.Clear();
          image.RaftCalCode = string.Empty;
        }
      }
    }

    /// <summary>
    /// Returns true when at least one image received regions. Read or parse failures are traced and
    /// return false instead of throwing.
    /// </summary>
    private bool LoadWellRegionsFromFile(string regionFilePath)
    {
      if (string.IsNullOrWhiteSpace(regionFilePath) || !File.Exists(regionFilePath))
      {
        return false;
      }

      string json;
      try
      {
        // Regions are small, but network paths occasionally have transient
        // open/metadata failures. Share-readable IO keeps reading independent
        // of a writer's handle state.
        json = ReadAllTextShared(regionFilePath);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
      {
        Trace.WriteLine($"Region load skipped for {regionFilePath}: {ex.Message}");
        return false;
      }

      if (string.IsNullOrWhiteSpace(json))
      {
        return false;
      }

      Dictionary<string, Dictionary<string, xI_RaftInfo>> wellJson = null;
      try
      {
        wellJson = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, xI_RaftInfo>>>(json);
      }
      catch (JsonException jsonEx)
      {
        // Older evaluator outputs wrote a flat raft dictionary directly,
        // e.g. { "<guid>": { "RR": ..., "Center": ..., ... } }.  Newer outputs
        // use { "<well/FOV/time-specific key>": { ... } }.
        // Accept the known legacy container shape when every child value is
        // itself a xI_RaftInfo.
        try
        {
          // The flat form maps raft IDs directly to raft info, with no well, field or time key.
          Dictionary<string, xI_RaftInfo> flatRaftInfos = JsonSerializer.Deserialize<Dictionary<string, xI_RaftInfo>>(json);
          if (flatRaftInfos == null || flatRaftInfos.Count == 0)
          {
            return false;
          }

          // A legacy flat container has no declaration of FOV/timepoint. Apply
          // it only when that interpretation is unambiguous.
          var flatTargetImages = GetFlatRegionTargetImages();
          if (flatTargetImages.Count == 0)
          {
            Trace.WriteLine($"Region load skipped for {regionFilePath}: legacy flat Regions JSON cannot be safely mapped to multiple FOVs/timepoints. {jsonEx.Message}");
            return false;
          }

          var flatValidRegions = FilterValidRegions(flatRaftInfos);
          if (flatValidRegions.Count == 0)
          {
            return false;
          }

          foreach (XDCE_Image targetImage in flatTargetImages)
          {
            // Each target image gets a new dictionary built from the filtered entries, replacing
            // its Rafts.
            targetImage.Rafts = new ConcurrentDictionary<string, xI_RaftInfo>(flatValidRegions);
          }
          return true;
        }
        catch (Exception flatEx) when (flatEx is JsonException or NotSupportedException or InvalidOperationException)
        {
          Trace.WriteLine($"Region load skipped for {regionFilePath}: {flatEx.Message}");
          return false;
        }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
      {
        Trace.WriteLine($"Region load skipped for {regionFilePath}: {ex.Message}");
        return false;
      }

      if (wellJson is null)
      {
        return false;
      }

      // The timepoint-key decision covers the whole file. Each image is looked up first under its
      // timepoint key, then under its plain WellField.
      bool useTimepointKeys = HasMultipleTimepoints(Images)
        || wellJson.Keys.Any(k => k.Contains(".T", StringComparison.OrdinalIgnoreCase));
      bool loadedAny = false;

      foreach (XDCE_Image image in Images)
      {
        string key = WellRegionKey(image, useTimepointKeys);
        if (!wellJson.TryGetValue(key, out Dictionary<string, xI_RaftInfo> raftInfos)
          && !wellJson.TryGetValue(image.WellField, out raftInfos))
        {
          continue;
        }

        // Keep empty and occupied entries together.
        var validRegions = FilterValidRegions(raftInfos);
        if (validRegions.Count == 0)
        {
          continue;
        }

        image.Rafts = new ConcurrentDictionary<string, xI_RaftInfo>(validRegions);
        loadedAny = true;
      }

      return loadedAny;
    }

    /// <summary>
    /// Returns every image only when the group has one FOV and one timepoint. Otherwise it returns
    /// an empty list, which makes the flat form be rejected.
    /// </summary>
    private List<XDCE_Image> GetFlatRegionTargetImages()
    {
      if (Images is null || Images.Count == 0)
      {
        return new List<XDCE_Image>();
      }

      // Take(2) stops counting distinct values after two, which is enough to test for more than
      // one.
      int distinctFovCount = Images.Select(img => img.FOV).Distinct().Take(2).Count();
      int distinctTimeCount = Images.Select(img => img.TimeSeriesOrder).Distinct().Take(2).Count();
      if (distinctFovCount > 1 || distinctTimeCount > 1)
      {
        return new List<XDCE_Image>();
      }

      return Images.ToList();
    }

    /// <summary>
    /// Drops entries whose info or RR is null. Each kept entry is keyed by RR.RaftID when present,
    /// otherwise by its JSON key. Keys are case-insensitive, so two IDs differing only in case
    /// collapse into the later entry.
    /// </summary>
    private static Dictionary<string, xI_RaftInfo> FilterValidRegions(Dictionary<string, xI_RaftInfo> regions)
    {
      var validRegions = new Dictionary<string, xI_RaftInfo>(StringComparer.OrdinalIgnoreCase);
      if (regions is null)
      {
        return validRegions;
      }

      foreach (var kvp in regions)
      {
        xI_RaftInfo raftInfo = kvp.Value;
        string regionId = raftInfo?.RR?.RaftID ?? kvp.Key;
        if (raftInfo?.RR is null || string.IsNullOrWhiteSpace(regionId))
        {
          continue;
        }

        validRegions[regionId] = raftInfo;
      }

      return validRegions;
    }

    private static string ReadAllTextShared(string path)
    {
      // Sharing Read, Write and Delete lets the file be read while another handle holds it open
      // for writing.
      using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 64 * 1024, options: FileOptions.SequentialScan);
      using var reader = new StreamReader(stream);
      return reader.ReadToEnd();
    }

    /// <summary>
    /// Collects rafts from the well group in ParentFolder.XDCE.Wells that matches the first image's
    /// label, so a field-level group saves its whole well. Images without rafts are skipped, and
    /// images sharing a key are merged, with later raft IDs overwriting earlier ones. The file is
    /// named after the well group's NameAtLevel plus ".json" and is overwritten by File.Create.
    /// Null properties are left out of the JSON.
    /// </summary>
    public async Task SaveWellRegions(string RegionsFolder)
    {
      XDCE_ImageGroup wellGroup = ParentFolder.XDCE.Wells[Images[0].WellLabel];

      JsonSerializerOptions options = new JsonSerializerOptions
      {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
      };

      Dictionary<string, Dictionary<string, xI_RaftInfo>> wellData = new Dictionary<string, Dictionary<string, xI_RaftInfo>>();

      // Write well/FOV keys for normal datasets. Time series datasets gain
      // well/FOV.Tnnn keys so every image timepoint has isolated data.
      bool useTimepointKeys = HasMultipleTimepoints(wellGroup.Images);

      foreach (XDCE_Image img in wellGroup.Images)
      {
        if (img.Rafts.Count == 0)
          continue;
        string fk = WellRegionKey(img, useTimepointKeys);
        if (!wellData.TryGetValue(fk, out var raftsInGroup))
        {
          wellData[fk] = raftsInGroup = new Dictionary<string, xI_RaftInfo>();
        }
        foreach (KeyValuePair<string, xI_RaftInfo> raft in img.Rafts)
          raftsInGroup[raft.Key] = raft.Value;
      }

      string wellName = wellGroup.NameAtLevel + ".json";
      string filePath = Path.Combine(RegionsFolder, wellName);
      await Task.Run(() =>
      {
        using (FileStream fileStream = File.Create(filePath))
        {
          JsonSerializer.Serialize(fileStream, wellData, options);
        }
      }).ConfigureAwait(false);

      // Keep the next dashboard refresh from using a missing-file cache entry.
      ParentFolder?.XDCE?.InvalidateWellRegionFileCache();
    }
    #endregion "Regions IO per well"

    #region ImageCheck Points List

    /// <summary>
    /// Inspect this group for previously loaded "Assumed" Imagecheck_PointsList and provide it.
    /// <para></para>This will not check files.
    /// </summary>
    /// <returns></returns>
    [XmlIgnore]
    public ImageCheck_PointList LoadedImageCheck_PointsList
    {
      // Returns only what is already in memory and never triggers a load.
      get
      {
        return _ImageCheck_PointList;
      }
    }

    [XmlIgnore]
    public ImageCheck_PointList ImageCheck_PointsList
    {
      get
      {
        // The attempted flag is set even when the load returns null, so a missing list is not
        // searched for again. The setter leaves this flag unchanged.
        if (_ImageCheck_PointList is null && _CheckForPointsList == false)
        {
          FileInfo plateInfo = new FileInfo(ParentFolder.FullPath);

          _ImageCheck_PointList = ImageCheck_PointList.Load_Assumed(plateInfo.FullName, NameAtLevel);
          _CheckForPointsList = true;
        }

        return _ImageCheck_PointList;
      }
      set
      {
        _ImageCheck_PointList = value;
      }
    }
    #endregion "ImageCheck Points List"

    #region CalibrationRaftSettings
    /// <summary>
    /// If one doesn't exist already, attempt to load calibrations file here. ImageGroups can inherit this.
    /// </summary>
    [XmlIgnore]
    public CalibrationRafts CalibrationRaftSettings
    {
      get
      {
        // Calibration files are loaded once per well; keep this side-effect under a lock.
        lock (_calibrationLoadLock)
        {
          // The lock lets only one caller attempt the load, even when wells are read from parallel
          // workers. After the attempt the result is cached, including a null.
          if (_CalibrationRaftSettings is null && _CheckedForCalSettings == false)
          {
            // Metadata matching can be relative-path sensitive, so use the full path.
            string parentFolder = System.IO.Path.GetFullPath(ParentFolder.FullPath);
            // Calibration settings are per well, so they are loaded by the well name.
            _CalibrationRaftSettings = CalibrationRafts.Load_Assumed(parentFolder, NameAtLevel);
            _CheckedForCalSettings = true;
          }

          return _CalibrationRaftSettings;
        }
      }
      set
      {
        lock (_calibrationLoadLock)
        {
          // Marking the settings as checked keeps an assigned value, even null, from being
          // replaced by a later load.
          _CalibrationRaftSettings = value;
          _CheckedForCalSettings = true;
        }
      }
    }

    /// <summary>
    /// Reading this property can trigger the one-time calibration load.
    /// </summary>
    public bool HasRaftCalibration { get { return CalibrationRaftSettings is not null; } }

    #endregion "CalibrationRaftSettings"

    public bool HasImageCheck { get { return ImageCheck_PointsList is not null; } }

    /// <summary>
    /// Reading this property can trigger the one-time point-list load, and it returns the list's
    /// overview text when one exists.
    /// </summary>
    public string ImageCheckInfo
    {
      get
      {
        if (ImageCheck_PointsList is null)
          return "!No Annotations";
        return ImageCheck_PointsList.Overview;
      }
    }

    /// <summary>
    /// Span between the extreme FOV numbers; for example, FOVs 1 through 9 give 8.
    /// </summary>
    public int FOVCount { get { return FOV_Max - FOV_Min; } }

    private class InvertedComparer : IComparer<double>
    {
      public int Compare(double x, double y)
      {
        return y.CompareTo(x); // Inverts the comparison to get descending order
      }
    }
  }
}
