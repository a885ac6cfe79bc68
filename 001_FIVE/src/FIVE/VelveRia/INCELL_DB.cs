using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FIVE.VelveRia;

/// <summary>
/// The scan database of one image source folder: every plate folder found under BasePath, saved
/// as <see cref="DefaultDBXMLName"/> in that folder so the next start need not traverse it again.
/// </summary>
public class INCELL_DB
{
    public const string DefaultDBXMLName = "FIVE_DB.xml";

    /// <summary>Why the last load or save failed; empty after one that succeeded.</summary>
    public static string RecentError { get; private set; } = "";

    public string BasePath { get; set; } = "";
    public DateTime LastUpdated { get; set; }
    public List<INCELL_Folder> Folders { get; set; } = new();

    /// <summary>
    /// Traverses BasePath for plate folders (limited by searchPattern when it is not blank). With
    /// keepExisting, folders already in the database stay and only new ones are added.
    /// </summary>
    public void Refresh(BackgroundWorker worker, string searchPattern, bool keepExisting)
    {
        List<INCELL_Folder> found = INCELL_Folder.GetFromFolder(BasePath, worker, searchPattern ?? "");
        if (keepExisting)
        {
            var known = new HashSet<string>(Folders.Select(f => f.FullPath), StringComparer.OrdinalIgnoreCase);
            found = Folders.Concat(found.Where(f => !known.Contains(f.FullPath))).OrderBy(f => f.PlateID).ToList();
        }
        Folders = found;
        LastUpdated = DateTime.Now;
    }

    public bool Save() => Save(Path.Combine(BasePath, DefaultDBXMLName));

    /// <summary>Writes the database; the folders remember the base path they were saved under.</summary>
    public bool Save(string path)
    {
        try
        {
            foreach (INCELL_Folder folder in Folders)
                folder.BasePath_Saved = BasePath;
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(INCELL_DB)).Serialize(stream, this);
            RecentError = "";
            return true;
        }
        catch (Exception ex)
        {
            RecentError = ex.Message;
            return false;
        }
    }

    /// <summary>Reads a saved database; throws when the file is missing or not a database.</summary>
    public static INCELL_DB Load(string path)
    {
        using var stream = File.OpenRead(path);
        return (INCELL_DB)(new XmlSerializer(typeof(INCELL_DB)).Deserialize(stream)
            ?? throw new InvalidDataException("Empty database file: " + path));
    }

    /// <summary>
    /// Loads the database saved in basePath and points it at that folder. Null when there is none
    /// (RecentError empty) or it cannot be read (RecentError says why).
    /// </summary>
    public static INCELL_DB? Load_From_BasePath(string basePath)
    {
        RecentError = "";
        string path = Path.Combine(basePath, DefaultDBXMLName);
        if (!File.Exists(path))
            return null;
        try
        {
            INCELL_DB db = Load(path);
            db.ReAssociateAfterLoad(basePath);
            return db;
        }
        catch (Exception ex)
        {
            RecentError = "Could not read " + path + ": " + (ex.InnerException?.Message ?? ex.Message);
            return null;
        }
    }

    /// <summary>Rebases every stored path from the folder it was saved under onto basePath.</summary>
    public void ReAssociateAfterLoad(string basePath)
    {
        BasePath = basePath;
        foreach (INCELL_Folder folder in Folders)
            folder.ReAssociate(basePath);
    }
}
