/*
 * One section of the configuration list, holding an upper-cased header name and its rows. Every
 * change to Rows is raised again as this header's own CollectionChanged, with the header as
 * sender, so a view can bind to the header as a grouped collection.
 */
using System.Collections.Specialized;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class ConfigurationHeaderViewModel : MvxNotifyPropertyChanged, INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public MvxObservableCollection<ConfigurationRowItemViewModel> Rows { get; set; } 
            = new MvxObservableCollection<ConfigurationRowItemViewModel>();

        /// <summary>
        /// Set to false for NextScreen sections, which show a single row without a title.
        /// </summary>
        public bool NameVisible { get; set; } = true;

        public bool IsFirstItem { get; set; } = true;

        public ConfigurationHeaderViewModel(string headerName, int sectionIndex)
        {
            // A null name stays null instead of throwing.
            HeaderName = headerName?.ToUpper();
            Rows.CollectionChanged += Rows_CollectionChanged;
            SectionIndex = sectionIndex;
        }

        void Rows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }       

        public string HeaderName { get; set; }

        public int SectionIndex { get; set; }
    }
}
