// Stand-in for NuclearWinter's DropDownItem: one entry of a drop-down box, its text and the value it stands for.
namespace NuclearWinter.UI
{
    public class DropDownItem
    {
        public string Text;
        public object Tag;

        public DropDownItem( Screen _screen, string _strText, object _tag = null )
        {
            Text = _strText;
            Tag = _tag;
        }
    }
}
