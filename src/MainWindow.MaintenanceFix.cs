using System.Windows;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
    }
}
