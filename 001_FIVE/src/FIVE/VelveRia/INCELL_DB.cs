using System.ComponentModel;
using System.Xml.Serialization;

namespace FIVE.VelveRia
{
    /// <summary>
    /// The plates found under a base folder, saved as XML in that folder. Paths are stored as
    /// they were at saving; after loading from another base they are rebased onto it.
    /// </summary>
    public class INCELL_DB
    {
        public static string DefaultDBXMLName = "INCELL_DB.xml";

        /// <summary>Why the last Load, Load_From_BasePath or Save failed; "" when it did not.</summary>
        public static string RecentError { get; private set; } = "";

        public string BasePath { get; set; } = "";
        public DateTime LastUpdated { get; set; } = DateTime.MinValue;
        public List<INCELL_Folder> Folders { get; set; } = new();

        public static INCELL_DB Load_From_BasePath(string basePath)
        {
            RecentError = "";
            string path = Path.Combine(basePath ?? "", DefaultDBXMLName);
            if (!File.Exists(path)) return null;
            INCELL_DB db;
            try { db = Load(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                RecentError = "Could not read " + path + ": " + (ex.InnerException ?? ex).Message;
                return null;
            }
            db?.ReAssociateAfterLoad(basePath);
            return db;
        }

        /// <summary>Reads the database at path; throws when the file cannot be read or parsed.</summary>
        public static INCELL_DB Load(string path)
        {
            RecentError = "";
            using var stream = File.OpenRead(path);
            return (INCELL_DB)new XmlSerializer(typeof(INCELL_DB)).Deserialize(stream);
        }

        public bool Save() => Save(Path.Combine(BasePath, DefaultDBXMLName));

        public bool Save(string path)
        {
            RecentError = "";
            try
            {
                foreach (INCELL_Folder folder in Folders) folder.BasePath_Saved = BasePath;
                using var stream = File.Create(path);
                new XmlSerializer(typeof(INCELL_DB)).Serialize(stream, this);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                RecentError = "Could not save " + path + ": " + (ex.InnerException ?? ex).Message;
                return false;
            }
        }

        /// <summary>Rebases every folder's stored paths onto the base the database was loaded from.</summary>
        public void ReAssociateAfterLoad(string basePath)
        {
            BasePath = basePath;
            foreach (INCELL_Folder folder in Folders) folder.ReAssociate(basePath);
        }

        /// <summary>
        /// Scans BasePath for plates (limited to names containing searchPattern when given). With
        /// keepExisting, plates already listed and not found again stay in the list.
        /// </summary>
        public void Refresh(BackgroundWorker worker, string searchPattern, bool keepExisting)
        {
            var found = INCELL_Folder.GetFromFolder(BasePath, worker, searchPattern ?? "");
            if (keepExisting)
            {
                var paths = new HashSet<string>(found.Select(f => f.FullPath), StringComparer.OrdinalIgnoreCase);
                found.AddRange(Folders.Where(f => !paths.Contains(f.FullPath)));
            }
            Folders = found.OrderBy(f => f.PlateID).ToList();
            LastUpdated = DateTime.Now;
        }
    }
}
