using System.Windows;

namespace Theater.Windows;

public partial class App : Application
{
}
