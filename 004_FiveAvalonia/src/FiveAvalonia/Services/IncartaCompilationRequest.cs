/*
 * Bundles database, output folder, row window, chosen INCARTA analyses and wavelength-renaming
 * flag into one request.
 */
using FIVE.VelveRia;

namespace FiveAvalonia.Services;

public sealed record IncartaCompilationRequest(
    INCELL_DB Database,
    string OutputFolder,
    int StartIndex,
    int MaxRows,
    IReadOnlyList<INCARTA_Analysis_Folder> Analyses,
    bool RenameWavelengths);
