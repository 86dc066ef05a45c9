namespace Ralvobex.Windows.Client;

public partial class App : System.Windows.Application
{
}
