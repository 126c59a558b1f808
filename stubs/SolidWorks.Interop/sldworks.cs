// Stand-in for SolidWorks' interop assembly SolidWorks.Interop.sldworks: the interfaces the add-in
// calls, with only the members it calls, compiled into the add-in as embedded interop types would
// be. On Windows the add-in is built against SolidWorks' own interop assemblies instead.
namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie);
        ICommandManager GetCommandManager(int Cookie);
        int SendMsgToUser2(string Message, int Icon, int Buttons);
        ModelDoc2 IActiveDoc2 { get; }
        ITaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip);
        bool GetUserPreferenceToggle(int UserPreferenceValue);
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        int GetUserPreferenceIntegerValue(int UserPreferenceValue);
        bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value);
        double GetUserPreferenceDoubleValue(int UserPreferenceValue);
        bool SetUserPreferenceDoubleValue(int UserPreferenceValue, double Value);
        string RevisionNumber();
    }

    /// <summary>The application with its events.</summary>
    public interface SldWorks : ISldWorks
    {
        event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        event DSldWorksEvents_FileOpenPostNotifyEventHandler FileOpenPostNotify;
    }

    public interface ModelDoc2
    {
        int GetType();
        object GetConfigurationNames();
        ConfigurationManager ConfigurationManager { get; }
        bool ShowConfiguration2(string ConfigurationName);
        string GetPathName();
        string GetTitle();
        object SelectionManager { get; }
        void ClearSelection2(bool All);
        void HideComponent2();
        void ShowComponent2();
        ModelDocExtension Extension { get; }
    }

    public interface PartDoc
    {
        object GetBodies2(int BodyType, bool BVisibleOnly);
    }

    public interface AssemblyDoc
    {
        object GetComponents(bool ToplevelOnly);
    }

    public interface ModelDocExtension
    {
        bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings);
    }

    public interface ConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
    }

    public interface Configuration
    {
        string Name { get; }
    }

    public interface Body2
    {
        string Name { get; }
        bool Visible { get; }
        void HideBody(bool Hidden);
    }

    public interface Component2
    {
        string Name2 { get; }
        bool IsHidden(bool ConsiderSuppressed);
        bool Select4(bool Append, SelectData Data, bool ShowPopup);
    }

    public interface SelectionMgr
    {
        SelectData CreateSelectData();
    }

    /// <summary>
    /// This is empty here. SolidWorks' SelectData has members such as Mark, and code built against
    /// this stub cannot set them.
    /// </summary>
    public interface SelectData
    {
    }

    public interface CommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool Activate();
    }

    public interface ITaskpaneView
    {
        object AddControl(string ProgId, string LicenseKey);
        bool ShowView();
        bool DeleteView();
    }
}
