namespace FIVE.VelveRia.TimeRegions;

/// <summary>
/// Circle and Line are defined by two points; every other shape needs at least three.
/// </summary>
public enum TimeRegionShape { Polygon, Rectangle, Triangle, Circle, Ellipse, Line }
public enum TimeRegionSource { User, Detected, Imported }
public enum TimeRegionDriftScope { Movie, All }
public enum TimeRegionDriftModel { RigidTranslation, SimilarityFixedScale }
