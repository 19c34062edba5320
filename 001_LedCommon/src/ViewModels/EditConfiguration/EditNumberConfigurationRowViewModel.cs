/*
 * Numeric row editor working on a double Value between Min and Max. Prepare or the bundle restore
 * supplies the parameter. Initialize copies its bounds, narrows one bound according to the
 * dependency type, and parses the current text value. SaveCommand closes with the value as text
 * and IsSuccess set.
 */
using Led.Common.Interfaces;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditNumberConfigurationRowViewModel : BaseEditConfigurationRowValueViewModel<EditNumberConfigurationRowParameters, EditNumberConfigurationRowResult>
    {
        public EditNumberConfigurationRowViewModel(IMvxNavigationService navigationService) : base(navigationService)
        {
        }

        public override EditNumberConfigurationRowParameters Parameter { get; protected set; }

        public double Value { get; set; }
        public double Max { get; set; }
        public double Min { get; set; }
        public string Error { get; set; }

        public override void Prepare(EditNumberConfigurationRowParameters parameter)
        {
            Parameter = parameter;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            bundle.Data["Parameter"] = JsonConvert.SerializeObject(Parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            Parameter = JsonConvert.DeserializeObject<EditNumberConfigurationRowParameters>(state.Data["Parameter"]);
        }

        public override Task Initialize()
        {
            Max = Parameter.Max;
            Min = Parameter.Min;

            // Less and More act as exclusive bounds by moving one unit inward. For example, with
            // Min 0 and Max 10, Less gives a range of 0 to 9 and More gives 1 to 10.
            switch (Parameter.DependencyType)
            {
                case Model.Manager.DeviceSettings.DependencyType.Less:
                    Max--;
                    break;
                case Model.Manager.DeviceSettings.DependencyType.More:
                    Min++;
                    break;
                default:
                    break;
            }


            Value = Convert.ToDouble(Parameter.SelectedValue);

            PageTitle = Parameter.Title;
            return base.Initialize();
        }

        private IMvxCommand _saveCommand;
        public IMvxCommand SaveCommand => _saveCommand ?? (_saveCommand = new MvxCommand(() =>
                                          {
                                              // Value is formatted with the current culture when
                                              // it is turned into the result text.
                                              NavigationService.Close(this, new EditNumberConfigurationRowResult { IsSuccess = true, Result = Value.ToString() });

                                          }));

        protected override void SaveStayTime(int timeInSec)
        {

            MvvmCross.Mvx.IoCProvider.Resolve<IDataUsageDbService>().ConfigurationScreensTimeSpent(timeInSec);

        }
    }
}
