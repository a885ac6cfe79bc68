using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace FIVE.VelveRia;

public class wvDisplayParams
{
    private List<wvDisplayParam> _List;

    /// <summary>
    /// This is one shared static path in the temp folder, so every caller of Load() and Save() uses
    /// the same file.
    /// </summary>
    public static string DefaultPath = Path.Combine(Path.GetTempPath(), "FIVToolsCal_settings.xml");

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(ColorCalcTypeStr);
        sb.Append(" ");
        sb.Append(UseClipping);
        sb.Append(" ");
        sb.Append(ClippingExpand_positive);
        sb.Append(",");
        sb.Append(ClippingExpand_negative);
        sb.Append(" ");
        // Only active channels appear, joined by '|'. With no active channel this part is empty.
        var items = string.Join("|", Actives.Select(x => x.ToString()));
        sb.Append(items);

        // ClippingConfig section
        if (ClipConfig != null)
        {
            sb.Append(" clip:");
            sb.Append(ClipConfig.Enabled);
            sb.Append(',');
            sb.Append(ClipConfig.PositiveClip_WavelengthIndex);
            sb.Append(',');
            // G9 with the invariant culture keeps the full float value and always uses '.' as the
            // decimal mark, so the ',' separators in this section stay unambiguous.
            sb.Append(ClipConfig.PositiveClip_Threshold.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(ClipConfig.PositiveClip_Expansion);
            sb.Append(',');
            sb.Append(ClipConfig.NegativeClip_WavelengthIndex);
            sb.Append(',');
            sb.Append(ClipConfig.NegativeClip_Threshold.ToString("G9", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(ClipConfig.NegativeClip_Expansion);
            sb.Append(',');
            sb.Append(ClipConfig.OnnxClip_Enabled);
            sb.Append(',');
            sb.Append(ClipConfig.OnnxClip_WavelengthIndex);
            sb.Append(',');
            sb.Append(ClipConfig.OnnxClip_Threshold);
            sb.Append(',');
            sb.Append(ClipConfig.OnnxClip_Direction);
            sb.Append(',');
            sb.Append(ClipConfig.OnnxClip_Expansion);
            sb.Append(',');
            sb.Append(ClipConfig.OnnxClip_ModelPath);
            sb.Append(',');
            sb.Append(ClipConfig.OnnxClip_MetaPath);
        }
        return sb.ToString();
    }


    /// <summary>
    /// XmlSerializer writes and reads the channels through this public get/set pair. Read-only
    /// members such as Actives, Tracings and Count are not saved.
    /// </summary>
    public List<wvDisplayParam> List
    {
        get { return _List; }
        set { _List = value; }
    }
    /// <summary>
    /// Each call filters the list again and returns a new list, so adding to the result does not
    /// change _List.
    /// </summary>
    public List<wvDisplayParam> Actives => _List.Where(x => x.Active).ToList();
    public List<wvDisplayParam> Tracings => _List.Where(x => x.ObjectAnalysis).ToList();
    public string ColorCalcTypeStr { get; set; }
    public bool UseClipping { get; set; }
    public int ClippingExpand_positive { get; set; }
    public int ClippingExpand_negative { get; set; }
    public bool UseSquareMode { get; set; }
    public ClippingConfig ClipConfig { get; set; } = new ClippingConfig();
    public int Count => _List.Count;
    public wvDisplayParam this[int index] => _List[index];
    /// <summary>
    /// XmlSerializer needs this public parameterless constructor to create the object on Load.
    /// </summary>
    public wvDisplayParams()
    {
        _List = new List<wvDisplayParam>();
    }
    public IEnumerator<wvDisplayParam> GetEnumerator()
    {
        return _List.GetEnumerator();
    }
    public void Add(wvDisplayParam wvDisplayParam)
    {
        _List.Add(wvDisplayParam);
    }

    public static wvDisplayParams Load()
    {

        return Load(wvDisplayParams.DefaultPath);
    }
    public static wvDisplayParams Load(string Path)
    {
        if (System.IO.File.Exists(Path))
        {
            try
            {
                using (var fs = File.OpenRead(Path))
                {
                    var xsl = new XmlSerializer(typeof(wvDisplayParams));
                    var wdp = (wvDisplayParams?)xsl.Deserialize(fs);

                    if (wdp != null)
                    {
                        // A file that holds no channels still gets one active channel, so Actives
                        // is never empty after loading an existing file.
                        if (wdp.Count == 0)
                        {
                            wdp.Add(new wvDisplayParam { Active = true, Brightness = 2, Color = "FFFFFF", wvIdx = 0, ObjectAnalysis = false, Threshold = 128 });
                        }

                        return wdp;
                    }
                }
            }
            catch
            {

            }

        }

        // Fallback set: five channels with wvIdx 0 to 4, where only channel 0 is active and none
        // is traced.
        var wdParams = new wvDisplayParams();
        wdParams.Add(new wvDisplayParam { Active = true, Brightness = 2, Color = "FFFFFF", wvIdx = 0, ObjectAnalysis = false, Threshold = 128 });
        wdParams.Add(new wvDisplayParam { Active = false, Brightness = 2, Color = "FFFFFF", wvIdx = 1, ObjectAnalysis = false, Threshold = 128 });
        wdParams.Add(new wvDisplayParam { Active = false, Brightness = 2, Color = "FFFFFF", wvIdx = 2, ObjectAnalysis = false, Threshold = 128 });
        wdParams.Add(new wvDisplayParam { Active = false, Brightness = 2, Color = "FFFFFF", wvIdx = 3, ObjectAnalysis = false, Threshold = 128 });
        wdParams.Add(new wvDisplayParam { Active = false, Brightness = 2, Color = "FFFFFF", wvIdx = 4, ObjectAnalysis = false, Threshold = 128 });

        return wdParams;
    }
    public void Save()
    {
        Save(wvDisplayParams.DefaultPath);
    }
    public void Save(string Path)
    {
        // Any existing file at this path is overwritten.
        using (var sw = new StreamWriter(Path))
        {
            var xsl = new XmlSerializer(this.GetType());
            xsl.Serialize(sw, this);
            sw.Flush();
        }
    }
}
