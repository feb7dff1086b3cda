// Stand-in for MaterialDesignThemes.Wpf.PackIcon, whose package is not served here: a text
// block that shows a plain Unicode symbol for the icon kinds this program uses.
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        History,
        Folder,
        Delete
    }

    public class PackIcon : TextBlock
    {
        private PackIconKind kind;

        public PackIconKind Kind
        {
            get { return kind; }
            set
            {
                kind = value;
                Text = value switch
                {
                    PackIconKind.History => "\u21BA",
                    PackIconKind.Folder => "\u25A4",
                    _ => "\u2716"
                };
            }
        }
    }
}
