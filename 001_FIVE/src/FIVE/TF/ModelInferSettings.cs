/*
 * Holds model inference options, two model paths and two flags; ModelPath returns the
 * classification path when ActiveType_Classify is set and the measure path otherwise.
 */
namespace FIVE.TF
{
    public sealed class ModelInferSettings
    {
        public bool cmPerformClassifications { get; set; } = false;
        public bool cmRecordBackAnnotations { get; set; } = false;
        public string ModelPath_Classification { get; set; } = string.Empty;
        public string ModelPath_Measure { get; set; } = string.Empty;

        public bool ActiveType_Classify { get; set; }
        public string ModelPath => ActiveType_Classify ? this.ModelPath_Classification :  this.ModelPath_Measure;

        /// <summary>
        /// Every flag is false and both paths are empty.
        /// </summary>
        public static ModelInferSettings Default01()
        {
            return new ModelInferSettings();
        }


    }
}
