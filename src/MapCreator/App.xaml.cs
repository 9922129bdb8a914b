using System.Windows;

namespace かんたん案内図_無料お試し版_;

public partial class App : Application
{
}
