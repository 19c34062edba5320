/*
 * Chart data for bar views: each bar has a name, an axis title, x-axis labels and named series of
 * float values. An internal row type pairs a title with user and factory values.
 */
using System.Collections.Generic;
namespace Led.Common.ViewModels.Logs
{
    internal class CsvMetricCount
    {
        public string Title { get; set; }

        public string UserValue { get; set; }

        public string FactoryValue { get; set; }
    }

    public class SeriaViewModel
    {
        public float[] Values { get; set; }
        public string SeriesName { get; set; }
    }

    public class BarViewModel
    {
        public List<SeriaViewModel> SeriesList { get; set; }
        public string[] XLabels { get; set; }
        public string BarName { get; set; }
        public string AxesTitle { get; set; }
    }  
}
