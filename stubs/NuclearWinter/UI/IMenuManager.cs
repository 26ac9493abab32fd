// Stand-in for NuclearWinter's IMenuManager: what a popup needs from the menu manager that owns it.
namespace NuclearWinter.UI
{
    public interface IMenuManager
    {
        Screen MenuScreen { get; }
        Screen PopupScreen { get; }
        Panel TopMostPopup { get; }

        void Push( Panel _panel );
        void Pop( Panel _panel );
    }
}
