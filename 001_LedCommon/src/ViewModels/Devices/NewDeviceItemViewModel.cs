/*
 * Represents a scanned device that is not yet known, exposing its signal strength, a display name
 * and a fixed model name.
 */
using MvvmCross.ViewModels;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Led.Common.ViewModels.Devices
{
    public class NewDeviceItemViewModel : MvxNotifyPropertyChanged
    {
        private int _rssi;
        public Guid Id { get; set; }
        private string _displayName;

        public int Rssi
        {
            get => _rssi;
            set => SetProperty(ref _rssi, value);
        }
        public string Name
        {
            get
            {
                // Without a display name, the last 12 characters of the Id's default hyphenated
                // string, which form its final hex group, serve as the name.
                if (string.IsNullOrEmpty(DisplayName))
                {
                    var id = Id.ToString();
                    return id.Substring(id.Length - 12, 12);
                }
                else
                {
                    return DisplayName;
                }
            }
        }

        public string DisplayName
        {
            get => _displayName;
            // Name depends on DisplayName, so its change is raised as well.
            set { SetProperty(ref _displayName, value); RaisePropertyChanged(() => Name); }
        }
        public string ModelName { get => "GLC X"; }
    }
}
