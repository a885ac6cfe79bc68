/*
 * Holds the records that keep prior state for undoing image-check and wavelength edits. An
 * annotation snapshot copies an annotation's fields, and Restore or ToAnnotation writes them back
 * later. The undo-action records pair a well and point list with what to put back, and the
 * wavelength snapshot keeps one snapshot per row.
 */
using System.Text.Json;
using FiveAvalonia.Mvvm;
using FIVE;
using FIVE.VelveRia;
using Avalonia.Media;

namespace FiveAvalonia.ViewModels
{
    public sealed partial class RaftCalibrationViewModel : ObservableObject
    {
        /// <summary>
        /// Immutable copy of an annotation's fields, so later edits to the live annotation leave
        /// the saved state as it was.
        /// </summary>
        private sealed record ImageCheckAnnotationSnapshot(
            string Name,
            object Value,
            char DefaultKey,
            object DefaultButton,
            float Score,
            string Note,
            bool Ignore,
            int[]? FColor,
            FIVE.ImageCheck.ImageCheckScope Scope,
            FIVE.ImageCheck.AnnotationOrigin Origin)
        {
            /// <summary>
            /// FColor is copied with ToArray, so changing the annotation's array afterwards does
            /// not change the snapshot.
            /// </summary>
            public static ImageCheckAnnotationSnapshot Capture(FIVE.ImageCheck.ImageCheck_Annotation annotation) =>
                new(
                    annotation.Name,
                    annotation.Value,
                    annotation.Default_Key,
                    annotation.Default_Button,
                    annotation.Score,
                    annotation.Note,
                    annotation.Ignore,
                    annotation.FColor?.ToArray(),
                    annotation.Scope,
                    annotation.Origin);

            /// <summary>
            /// Builds a new annotation and fills it through Restore, so both paths set the same
            /// fields in the same way.
            /// </summary>
            public FIVE.ImageCheck.ImageCheck_Annotation ToAnnotation()
            {
                var annotation = new FIVE.ImageCheck.ImageCheck_Annotation();
                Restore(annotation);
                return annotation;
            }

            public void Restore(FIVE.ImageCheck.ImageCheck_Annotation annotation)
            {
                // Null strings and objects come back as empty strings, so a restored annotation
                // never holds null in these fields.
                annotation.Name = Name ?? "";
                annotation.Value = Value ?? "";
                annotation.Default_Key = DefaultKey;
                annotation.Default_Button = DefaultButton ?? "";
                annotation.Score = Score;
                annotation.Note = Note ?? "";
                annotation.Ignore = Ignore;
                // Copies the array again, so several restores from one snapshot never share an
                // array.
                annotation.FColor = FColor?.ToArray();
                annotation.Scope = Scope;
                annotation.Origin = Origin;
            }
        }

        private sealed partial record RemoveImageCheckPointUndoAction : ImageCheckUndoAction;

        /// <summary>
        /// Keeps the point, its annotation before the edit, and the labels before and after it.
        /// </summary>
        private sealed record RestoreImageCheckAnnotationUndoAction(
            FIVE.VelveRia.XDCE_ImageGroup Well,
            FIVE.ImageCheck.ImageCheck_PointList PointList,
            FIVE.ImageCheck.ImageCheck_Point Point,
            ImageCheckAnnotationSnapshot PreviousAnnotation,
            string PreviousLabel,
            string NewLabel
        ) : ImageCheckUndoAction(Well, PointList);

        /// <summary>
        /// Carries only the well and point list that the base action takes.
        /// </summary>
        private sealed record RestoreImageCheckListUndoAction(
            FIVE.VelveRia.XDCE_ImageGroup Well,
            FIVE.ImageCheck.ImageCheck_PointList PointList
        ) : ImageCheckUndoAction(Well, PointList);

        private sealed record WavelengthInfoUndoSnapshot(IReadOnlyList<WavelengthRowSnapshot> Rows)
        {
            /// <summary>
            /// Captures every row in order into a list, so the snapshot stays fixed if the source
            /// sequence changes later.
            /// </summary>
            public static WavelengthInfoUndoSnapshot Capture(IEnumerable<WavelengthRow> rows) =>
                new(rows.Select(WavelengthRowSnapshot.Capture).ToList());
        }
    }
}
