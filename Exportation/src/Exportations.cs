/*
 * Enumerates the export formats, each tagged with a display label through DescriptionAttribute.
 */
#region

using System.ComponentModel;

#endregion

namespace Exportation
{
    /// <summary>
    /// Only Binary has an explicit value; the rest count up from it, so Mbinary is 8.
    /// </summary>
    public enum Exportations {
        [Description("Binary")]
        Binary = 0,

        [Description("Text")]
        Text,

        [Description("CSV")]
        CSV,

        [Description("Level 5 MAT-File (Version 1)")]
        MAT51,

        [Description("Level 5 MAT-File (Version 2 - Array)")]
        MAT52,

        [Description("Level 5 MAT-File (Version 3 - Structure)")]
        MAT53,

        [Description("LabView (Not Implemented)")]
        LabView,

        [Description("Wav file")]
        Wav,
        [Description("Merged Binary")]
        Mbinary
    }
}
