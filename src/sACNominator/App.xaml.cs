using System;
using System.Windows;

using sACNominator;
using sACNominator.Controls;

namespace sACNominator
{
	/// <summary>
	/// App Entry Object.
	/// </summary>
	public partial class App : Application
	{
	}
}
