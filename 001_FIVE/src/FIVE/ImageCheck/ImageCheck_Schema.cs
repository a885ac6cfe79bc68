/*
 * Defines the label sets offered while reviewing points, and the annotation records attached to
 * them. A schema keeps its labels in an ordered list and also indexes them by their one-character
 * default key and by the text of their Value. The Add overloads fill all three together, so a
 * repeated key or value makes Dictionary.Add throw ArgumentException. ActiveSchema starts as the
 * built-in neuronal set, and Load returns that set when a file cannot be read. An annotation
 * stores its colour as an RGB int array so that it serializes, and its Color property converts to
 * and from Scalar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FIVE.ImageCheck
{

    using System.IO;
    using System.Xml.Serialization;

    using FIVE.Geometry;

    public class ImageCheck_Annotation_Schema : IEnumerable<ImageCheck_Annotation>
    {

        private List<ImageCheck_Annotation> _List;
        private Dictionary<Char, ImageCheck_Annotation> _DictMod;
        private Dictionary<string, ImageCheck_Annotation> _DictValue;

        public string Name { get; set; }

        /// <summary>
        /// Static and shared: it is built once with the ten built-in labels when the type is first
        /// used.
        /// </summary>
        public static ImageCheck_Annotation_Schema ActiveSchema = ImageCheck_Annotation_Schema.Neuronal_Schema();

        public static ImageCheck_Annotation_Schema Neuronal_Schema()
        {
            // Each initializer row calls the Add overload that takes a Scalar: the second column
            // is the Value and 1 is the Default_Button. The keys '0' to '9' must stay distinct.
            return new ImageCheck_Annotation_Schema
            {
                { "Neurons", "Unique 0", Scalar.LightGray, '0', 1 },
                { "Neurons", "Poor focus", Scalar.DarkRed, '1', 1 },
                { "Neurons", "No Neurons or dead", Scalar.Purple, '2', 1 },
                { "Neurons", "Overgrown", Scalar.DarkOliveGreen, '3', 1 },
                { "Neurons", "Unsure", Scalar.Yellow, '4', 1 },
                { "Neurons", "Straight neurites or not adhered", Scalar.Orange, '5', 1 },
                { "Neurons", "Degenerated axons", Scalar.Pink, '6', 1 },
                { "Neurons", "Retraction bulbs", Scalar.LightBlue, '7', 1 },
                { "Neurons", "Intact axons", Scalar.LightGreen, '8', 1 },
                { "Neurons", "Short axons", Scalar.White, '9', 1 },
            };
        }

        public ImageCheck_Annotation_Schema()
        {
            _List = new List<ImageCheck_Annotation>();
            _DictMod = new Dictionary<char, ImageCheck_Annotation>();
            _DictValue = new Dictionary<string, ImageCheck_Annotation>();
        }

        /// <summary>
        /// Gets the image check annotation from the Value
        /// </summary>
        public ImageCheck_Annotation FromValue( string Value)
        { if (_DictValue.ContainsKey(Value))
                return _DictValue[Value];
            return null;
        }

        /// <summary>
        /// An unknown key returns the first label instead of null; on an empty schema First throws
        /// InvalidOperationException.
        /// </summary>
        public ImageCheck_Annotation FromModifier(char mod_key)
        {
            if (_DictMod.ContainsKey(mod_key))
                return _DictMod[mod_key];
            return _List.First();
        }

        /// <summary>
        /// With no key given, the default ':' is used, so a second label added this way collides in
        /// _DictMod and throws.
        /// </summary>
        public void Add(string Name, object Value, char DefaultKey = ':', object DefaultButton = null)
        {
           ImageCheck_Annotation I= new ImageCheck_Annotation()
            {   Name = Name, Value = Value, Default_Key = DefaultKey, Default_Button = DefaultButton, Color  = Scalar.White };
            Add( I);
        }

        public void Add(string Name, object Value, Scalar Color, char DefaultKey = ':', object DefaultButton = null)
        {
            ImageCheck_Annotation I = new ImageCheck_Annotation()
            { Name = Name, Value = Value, Default_Key = DefaultKey, Default_Button = DefaultButton, Color = Color };
            Add(I);
        }

        /// <summary>
        /// The list is added to before the two dictionaries, so FromModifier's fallback and
        /// GetAsText follow insertion order.
        /// </summary>
        public void Add(ImageCheck_Annotation Annotation)
        {
             _List.Add(Annotation);
            _DictMod.Add(Annotation.Default_Key, Annotation);
            _DictValue.Add(Annotation.Value.ToString(), Annotation);
        }

        /// <summary>
        /// One line per label: in the neuronal set the second line reads "Neurons", tab, "1", tab,
        /// "Poor focus".
        /// </summary>
        public string GetAsText(string delim = "\t")
        {
            return string.Join("\r\n", from z in _List select
                z.Name + delim + z.Default_Key + delim + z.Value  );
        }

        /// <summary>
        /// Any failure, such as a missing file or bad XML, returns a fresh neuronal schema;
        /// ActiveSchema is not changed here.
        /// </summary>
        public static ImageCheck_Annotation_Schema Load( string Path)
        {
            try
            {


                XmlSerializer serializer = new XmlSerializer(typeof(ImageCheck_Annotation_Schema));
                using (FileStream stream = new FileStream(Path, FileMode.Open))
                {
                    ImageCheck_Annotation_Schema L = (ImageCheck_Annotation_Schema)serializer.Deserialize(stream);
                    stream.Close();
                    return L;
                } 
            }
            catch
            {
                return Neuronal_Schema();
            }
        }

        /// <summary>
        /// Overwrites the file at Path, and serializer or I/O exceptions reach the caller.
        /// </summary>
        public void Save(string Path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ImageCheck_Annotation_Schema));
            using (StreamWriter w = new StreamWriter(Path))
            {
                serializer.Serialize(w, this);
                w.Close();
            }
        }

        public IEnumerator<ImageCheck_Annotation> GetEnumerator()
        {
            return _List.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _List.GetEnumerator();
        }

    }

    public class ImageCheck_Annotation
    {
        /// <summary>
        /// A Score of NaN means unscored, and ToString then leaves it out.
        /// </summary>
        public  ImageCheck_Annotation()
        {
            Ignore = false;
            Score = float.NaN;
            Note = "";
            Name = "";
            Value = "";
            Color = Scalar.MintCream;
        }

        public string Name { get; set; }
        public object Value { get; set; }

        [XmlIgnore]
        public bool DisallowSkip;

        public char Default_Key { get; set; }
        public object Default_Button { get; set; }

        public float Score { get; set; }
        public string Note { get; set; }
        public bool Ignore { get; set; }

        public ImageCheckScope Scope { get; set; }
        public AnnotationOrigin Origin { get; set; }

        /// <summary>
        /// FColor holds the R, G and B values set through Color; the getter rebuilds from the first
        /// three entries, and a null array gives Scalar.Empty.
        /// </summary>
        public int[] FColor { get; set; }
        [XmlIgnore]
        public Scalar Color{
            get {
                if (FColor == null)
                    return Scalar.Empty;
                return Scalar.FromArgb(FColor[0], FColor[1], FColor[2]); }
            set { FColor = new int[] { value.R, value.G, value.B }; } }

        public string Report()
        {
            return Default_Key + " = " + Name + " / " + Value;
        }

        /// <summary>
        /// Example: Value "Bad", Score 0.5 and Name "General" give "Bad (0.50) : General".
        /// </summary>
        public override string ToString()
        {
            StringBuilder S = new StringBuilder();
            S.Append(this.Value);
            if (!float.IsNaN(Score))
            {
                S.Append(' ');
                S.Append('(');
                S.AppendFormat("{0:0.00}", Score);
                S.Append(')');
            }
            if (!string.IsNullOrEmpty(Name))
            {
                S.Append(" : ");
                S.Append(Name);
            }
            return S.ToString();
        }

        /// <summary>
        /// Shared static instances; IsBad on a point matches by Bad.Value and not by reference.
        /// </summary>
        public static ImageCheck_Annotation Bad = new ImageCheck_Annotation() { Name = "General", Value = "Bad", Color = Scalar.Red};
        public static ImageCheck_Annotation Good = new ImageCheck_Annotation() { Name = "General", Value = "Good", Color = Scalar.LightGreen };

    }

}
