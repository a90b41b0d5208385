using System.Windows;

namespace dravira
{
	public partial class App : Application
	{
	}
}
