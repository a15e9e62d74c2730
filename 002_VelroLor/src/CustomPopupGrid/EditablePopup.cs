using System.Windows.Controls.Primitives;
using VelroLor;

namespace CustomPopupGrid
{
    /// <summary>
    /// The popup that holds the settings control; it opens where the settings were clicked.
    /// </summary>
    public class EditablePopup : Popup
    {
        public EditablePopup()
        {
            Child = new SettingsPopup();
            Placement = PlacementMode.Mouse;
        }
    }
}
