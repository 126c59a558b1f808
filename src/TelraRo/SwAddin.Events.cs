/*
 * Subscribes the add-in's handlers to three SolidWorks application events and removes them again.
 * DetachEvents does nothing before AttachEvents has run, and because it clears _swEvents, a second
 * call also does nothing.
 */
using SolidWorks.Interop.sldworks;

namespace TelraRo
{
    public partial class SwAddin
    {
        // --- Document events -------------------------------------------------

        private void AttachEvents()
        {
            _swEvents = (SldWorks)_swApp;
            _swEvents.ActiveDocChangeNotify += OnActiveDocChange;
            _swEvents.ActiveModelDocChangeNotify += OnActiveModelDocChange;
            _swEvents.FileOpenPostNotify += OnFileOpenPost;
        }

        private void DetachEvents()
        {
            if (_swEvents == null) return;
            _swEvents.ActiveDocChangeNotify -= OnActiveDocChange;
            _swEvents.ActiveModelDocChangeNotify -= OnActiveModelDocChange;
            _swEvents.FileOpenPostNotify -= OnFileOpenPost;
            _swEvents = null;
        }
    }
}
