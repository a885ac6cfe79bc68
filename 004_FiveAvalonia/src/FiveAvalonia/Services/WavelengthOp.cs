namespace FiveAvalonia.Services;

/// <summary>gbl_edit's POST body. One object, every field optional:
/// op;well;fov;out plus exclude[].{well,fov} and fields[] flat at the top level;
/// channels[].{wv,gain,black[,name,hex,active]} at the top level. One spec type
/// serves every op: "list" uses out (+ exclude), "edit"/"edit_well"/"edit_folder"
/// use channels and the target key their own op requires.</summary>
public sealed class WavelengthOpSpec
{
    /// <summary>
    /// Null when the body omits it. The value picks which of the other members gbl_edit reads:
    /// "list" reads Out and Exclude, and the edit ops read Channels plus their own target key.
    /// </summary>
    public string? Op { get; set; }
    public string? Well { get; set; }
    /// <summary>
    /// Nullable so that an absent FOV stays distinguishable from FOV 0, which is a real normalized
    /// field.
    /// </summary>
    public int? Fov { get; set; }
    // Output page name, no extension ("" = a date+time stamped default).
    public string? Out { get; set; }
    public List<WavelengthFieldSpec>? Exclude { get; set; }
    // "edit": explicit fields to edit (the Analysis Bulk edit tool passes
    // whatever the user marked). When non-empty, ONLY these fields are edited;
    // empty/absent = the whole default pick.
    public List<WavelengthFieldSpec>? Fields { get; set; }
    public List<WavelengthChannelSpec>? Channels { get; set; }
}

/// <summary>One wavelength's new Gain/Black as edited on the Gain Black page.
/// Active=false round-trips the panel's "Off" toggle, which means "no change"
/// in gbl_edit: disabled rows never update a spot.</summary>
public sealed class WavelengthChannelSpec
{
    public int Wv { get; set; }       // file wavelength 1..6
    public double Gain { get; set; }
    public int Black { get; set; }    // typed 0..4095 (black_max)
    public string? Name { get; set; } // wave name for the new chN entry
    public string? Hex { get; set; }  // emission-based color, e.g. #30C00C
    /// <summary>
    /// Defaults to false, so a channel sent without an "active" key is treated as Off and makes no
    /// change.
    /// </summary>
    public bool Active { get; set; }
}

/// <summary>gbl_edit's exclude/fields[] item: one well, one normalized (0-based)
/// FOV.</summary>
public sealed class WavelengthFieldSpec
{
    /// <summary>
    /// Pairs with a normalized 0-based Fov, the same convention as WvFieldRef.
    /// </summary>
    public string Well { get; set; }
    public int Fov { get; set; }
}
