using System.Windows;

namespace DorroRel;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
