using System;
using System.Windows;

using sACNominator;
using sACNominator.Controls;
using sACPacketDistributor;
using ViewModels;

using static sACNominator.sACNAppData;

namespace sACNominator
{
	/// <summary>
	/// App Entry Object.
	/// </summary>
	public partial class App : Application
	{
	}
}
