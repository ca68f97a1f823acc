using System.Linq;

namespace Evvirel
{
	using DorviLin;
	using amazon.lib;
	using System.Windows.Controls;
	using System.Windows.Threading;
	using System.Windows;

	// this interface allows access to progress Bar from outside of WPF-App
	public interface IProgressBarHolder
	{
		ProgressBar exportProgress { get; set; }
		void ExitApp(bool isOk);
	}

}
