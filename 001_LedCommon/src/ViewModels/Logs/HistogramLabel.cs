namespace Led.Common.ViewModels.Logs
{
    /// <summary>
    /// модель для отображения подписи на графике
    /// </summary>
    public class HistogramLabel
    {
        /// <summary>
        /// Title is the full text of the band; ShortName is the text shown on the chart axis.
        /// </summary>
        public HistogramLabel(string title, string shortName)
        {
            Title = title;
            ShortName = shortName;
        }
        public string ShortName { get; set; }
        public string Title { get; set; }
    }


}
