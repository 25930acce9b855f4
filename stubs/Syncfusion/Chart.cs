// Stand-in for Syncfusion.SfChart.XForms: only the chart palette type the resource dictionaries declare.
using System.Collections.Generic;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public class ChartColorCollection : List<Color>
    {
    }
}
