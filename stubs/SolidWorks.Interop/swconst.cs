// Stand-in for SolidWorks' interop assembly SolidWorks.Interop.swconst: the enums and members the
// add-in uses. The values are this stand-in's own; on Windows SolidWorks' assembly supplies them.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }

    public enum swMessageBoxIcon_e { swMbWarning = 1 }

    public enum swMessageBoxBtn_e { swMbOk = 1 }

    public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }

    public enum swBodyType_e { swSolidBody = 0 }

    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }

    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_Copy = 2 }

    public enum swUserPreferenceToggle_e
    {
        swSTLBinaryFormat = 1,
        swSTLDontTranslateToPositive,
        swSTLShowInfoOnSave,
        swSTLPreview,
        swSTLComponentsIntoOneFile
    }

    public enum swUserPreferenceIntegerValue_e { swExportStlUnits = 1, swSTLQuality }

    public enum swUserPreferenceDoubleValue_e { swSTLDeviation = 1, swSTLAngleTolerance }

    public enum swSTLQuality_e { swSTLQuality_Coarse = 0, swSTLQuality_Fine = 1, swSTLQuality_Custom = 2 }
}
