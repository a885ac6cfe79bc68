/*
 * Builds a binary foreground map (ThreshTable, one byte per pixel in row-major order, where 1
 * means foreground) from a grayscale Mat after shrinking it by an integer binning factor. The
 * constructor picks a path: a caller-supplied adaptive Otsu foreground, a dense-nuclei path, or a
 * plain threshold path, with 8-bit and 16-bit variants of each. Optional slicing then cuts grid
 * lines into the map. Splitting methods called later may replace ThreshTable and record per-pixel
 * dense origins, which ApplyDenseOrigin copies onto segmented objects. Extract turns any such byte
 * map into SegObjects, and PostThreshMat renders the map as a cached colour image.
 */
using FIVE.Geometry;
using OpenCvSharp;
using Point = FIVE.Geometry.Point;
using Size = FIVE.Geometry.Size;

namespace DORNEVIA.Seg;

/// <summary>
/// Every create path resets the inherited _Points to an empty array and sets Width, Height and Size
/// before ThreshTable is filled.
/// </summary>
public class ThreshImage : LinkedPixSet
{
	public int Width { get; set; }

	/// <summary>
	/// Indexed as y * Width + x, with length Width * Height; GetPostThreshMat and Extract treat
	/// only the value 1 as foreground, so any other byte counts as background.
	/// </summary>
	public byte[] ThreshTable { get; private set; }
	/// <summary>
	/// Per-pixel origin bytes from dense-nuclei processing, each nonzero value being read as
	/// DenseNucleiClassification flags; it stays null unless a dense create path or the legacy
	/// intensity split has run.
	/// </summary>
	internal byte[] DenseSplitForeground { get; private set; }

	/// <summary>
	/// Public field kept equal to Width by Height by every create path.
	/// </summary>
	public Size Size;

	public int Height { get; set; }

	 /// <summary>
	 /// Writes the same value into all three channels of each pixel: 255 where ThreshTable holds 1
	 /// and 0 elsewhere, or the reverse when invert is true, giving black objects on white.
	 /// </summary>
	 public Mat GetPostThreshMat( bool invert = false )
    {
        Mat outputMat = new Mat( Height , Width , MatType.CV_8UC3 );

        byte outputValue = invert ? (byte)0 : (byte)255;
        byte backgroundValue = invert ? (byte)255 : (byte)0;

        for ( int y = 0 ; y < Height ; y++)
        {
            unsafe
            {
                // Rows are addressed through Step() rather than Width * 3 because a Mat row may be
                // padded beyond its pixel bytes.
                byte* outputRow = (byte*)outputMat.DataPointer + ( y * outputMat.Step() );
                int rowOffset = y * Width;

                for ( int x = 0 ; x < Width ; x++ )
                {
                    byte value = ThreshTable[rowOffset + x] == 1 ? outputValue : backgroundValue;
                    int pixelOffset = x * 3;                    outputRow[pixelOffset] = value;
                    outputRow[pixelOffset + 1] = value;
                    outputRow[pixelOffset + 2] = value;

                }
            }
        }


        return outputMat;

    }

	/// <summary>
	/// Backing field for PostThreshMat, filled on first access.
	/// </summary>
	Mat? _postThreshMat;

	/// <summary>
	/// Built once from ThreshTable as it stands at first access and not rebuilt if a splitting
	/// method later replaces ThreshTable.
	/// </summary>
	public Mat PostThreshMat
	{
		get
		{
			if ( _postThreshMat == null )
			{
				_postThreshMat = GetPostThreshMat();
			}
			return _postThreshMat;
		}
	}

	/// <summary>
	/// Returns without touching any object when no dense origins exist or the origin array is
	/// shorter than the image. Otherwise each object's classification is the bitwise OR of the
	/// origin bytes under its in-bounds points, so points carrying 1 and 2 give 3. Any nonzero
	/// result marks the object as dense, as coming from the watershed and as split with
	/// LegacyDense; a zero result clears IsDenseNuclei.
	/// </summary>
	internal void ApplyDenseOrigin( SegObjects objects )
	{
		if ( objects == null || DenseSplitForeground == null || DenseSplitForeground.Length < checked( Width * Height ) )
			return;

		foreach ( SegObject seg in objects )
		{
			seg.IsDenseNuclei = false;
			DenseNucleiClassification classification = DenseNucleiClassification.None;
			foreach ( Point point in seg.AsSpan() )
			{
				// Casting to uint turns negative coordinates into huge values, so one comparison
				// per axis rejects both negative and too-large points.
				if ( (uint)point.X >= (uint)Width || (uint)point.Y >= (uint)Height )
					continue;

				byte origin = DenseSplitForeground[ point.Y * Width + point.X ];
				if ( origin != 0 )
					classification |= (DenseNucleiClassification)origin;
			}

			seg.DenseClassification = classification;
			seg.IsDenseNuclei = (byte)classification != 0;
			if ( seg.IsDenseNuclei )
			{
				seg.FromWatershed = true;
				seg.SplitAlgorithm = NuclearSplittingAlgorithm.LegacyDense;
			}
		}
	}

	/// <summary>
	/// Starts from the static default at the moment of construction; the main constructor replaces
	/// it when a positive sliceModulus is passed.
	/// </summary>
	int _sliceModulus = Slice_ModulusFactor;


	public static double DefaultThreshold_AboveMean = 4d;
	/// <summary>
	/// Static and writable, so a change affects only instances constructed afterwards;
	/// ApplySliceMask needs it to be positive.
	/// </summary>
	public static int Slice_ModulusFactor = 12;
	public float BinningUsed = 1;

	/// <summary>
	/// The binning factor is Math.Max(1, (int)BinMat), so 0.5 bins by 1 and 4.7 bins by 4. A 16-bit
	/// input is binned together with its validity mask, and the mask is then used by every 16-bit
	/// path. Any other input, including a null or empty mat, takes the 8-bit path, which ignores
	/// validityMask. On both paths a supplied adaptive Otsu foreground takes priority over dense
	/// mode, and dense mode takes priority over plain thresholding.
	/// </summary>
	public ThreshImage( Mat mat, float threshold = -1 , float BGCorrect_Radius = 7 , float minAboveBG = 15 , int Min_Threshold = 0 , bool useBGCorrect = false , bool CreateLinks = true , float BinMat = 4, bool Slice = false , int ShorterDimSize = 1 , bool useFillCloseEllipses = true , int maxThreshold = 0 , bool denseNucleiMode = false , int denseNucleiEdgeDelta = 20 , int denseNucleiCoreDelta = 43 , int denseNucleiBackgroundCorrectionPercent = 100 , int denseNucleiMinArea = 60 , int denseNucleiMaxArea = 1600 , byte[]? validityMask = null , byte[]? adaptiveOtsuForeground = null , int sliceModulus = 0 )
	{
		_sliceModulus = Slice_ModulusFactor;
		BinningUsed = 1;
		BinningUsed = BinMat;
		if ( sliceModulus > 0 )
			_sliceModulus = sliceModulus;

		// BinningUsed keeps the float, and SplitUsingIntensityCenters truncates it the same way,
		// so both bin with one factor.
		int binningFactor = Math.Max( 1 , (int)BinMat );
		// Only a non-empty CV_16U Mat uses the 16-bit routines, which take the float thresholds
		// and the binned validity mask.
		if ( mat is not null && !mat.Empty() && mat.Depth() == MatType.CV_16U )
		{
			byte[]? binnedValidity = null;
			using Mat binned = validityMask is null ? CoreImageLoader.CoreLogicMath.ResizeGray16ByFactor( mat , binningFactor ) : CoreImageLoader.CoreLogicMath.ResizeGray16ByFactor( mat , binningFactor , validityMask , out binnedValidity );
			if ( adaptiveOtsuForeground is not null )
			{
				CreateAdaptiveOtsu( binned , adaptiveOtsuForeground , binnedValidity , Slice );
			}
			else if ( denseNucleiMode )
			{
				// adaptiveOtsuForeground is always null on this branch, so CreateDenseFrom16
				// builds its own fallback foreground.
				CreateDenseFrom16( binned , threshold , BGCorrect_Radius , minAboveBG , Min_Threshold , useBGCorrect , maxThreshold , denseNucleiEdgeDelta , denseNucleiCoreDelta , denseNucleiBackgroundCorrectionPercent , denseNucleiMinArea , denseNucleiMaxArea , useFillCloseEllipses , Slice , binnedValidity , adaptiveOtsuForeground );
			}
			else
			{
				// CreateLinks, removeIsolatedPixels and shorterDimSize are passed here, but
				// CreateFrom16's body never reads them.
				CreateFrom16( binned , threshold , useBGCorrect , BGCorrect_Radius , minAboveBG , Min_Threshold , CreateLinks , Slice , removeIsolatedPixels: true , shorterDimSize: 1 , useFillCloseEllipses: useFillCloseEllipses , maxThreshold: maxThreshold , validityMask: binnedValidity );
			}
			return;
		}

		using Mat binnedGray = CoreImageLoader.CoreLogicMath.ResizeGray8ByFactor( mat , binningFactor );
		// The 8-bit path has no binned validity mask, so the adaptive foreground is copied without
		// masking.
		if ( adaptiveOtsuForeground is not null )
		{
			CreateAdaptiveOtsu( binnedGray , adaptiveOtsuForeground , null , Slice );
			return;
		}
		if ( denseNucleiMode )
		{
			// As in the 16-bit branch, the foreground argument is null here, and minAboveBG is
			// truncated to an int.
			CreateDenseFrom( binnedGray , threshold , BGCorrect_Radius , (int)minAboveBG , Min_Threshold , useBGCorrect , maxThreshold , denseNucleiEdgeDelta , denseNucleiCoreDelta , denseNucleiBackgroundCorrectionPercent , denseNucleiMinArea , denseNucleiMaxArea , useFillCloseEllipses , Slice , adaptiveOtsuForeground );
			return;
		}

		// Plain 8-bit thresholding also truncates minAboveBG, so 15.9 becomes 15.
		CreateFrom(
			binnedGray,
			threshold: threshold,
			useBGCorrect: useBGCorrect,
			BGCorrect_Radius: BGCorrect_Radius,
			minAboveBg: (int)minAboveBG,
			MinThreshold: Min_Threshold,
			CreateLinks: CreateLinks,
			Slice: Slice,
			RemoveIsolatedPixels: true,
			ShorterDimSize: 1,
			useFillCloseEllipses: useFillCloseEllipses,
			maxThreshold: maxThreshold );
	}

	/// <summary>
	/// Throws on non-positive dimensions, a null map, or a map shorter than width * height.
	/// Components whose bounding-box extent (max minus min) on the shorter side is at most
	/// shorterDimMinSize are dropped before their point lists are built. The rest become SegObjects
	/// with per-point boundary flags; they are checked again on Size_Dim_Shorter, tagged with
	/// plate, well and FOV from xI when it is given, and flagged IsBorder. The returned list keeps
	/// the components in the order of their first pixel.
	/// </summary>
	public static SegObjects Extract( byte[] fgMap , int width , int height , FIVE.VelveRia.XDCE_Image? xI = null , float shorterDimMinSize = 0 )
	{
		// For each pixel the 4-connected foreground is the union of horizontal runs
		// on this row and the one above, so components are found by a run union-find.
		// The union's root is always the top-left-most run, so each component's first
		// point is its first pixel in row-major order.
		if ( width <= 0 || height <= 0 )
			throw new ArgumentOutOfRangeException( nameof( width ) , $"Image dimensions must be positive. Width={width}, Height={height}." );
		int pixelCount = checked( width * height );
		if ( fgMap == null )
			throw new ArgumentNullException( nameof( fgMap ) );
		if ( fgMap.Length < pixelCount )
			throw new ArgumentException( "fgMap is smaller than width * height." , nameof( fgMap ) );

		int lastRow = height - 1;
		// Bounds the run count for the whole image: a row of width w holds at most (w + 1) / 2
		// runs, as the pattern 1 0 1 0 1 gives 3 runs for w = 5.
		int maxRunsPerRow = checked( height * ( ( width + 1 ) / 2 ) );

		// Pooled arrays may be longer than requested and hold stale values; only the slots written
		// in this call are ever read.
		int[] r0 = System.Buffers.ArrayPool<int>.Shared.Rent( maxRunsPerRow );
		int[] rowEnd = System.Buffers.ArrayPool<int>.Shared.Rent( maxRunsPerRow );
		int[] root = System.Buffers.ArrayPool<int>.Shared.Rent( maxRunsPerRow );
		int[] runClusterMap = System.Buffers.ArrayPool<int>.Shared.Rent( maxRunsPerRow );
		// One extra slot holds a sentinel, so rowStart[y + 1] ends row y even for the last row.
		int[] rowStart = System.Buffers.ArrayPool<int>.Shared.Rent( height + 1 );
		try
		{
			int runCount = 0;
			for ( int y = 0 ; y < height ; y++ )
			{
				rowStart[ y ] = runCount;
				ReadOnlySpan<byte> rowPixels = fgMap.AsSpan( y * width , width );
				int x = 0;
				while ( x < width )
				{
					// A run starts at the next byte equal to 1; any other byte value separates
					// runs.
					int offset = rowPixels.Slice( x ).IndexOf( (byte)1 );
					if ( offset < 0 )
						break;
					int start = x + offset;
					// stop is exclusive, so a run covers [start, stop), and a run reaching the
					// right edge ends at width.
					int end = rowPixels.Slice( start ).IndexOfAnyExcept( (byte)1 );
					int stop = end < 0 ? width : start + end;
					r0[ runCount ] = start;
					rowEnd[ runCount ] = stop;
					root[ runCount ] = runCount;
					runCount++;
					x = stop;
				}

				// 4-connectivity merge with the previous row.
				if ( y > 0 )
				{
					// Both rows' runs are sorted by x, so a two-pointer sweep finds every
					// overlapping pair in linear time.
					int previousRunIndex = rowStart[ y - 1 ];
					int previousRunEnd = rowStart[ y ];
					int currentRunIndex = rowStart[ y ];
					while ( previousRunIndex < previousRunEnd && currentRunIndex < runCount )
					{
						// Half-open ranges [a, b) and [c, d) share a column exactly when a < d and
						// c < b. For example, previous [2, 5) and current [4, 8) overlap at column
						// 4 and are unioned; the previous run ends first, so only its pointer
						// advances.
						if ( r0[ previousRunIndex ] < rowEnd[ currentRunIndex ] && r0[ currentRunIndex ] < rowEnd[ previousRunIndex ] )
							UnionRuns( root , previousRunIndex , currentRunIndex );
						if ( rowEnd[ previousRunIndex ] < rowEnd[ currentRunIndex ] )
							previousRunIndex++;
						else if ( rowEnd[ currentRunIndex ] < rowEnd[ previousRunIndex ] )
							currentRunIndex++;
						else
						{
							previousRunIndex++;
							currentRunIndex++;
						}
					}
				}
			}
			// Closes the last row so the passes below can loop to rowStart[y + 1] for every y.
			rowStart[ height ] = runCount;

			// Components numbered in the order of their root runs.
			var compPointCount = new List<int>( 256 );
			// There can be no more components than runs, and at least one slot is requested even
			// when the map is empty.
			int[] cXmin = System.Buffers.ArrayPool<int>.Shared.Rent( Math.Max( 1 , runCount ) );
			int[] cXmax = System.Buffers.ArrayPool<int>.Shared.Rent( Math.Max( 1 , runCount ) );
			int[] cYmin = System.Buffers.ArrayPool<int>.Shared.Rent( Math.Max( 1 , runCount ) );
			int[] cYmax = System.Buffers.ArrayPool<int>.Shared.Rent( Math.Max( 1 , runCount ) );
			try
			{
				// Assigns component indexes and bounding boxes in a single row-major pass over the
				// runs.
				for ( int y = 0 ; y < height ; y++ )
				{
					for ( int ri = rowStart[ y ] ; ri < rowStart[ y + 1 ] ; ri++ )
					{
						int uf = root[ ri ];
						int ci;
						int runStart = r0[ ri ];
						int runRight = rowEnd[ ri ] - 1;
						// A run that is its own root gets a new component, and since roots are the
						// smallest run index in their cluster, the root is met before any other
						// run of it. Its row is therefore the component's top row, which sets
						// cYmin once. For any other run, its parent has a smaller index and was
						// already visited and pointed at its final root, so one extra lookup
						// reaches the representative whose component index is in runClusterMap.
						if ( uf == ri )
						{
							ci = compPointCount.Count;
							compPointCount.Add( 0 );
							cXmin[ ci ] = runStart;
							cXmax[ ci ] = runRight;
							cYmin[ ci ] = y;
						}
						else
						{
							// Indirection on roots only: parents compress toward their (root) representative.
							int representativeRun = root[ uf ];
							root[ ri ] = representativeRun;
							ci = runClusterMap[ representativeRun ];
							if ( runStart < cXmin[ ci ] ) cXmin[ ci ] = runStart;
							if ( runRight > cXmax[ ci ] ) cXmax[ ci ] = runRight;
						}
						// Rows only increase, so the last row seen is the bottom of the box.
						cYmax[ ci ] = y;
						runClusterMap[ ri ] = ci;
						compPointCount[ ci ] += runRight - runStart + 1;
					}
				}

				// A map with no foreground pixel yields an empty collection.
				if ( compPointCount.Count == 0 )
					return new SegObjects();

				// Speck filter first: components failing the size test produce no point lists at all.
				int compCount = compPointCount.Count;
				int kept = 0;
				// cXmin is reused as the remap table: slot ci is read above before it is
				// overwritten here, and compaction writes compPointCount only at kept ≤ ci, so no
				// unread value is lost.
				int[] keepSlot = cXmin;
				for ( int ci = 0 ; ci < compCount ; ci++ )
				{
					float dX = cXmax[ ci ] - (float)cXmin[ ci ];
					float dY = cYmax[ ci ] - (float)cYmin[ ci ];
					bool keep = !( Math.Min( dX , dY ) <= shorterDimMinSize );
					if ( keep )
						compPointCount[ kept ] = compPointCount[ ci ];
					keepSlot[ ci ] = keep ? kept++ : -1;
				}
				if ( kept == 0 )
					return new SegObjects();

				// Each kept component gets arrays of exactly its pixel count, so writes in the
				// next pass need no growth.
				var componentPoints = new Point[ kept ][];
				var componentBoundaries = new bool[ kept ][];
				int[] writeCursor = System.Buffers.ArrayPool<int>.Shared.Rent( kept );
				Array.Clear( writeCursor , 0 , kept );
				try
				{
					for ( int ci = 0 ; ci < kept ; ci++ )
					{
						int pointCount = compPointCount[ ci ];
						componentPoints[ ci ] = new Point[ pointCount ];
						componentBoundaries[ ci ] = new bool[ pointCount ];
					}

					// Points are written run by run in row-major order, so each list begins with
					// its component's top-left pixel.
					for ( int y = 0 ; y < height ; y++ )
					{
						int rowOffset = y * width;
						bool rowIsAtImageEdge = y == 0 || y == lastRow;
						for ( int ri = rowStart[ y ] ; ri < rowStart[ y + 1 ] ; ri++ )
						{
							int ci = keepSlot[ runClusterMap[ ri ] ];
							if ( ci < 0 )
								continue;
							int write = writeCursor[ ci ];
							ref readonly Point[] pointList = ref componentPoints[ ci ];
							ref readonly bool[] boundaryFlags = ref componentBoundaries[ ci ];
							int startX = r0[ ri ];
							int endX = rowEnd[ ri ] - 1;
							for ( int x = startX ; x <= endX ; x++ )
							{
								int index = rowOffset + x;
								pointList[ write ] = new Point( x , y );
								// Run ends cover the left and right image edges, and
								// short-circuiting on rowIsAtImageEdge keeps index - width and
								// index + width inside the map on the first and last rows.
								boundaryFlags[ write ] = x == startX || x == endX || rowIsAtImageEdge || fgMap[ index - width ] != 1 || fgMap[ index + width ] != 1;
								write++;
							}
							writeCursor[ ci ] = write;
						}
					}

					var objects = new SegObject[ kept ];
					// Each component is writable independently, so larger sets are constructed in parallel.
					bool parallelConstruct = kept > 16 && pixelCount > 4096;

					string? plateId = xI?.Parent?.PlateID;
					string? wellLabel = xI?.WellLabel;
					int fov = xI?.FOV ?? 0;

					// Slots are created before Parallel.For so each iteration writes only its own
					// index; a failing object sets its slot to null, which the loop below skips.
					if ( parallelConstruct )
					{
						for ( int ci = 0 ; ci < kept ; ci++ )
							objects[ ci ] = new SegObject();
						Parallel.For( 0 , kept , i =>
						{
							SegObject segObject = objects[ i ];
							segObject.CreateFromPoints( componentPoints[ i ] , componentBoundaries[ i ] );
							// The size test is repeated on the built object's own
							// Size_Dim_Shorter, which may differ from the bounding-box extent used
							// above.
							if ( segObject.Size_Dim_Shorter <= shorterDimMinSize )
							{
								objects[ i ] = null!;
								return;
							}
							if ( xI != null )
							{
								segObject.PlateID = plateId;
								segObject.WellLabel = wellLabel;
								segObject.FOV = fov;
								segObject.RaftID = "";
							}
						} );
					}
					else
					{
						for ( int ci = 0 ; ci < kept ; ci++ )
						{
							var segObject = new SegObject();
							segObject.CreateFromPoints( componentPoints[ ci ] , componentBoundaries[ ci ] );
							if ( segObject.Size_Dim_Shorter <= shorterDimMinSize )
								continue;
							if ( xI != null )
							{
								segObject.PlateID = plateId;
								segObject.WellLabel = wellLabel;
								segObject.FOV = fov;
								segObject.RaftID = "";
							}
							objects[ ci ] = segObject;
						}
					}

					var SegChildObjects = new SegObjects();
					for ( int ci = 0 ; ci < kept ; ci++ )
					{
						SegObject? segObject = objects[ ci ];
						if ( segObject == null )
							continue;
						// An object counts as touching the border when its Rect reaches column or
						// row 0, or its Right or Bottom reaches width - 1 or height - 1.
						segObject.IsBorder = segObject.Rect.X <= 0 || segObject.Rect.Y <= 0
							|| segObject.Rect.Right >= width - 1 || segObject.Rect.Bottom >= height - 1;
						SegChildObjects.Add( segObject );
					}
					return SegChildObjects;
				}
				finally
				{
					// The finally blocks return every rented array on all paths, including the
					// early empty returns.
					System.Buffers.ArrayPool<int>.Shared.Return( writeCursor );
				}
			}
			finally
			{
				System.Buffers.ArrayPool<int>.Shared.Return( cXmin );
				System.Buffers.ArrayPool<int>.Shared.Return( cXmax );
				System.Buffers.ArrayPool<int>.Shared.Return( cYmin );
				System.Buffers.ArrayPool<int>.Shared.Return( cYmax );
			}
		}
		finally
		{
			System.Buffers.ArrayPool<int>.Shared.Return( r0 );
			System.Buffers.ArrayPool<int>.Shared.Return( rowEnd );
			System.Buffers.ArrayPool<int>.Shared.Return( root );
			System.Buffers.ArrayPool<int>.Shared.Return( runClusterMap );
			System.Buffers.ArrayPool<int>.Shared.Return( rowStart );
		}
	}

	// Union-find helpers (path halving) shared by the run-based connected-component scans.
	internal static int FindRun( int[] parent , int run )
	{
		// Path halving: each step links the node to its grandparent before moving up, which
		// shortens later searches.
		while ( parent[ run ] != run )
		{
			parent[ run ] = parent[ parent[ run ] ];
			run = parent[ run ];
		}
		return run;
	}

	/// <summary>
	/// Both roots are found first; runs already in one cluster return without change.
	/// </summary>
	internal static void UnionRuns( int[] parent , int a , int b )
	{
		int ra = FindRun( parent , a );
		int rb = FindRun( parent , b );
		if ( ra == rb )
			return;
		// Root is always the cluster minimum: runs are numbered in row-major order,
		// so components are numbered top-left first.
		if ( ra < rb )
			parent[ rb ] = ra;
		else
			parent[ ra ] = rb;
	}

	/// <summary>
	/// Clears every row whose index is a multiple of modulus, and on the other rows every column
	/// whose index is a multiple of modulus, cutting a background grid through the map. With
	/// modulus 12, rows and columns 0, 12, 24 and so on become 0. A modulus of 0 makes y % modulus
	/// throw DivideByZeroException.
	/// </summary>
	public static void ApplySliceMask( byte[] fgMap , int width , int height , int modulus )
	{
		for ( int y = 0 ; y < height ; y++ )
		{
			// Whole rows are cleared with Array.Clear; the remaining rows are cleared only at the
			// grid columns.
			if ( y % modulus == 0 )
			{
				Array.Clear( fgMap , y * width , width );
				continue;
			}
			int rowOffset = y * width;
			for ( int x = 0 ; x < width ; x += modulus )
				fgMap[ rowOffset + x ] = 0;
		}
	}

	void CreateFrom( Mat mat , float threshold = -1 , bool useBGCorrect = false , float BGCorrect_Radius = 7 , int minAboveBg = 15 , int MinThreshold = 0 , bool CreateLinks = true , bool Slice = false , bool RemoveIsolatedPixels = true , int ShorterDimSize = 1 , bool useFillCloseEllipses = true , int maxThreshold = 0 )
	{
		// An empty or null mat returns early and leaves Width, Height and ThreshTable unset.
		if ( mat is null || mat.Empty() )
			return;

		Size = new Size( mat.Width , mat.Height );

		byte[ , ] grayBy2Array = CoreImageLoader.CoreLogicMath.MatToByteGrid( mat );

		Height = mat.Height;
		Width = mat.Width;
		_Points = Array.Empty<Point>();

		// With background correction, the threshold argument is replaced by -1; only this branch
		// closes and fills shapes.
		if ( useBGCorrect == true )
		{
			ThreshTable = CoreImageLoader.CoreLogicMath.BuildForegroundMap( grayBy2Array , Width , Height , (int)BGCorrect_Radius , minAboveBg , MinThreshold , true , -1 , maxThreshold );
			if ( useFillCloseEllipses )
			{
				CoreImageLoader.CoreLogicMath.CloseEllipses( ThreshTable , Width , Height , passes: 4 );
				CoreImageLoader.CoreLogicMath.FillEllipses( ThreshTable , Width , Height );
			}
			// Slicing runs after closing and filling, so its grid lines remain in the final map.
			if ( Slice == true )
				ApplySliceMask( ThreshTable , Width , Height , _sliceModulus );
		}
		else
		{
			ThreshTable = CoreImageLoader.CoreLogicMath.BuildForegroundMap( grayBy2Array , Width , Height , (int)BGCorrect_Radius , minAboveBg , MinThreshold , false , (int)threshold , maxThreshold );
			if ( Slice == true )
				ApplySliceMask( ThreshTable , Width , Height , _sliceModulus );
		}
	}

	/// <summary>
	/// Applies the optional touching-object split to the finished foreground map.
	/// </summary>
	internal int[] SplitTouchingObjectsByShape( CropImageSettings settings , List<RectangleF>? sizeRejected = null )
	{
		// Replaces ThreshTable with the split map and returns the label array the utility
		// produced.
		ThreshTable = SegmentationUtils.SplitTouchingObjectsByShape( ThreshTable , Width , Height , settings , out int[] labels , sizeRejected );
		return labels;
	}

	/// <summary>
	/// Applies only object-splitting operations after segmentation. Any other algorithm
	/// leaves the foreground unchanged.
	/// </summary>
	internal int[]? ApplyPostThresholdSplitting( CropImageSettings settings , NuclearSplittingAlgorithm algorithm , Mat source , int backgroundRadius , int edgeDelta , int coreDelta , byte[] validityMask , int[]? adaptiveClumps = null , List<RectangleF>? sizeRejected = null )
	{
		// In adaptive Otsu mode, ShapeWatershed returns the caller's adaptiveClumps, which may be
		// null, and leaves ThreshTable untouched. IntensityWatershed runs the non-legacy intensity
		// split, and any other algorithm returns null.
		if ( algorithm == NuclearSplittingAlgorithm.ShapeWatershed )
			return settings.AdaptiveOtsuMode ? adaptiveClumps : SplitTouchingObjectsByShape( settings , sizeRejected );
		if ( algorithm == NuclearSplittingAlgorithm.IntensityWatershed )
			return SplitUsingIntensityCenters( settings , source , backgroundRadius , edgeDelta , coreDelta , validityMask , false );
		return null;
	}

	internal int[] SplitUsingIntensityCenters( CropImageSettings settings , Mat source , int backgroundRadius , int edgeDelta , int coreDelta , byte[]? validityMask = null , bool legacy = false )
	{
		// The source is binned again with the factor from construction, so it lines up pixel for
		// pixel with ThreshTable; the validity mask is binned only for 16-bit sources.
		byte[]? binnedValidity = null;
		int binningFactor = Math.Max( 1 , (int)BinningUsed );
		using Mat binnedSource = source.Depth() == MatType.CV_16U
			? validityMask is null ? CoreImageLoader.CoreLogicMath.ResizeGray16ByFactor( source , binningFactor ) : CoreImageLoader.CoreLogicMath.ResizeGray16ByFactor( source , binningFactor , validityMask , out binnedValidity )
			: CoreImageLoader.CoreLogicMath.ResizeGray8ByFactor( source , binningFactor );
		// Labels are taken before ThreshTable is replaced, so the returned array describes the
		// components as they were before splitting.
		int[] labels = SegmentationUtils.LabelFourConnected( ThreshTable , Width , Height );
		if ( legacy )
		{
			// The legacy path rebuilds the map with the dense processor, passing the current
			// ThreshTable as its fallback, and uses a background radius of at least 3.
			int backgroundCorrectionPercent = Segmentation.ResolveDenseNucleiBackgroundCorrectionPercent( settings );
			ThreshTable = binnedSource.Depth() == MatType.CV_16U
				? DenseNucleiProcessor.BuildForegroundMap16( binnedSource , Math.Max( 3 , backgroundRadius ) , edgeDelta , coreDelta , settings.MinAreaPixels , settings.MaxAreaPixels , ThreshTable , out _ , out byte[] origins , out _ , backgroundCorrectionPercent , binnedValidity )
				: DenseNucleiProcessor.BuildForegroundMap( binnedSource , Math.Max( 3 , backgroundRadius ) , edgeDelta , coreDelta , settings.MinAreaPixels , settings.MaxAreaPixels , ThreshTable , out _ , out origins , backgroundCorrectionPercent );
			// These origins are what ApplyDenseOrigin later reads to classify objects.
			DenseSplitForeground = origins;
			if ( settings.UseFillCloseEllipses )
				DenseNucleiProcessor.ApplyFinalEllipseCleanup( ThreshTable , Width , Height , 4 , settings.MaxAreaPixels , binnedValidity );
		}
		else
			ThreshTable = DenseNucleiProcessor.SplitByIntensityWatershed( binnedSource , ThreshTable , settings , backgroundRadius , edgeDelta , coreDelta , binnedValidity );
		return labels;
	}

	private byte[] CopyBaseForeground( byte[] baseForeground , byte[]? validityMask )
	{
		// Width and Height must already be set, because the length check uses them. The input is
		// cloned so the validity mask, slicing and later splitting never change the caller's
		// array.
		int pixelCount = checked( Width * Height );
		// A mismatched external layer must never be padded or truncated into a
		// plausible-looking segmentation result.
		if ( baseForeground.Length != pixelCount )
			throw new ArgumentException( $"Adaptive Otsu foreground has {baseForeground.Length} pixels but the binned threshold image is {Width}x{Height}." , nameof( baseForeground ) );
		byte[] result = (byte[])baseForeground.Clone();
		CoreImageLoader.CoreLogicMath.ApplyValidityMask( result , validityMask , pixelCount );
		return result;
	}

	internal ThreshImage( byte[] adaptiveOtsuForeground , int sourceWidth , int sourceHeight , float binMat , bool slice = false )
	{
		// Builds the map straight from a foreground array without reading any image. Width and
		// Height are the source size divided by the factor, with a minimum of 1, so a 1001-pixel
		// width with binMat 4 needs a foreground exactly 250 pixels wide. The slice modulus is
		// always the static default, since there is no override parameter.
		ArgumentNullException.ThrowIfNull( adaptiveOtsuForeground );
		BinningUsed = binMat;
		int binningFactor = Math.Max( 1 , (int)binMat );
		Width = Math.Max( 1 , sourceWidth / binningFactor );
		Height = Math.Max( 1 , sourceHeight / binningFactor );
		Size = new Size( Width , Height );
		_Points = Array.Empty<Point>();
		ThreshTable = CopyBaseForeground( adaptiveOtsuForeground , null );
		if ( slice )
			ApplySliceMask( ThreshTable , Width , Height , _sliceModulus );
	}

	/// <summary>Creates the image from a caller-supplied foreground sized like <paramref name="image"/>.</summary>
	private void CreateAdaptiveOtsu( Mat image , byte[] foreground , byte[]? validityMask , bool slice )
	{
		// Dimensions are set before the copy because CopyBaseForeground validates the array length
		// against them.
		Size = new Size( image.Width , image.Height );
		Width = image.Width;
		Height = image.Height;
		_Points = Array.Empty<Point>();
		ThreshTable = CopyBaseForeground( foreground , validityMask );
		if ( slice )
			ApplySliceMask( ThreshTable , Width , Height , _sliceModulus );
	}

	void CreateDenseFrom( Mat mat , float threshold , float backgroundRadius , int minAboveBackground , int minimumThreshold , bool useBackgroundCorrection , int maxThreshold , int edgeDelta , int coreDelta , int backgroundCorrectionPercent , int minArea , int maxArea , bool fillCloseEllipses , bool slice , byte[]? baseForeground = null )
	{
		// The fallback is either a plain threshold map, built with threshold -1 when background
		// correction is on, or a copy of the supplied foreground. The dense processor gets a
		// rounded background radius of at least 3, for example 7.6 becomes 8, and the fallback
		// radius is at least 1.
		if ( mat is null || mat.Empty() )
			return;
		Size = new Size( mat.Width , mat.Height );
		Height = mat.Height;
		Width = mat.Width;
		_Points = Array.Empty<Point>();
		// The 8-bit map builder's result is cloned, so ThreshTable never shares an array with it.
		byte[] fallback = baseForeground is null
			? (byte[])CoreImageLoader.CoreLogicMath.BuildForegroundMap( CoreImageLoader.CoreLogicMath.MatToByteGrid( mat ) , Width , Height , Math.Max( 1 , (int)Math.Round( backgroundRadius ) ) , minAboveBackground , minimumThreshold , useBackgroundCorrection , useBackgroundCorrection ? -1 : (int)threshold , maxThreshold ).Clone()
			: CopyBaseForeground( baseForeground , null );
		// The dense processor's origin bytes are stored for ApplyDenseOrigin; ellipse cleanup uses
		// a max area of at least 1.
		ThreshTable = DenseNucleiProcessor.BuildForegroundMap( mat , Math.Max( 3 , (int)Math.Round( backgroundRadius ) ) , edgeDelta , coreDelta , minArea , maxArea , fallback , out _ , out byte[] origins , backgroundCorrectionPercent );
		DenseSplitForeground = origins;
		if ( fillCloseEllipses )
			DenseNucleiProcessor.ApplyFinalEllipseCleanup( ThreshTable , Width , Height , 4 , Math.Max( 1 , maxArea ) );
		if ( slice )
			ApplySliceMask( ThreshTable , Width , Height , _sliceModulus );
	}

	void CreateFrom16( Mat mat , float threshold = -1f , bool useBGCorrect = false , float BGCorrect_Radius = 7f , float minAboveBg = 15f , int minThreshold = 0 , bool createLinks = true , bool slice = false , bool removeIsolatedPixels = true , int shorterDimSize = 1 , bool useFillCloseEllipses = true , int maxThreshold = 0 , byte[]? validityMask = null )
	{
		// Unlike the 8-bit path, the float threshold and background-correction flag go to the
		// 16-bit builder unchanged, along with the validity mask.
		if ( mat is null || mat.Empty() )
			return;
		Size = new Size( mat.Width , mat.Height );
		Height = mat.Height;
		Width = mat.Width;
		_Points = Array.Empty<Point>();
		ThreshTable = CoreImageLoader.CoreLogicMath.BuildForegroundMap16( mat , (int)BGCorrect_Radius , minAboveBg , minThreshold , useBGCorrect , threshold , maxThreshold , true , true , validityMask );
		if ( useBGCorrect && useFillCloseEllipses )
		{
			CoreImageLoader.CoreLogicMath.CloseEllipses( ThreshTable , Width , Height , passes: 4 );
			CoreImageLoader.CoreLogicMath.FillEllipses( ThreshTable , Width , Height );
			// The validity mask is applied again after closing and filling, so it is the last step
			// to touch the map before slicing.
			CoreImageLoader.CoreLogicMath.ApplyValidityMask( ThreshTable , validityMask , checked( Width * Height ) );
		}
		if ( slice )
			ApplySliceMask( ThreshTable , Width , Height , _sliceModulus );
	}

	void CreateDenseFrom16( Mat mat , float threshold , float backgroundRadius , float minAboveBackground , int minimumThreshold , bool useBackgroundCorrection , int maxThreshold , int edgeDelta , int coreDelta , int backgroundCorrectionPercent , int minArea , int maxArea , bool fillCloseEllipses , bool slice , byte[]? validityMask , byte[]? baseForeground = null )
	{
		// Mirrors CreateDenseFrom for 16-bit input, but passes the validity mask through. The
		// objects produced by the dense builder also go to the final ellipse cleanup.
		if ( mat is null || mat.Empty() )
			return;
		Size = new Size( mat.Width , mat.Height );
		Height = mat.Height;
		Width = mat.Width;
		_Points = Array.Empty<Point>();
		byte[] fallback = baseForeground is null
			? CoreImageLoader.CoreLogicMath.BuildForegroundMap16( mat , Math.Max( 1 , (int)Math.Round( backgroundRadius ) ) , minAboveBackground , minimumThreshold , useBackgroundCorrection , useBackgroundCorrection ? -1 : threshold , maxThreshold , true , true , validityMask )
			: CopyBaseForeground( baseForeground , validityMask );
		// The supplied base foreground is copied with the validity mask applied, whereas the 8-bit
		// dense path copies it without a mask.
		ThreshTable = DenseNucleiProcessor.BuildForegroundMap16( mat , Math.Max( 3 , (int)Math.Round( backgroundRadius ) ) , edgeDelta , coreDelta , minArea , maxArea , fallback , out _ , out byte[] origins , out SegObjects denseObjects , backgroundCorrectionPercent , validityMask );
		DenseSplitForeground = origins;
		if ( fillCloseEllipses )
			DenseNucleiProcessor.ApplyFinalEllipseCleanup( ThreshTable , Width , Height , 4 , Math.Max( 1 , maxArea ) , validityMask , null , denseObjects );
		if ( slice )
			ApplySliceMask( ThreshTable , Width , Height , _sliceModulus );
	}
}
