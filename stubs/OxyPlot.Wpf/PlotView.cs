// Stand-in for OxyPlot.Wpf's PlotView, which no package registry here serves. It is a renderer and
// is not rebuilt: this control only holds the Model and Controller that the program sets, and
// draws nothing. Replace the project reference with the OxyPlot.Wpf package to see the charts.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }

        public IPlotController Controller { get; set; }
    }
}
