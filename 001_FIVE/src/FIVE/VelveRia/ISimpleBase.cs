using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace FIVE.VelveRia
{
    /// <summary>
    /// Every Parent that contains child cells, implement this class so that its siblings are summarized in one list
    /// </summary>
    public interface ISimpleBase
    {
        /// <summary>
        /// Table_Name, Key_Col and Key_Val together identify the row this object maps to.
        /// </summary>
        Simple_Cell CellBase { get; }
        string Table_Name { get; }
        string Key_Col { get; }
        string Key_Val { get; }

        string wtUID { get; }
        int parentID { get; }
        /// <summary>
        /// The only settable member, so it can be filled in after the object is stored.
        /// </summary>
        int dbID { get; set; }
        ISimpleBase Parent { get; }
        IEnumerable<ISimpleBase> GetAllSiblings();
    }
}
