namespace FIVE.ImageCheck
{
    /// <summary>
    /// The shape of the referenced object that the ImageCheck relates to
    /// </summary>
    public enum ImageCheckShape
    {
        /// <summary>
        /// Scope and shape values are separate axes; a check carries one of each.
        /// </summary>
        Point,
        Ellipse,
        Circle,
        Triangle,
        Rectangle,
        Polygon
    }

    /// <summary>
    /// The level of the context that this ImageCheck relates to
    /// </summary>
    public enum ImageCheckScope
    {
        /// <summary>
        /// Scopes run from a single cell up to the whole plate.
        /// </summary>
        Auto,
        Cell,
        Raft,
        FOV,
        Well,
        Row,
        Column,
        Plate
    }

   
    /// <summary>
    /// Stores where the annotation originated from. 
    /// Model from an unreviewed automated prediction 
    /// Manual from a manually made annotation
    /// </summary>
    public enum AnnotationOrigin
    {
        Unspecified,
        Model,
        /// <summary>
        /// ManualNew is a fresh manual annotation; ManualOverride replaces a model one.
        /// </summary>
        ManualNew,
        ManualOverride
    }
}
