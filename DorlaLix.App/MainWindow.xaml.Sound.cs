namespace DorlaLix.App;

public partial class MainWindow
{
}
