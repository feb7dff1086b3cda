using System.Windows;

namespace ViewR
{
    public partial class App : Application
    {
    }
}
