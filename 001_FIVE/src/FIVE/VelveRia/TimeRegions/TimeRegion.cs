/*
 * Declares an enum with three possible sources for a time region: user, detected or imported.
 */
namespace FIVE.VelveRia.TimeRegions;

public enum TimeRegionSource { User, Detected, Imported }
