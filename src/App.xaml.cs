using System.Windows;

namespace K02pmcSample
{
	public partial class App : Application
	{
	}
}
