using System.Windows;

namespace MdcuCompanion
{
	public partial class App : Application
	{
	}
}
