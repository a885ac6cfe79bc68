/*
 * Lists the grouping levels for showing metadata: well, row, column or plate, plus Auto.
 */
namespace FiveAvalonia.ViewModels.MetadataEditor;

public enum MetadataDisplayMode { Auto, Well, Row, Column, Plate }
