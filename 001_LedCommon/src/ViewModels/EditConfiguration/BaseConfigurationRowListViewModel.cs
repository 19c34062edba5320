/*
 * Builds a grouped, editable list of configuration rows from a field template and sends each row
 * tap to an editor screen suited to the row's type. The chosen value is written into the row and
 * into a working copy of the device configuration. Prepare stores the navigation parameter, which
 * is also saved to and restored from the state bundle as JSON. Initialize then picks the working
 * configuration and groups the derived class's Fields under headers, so Fields must be set before
 * Initialize runs. RowClickCommand chooses an editor by row type, and each editor that writes a
 * value marks AnySettingChanged. SaveEnabled is re-announced after every tap. While the view is
 * visible, switch-toggle messages are fed through the same command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using Led.Common.ViewModels.EditConfiguration.ConfigurationRow;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.EditConfiguration
{
    public abstract class BaseConfigurationRowListViewModel<TParam, TResult> : BaseViewModel<TParam, TResult>
        where TParam : BaseConfigurationRowListParam
    {
        /// <summary>
        /// Number and StringIntNumber rows whose Max is above this value are edited as text instead
        /// of with the number editor. For example, a Max of 100 opens the number editor and a Max
        /// of 101 opens the string editor.
        /// </summary>
        public const int MaxValueThreshold = 100;

        protected readonly IConfigurationManager ConfigurationManager;
        protected readonly IUserDialogs UserDialogs;
        protected readonly IMvxMessenger Messenger;

        private MvxSubscriptionToken _switchChangedToken;
        private IMvxAsyncCommand<ConfigurationRowItemViewModel> _rowClickCommand;

        /// <summary>
        /// Template fields supplied by the derived class. Initialize groups them, and the number,
        /// string and time editors merge the whole list into DeviceConfiguration after each edit.
        /// NavigateToAdvanced reads the last entry.
        /// </summary>
        protected List<ConfigurationFieldModel> Fields;
        private bool _isEditMode;

        /// <summary>
        /// Working configuration set in Initialize; every editor merges its results into it.
        /// </summary>
        protected DeviceConfigurationModel DeviceConfiguration;
        protected TParam _parameter;

        /// <summary>
        /// Set to true by each editor path that writes a value, and by every switch tap even when
        /// the switch is refused.
        /// </summary>
        protected bool AnySettingChanged { get; set; }

        protected virtual bool IsChild => false;

        public MvxObservableCollection<ConfigurationHeaderViewModel> Items { get; set; }
            = new MvxObservableCollection<ConfigurationHeaderViewModel>();

        protected BaseConfigurationRowListViewModel(IMvxNavigationService navigationService,
            IConfigurationManager configurationManager, IUserDialogs userDialogs, IMvxMessenger messenger) : base(navigationService)
        {
            ConfigurationManager = configurationManager;
            UserDialogs = userDialogs;
            Messenger = messenger;
        }

        public override void Prepare(TParam parameter)
        {
            _parameter = parameter;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // ReloadFromBundle reads the same key back, so both methods must keep the key name and
            // TParam's JSON shape in step.
            bundle.Data["_parameter"] = Newtonsoft.Json.JsonConvert.SerializeObject(_parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            _parameter = Newtonsoft.Json.JsonConvert.DeserializeObject<TParam>(state.Data["_parameter"]);
        }

        /// <summary>
        /// Rows of type NextScreen are ignored; every other row needs a non-empty display value.
        /// With no such rows, All returns true and saving is allowed.
        /// </summary>
        public virtual bool SaveEnabled => Items.SelectMany(x => x.Rows).Where(x => x.Type != TemplateFieldType.NextScreen).All(x => !string.IsNullOrEmpty(x.DisplayValue));

        public virtual bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                // Pushes the new mode to every row currently held under the headers.
                SetProperty(ref _isEditMode, value);
                foreach (var item in Items.SelectMany(x => x.Rows))
                {
                    item.IsInEditMode = value;
                }
            }
        }

        /// <summary>
        /// Created on first use and reused. ViewAppeared also runs it for switch messages.
        /// </summary>
        public IMvxAsyncCommand<ConfigurationRowItemViewModel> RowClickCommand => _rowClickCommand
            ?? (_rowClickCommand = new MvxAsyncCommand<ConfigurationRowItemViewModel>(async item =>
            {
                switch (item.Type)
                {
                    case TemplateFieldType.List:
                    case TemplateFieldType.Buttons:
                        await ChangeListValue(item);
                        break;
                    case TemplateFieldType.Number:
                    case TemplateFieldType.StringIntNumber:
                        // The threshold picks the editor. For example, a row with Max 1000 goes to
                        // the text editor and a row with Max 60 goes to the number editor.
                        if (item.Max > MaxValueThreshold)
                        {
                            await ChangeStringNumberValue(item);
                        }
                        else
                        {
                            await ChangeNumberValue(item);
                        }
                        break;
                    case TemplateFieldType.StringNumber:
                        await ChangeStringNumberValue(item);
                        break;
                    case TemplateFieldType.Switch:
                        ChangeSwitchValue(item);
                        break;
                    case TemplateFieldType.Time:
                        await ChangeTimeValue(item);
                        break;
                    case TemplateFieldType.NextScreen:
                        await NavigateToAdvanced();
                        break;
                }
                // Runs after every branch, including types with no case, which change nothing.
                await RaiseSaveEnabledChanged();
            }));

        #region IBaseViewModel

        public override Task Initialize()
        {
            // Uses a clone of the passed configuration, or the manager's default when the
            // parameter carries none.
            DeviceConfiguration = _parameter.DeviceConfiguration != null
                ? _parameter.DeviceConfiguration.Clone()
                : ConfigurationManager.GetDefaultDeviceConfiguration();

            var groupIndex = 0;
            Items.Clear();

            ConfigurationHeaderViewModel currentGroup = null;
            foreach (var field in Fields)
            {
                // A new header starts at the first field and at every field that has a GroupName;
                // a field without one joins the current header. A header takes the field's Name
                // when GroupName is empty. For example, fields A in group "X", B with no group and
                // C in group "Y" give header X holding the rows of A and B, and header Y holding
                // the rows of C.
                if (currentGroup == null || !string.IsNullOrEmpty(field.GroupName))
                {
                    currentGroup = !string.IsNullOrEmpty(field.GroupName)
                        ? new ConfigurationHeaderViewModel(field.GroupName, groupIndex++)
                        : new ConfigurationHeaderViewModel(field.Name, groupIndex++);
                    Items.Add(currentGroup);
                }
                // GetChildrenFields gets every row built so far together with the current field,
                // and the rows it returns are appended to the current header.
                currentGroup.Rows.AddRange(Items.SelectMany(x => x.Rows).ToList().GetChildrenFields(field, true, true));
                // Runs after each field, so the firmware marks are reapplied to the whole current
                // header every time it grows.
                SetFirmwareEnabled(currentGroup);
            }

            return base.Initialize();
        }

        public override void ViewAppeared()
        {
            base.ViewAppeared();

            // MvvmCross subscriptions are held weakly by default, so the token must be kept in a
            // field. ViewDisappeared also needs it to unsubscribe. The command's task is not
            // awaited here.
            _switchChangedToken = Messenger.Subscribe<SwitchChangedMessage>(message =>
            {
                RowClickCommand.ExecuteAsync((ConfigurationRowItemViewModel)message.Item);
            });
        }

        public override void ViewDisappeared()
        {
            Messenger.Unsubscribe<SwitchChangedMessage>(_switchChangedToken);

            base.ViewDisappeared();
        }

        #endregion

        #region Private

        protected virtual async Task RaiseSaveEnabledChanged()
        {
            await RaisePropertyChanged(() => SaveEnabled);
        }

        /// <summary>
        /// Writes a value into a row that other rows depend on, then swaps that row's old dependent
        /// rows in its header for freshly resolved ones. itemsToChange is taken before the write
        /// and changedChildren after it, so the new set reflects the new value. The old range
        /// starts at the index of the first old row and spans the old count, which assumes the old
        /// rows sit next to each other in the parent header. First throws if the old set is empty.
        /// </summary>
        private void ReplaceRows(ConfigurationRowItemViewModel item, string newValue)
        {
            var parent = Items.First(x => x.Rows.Any(r => r == item));
            var itemsToChange = Items.SelectMany(x => x.Rows).ToList().GetChildrenFields(item.Field, true, false);

            item.WriteValue(newValue);

            var changedChildren = Items.SelectMany(x => x.Rows).ToList().GetChildrenFields(item.Field, true, true);

            DeviceConfiguration.MergeTemplateWithValues(new List<ConfigurationFieldModel> { item.Field });
            foreach (var row in changedChildren)
            {
                // When the resolver adjusts a dependent row's value to fit its min and max, the
                // item's field is merged into the configuration again.
                if (FieldDependencyResolver.UpdateCurrentValueAccordingToMinMax(DeviceConfiguration, row))
                {
                    DeviceConfiguration.MergeTemplateWithValues(new List<ConfigurationFieldModel> { item.Field });
                }
            }

            var position = parent.Rows.IndexOf(itemsToChange.First());
            parent.Rows.ReplaceRange(changedChildren, position, itemsToChange.Count);
            SetFirmwareEnabled(parent);
        }

        /// <summary>
        /// The allowed values are resolved against the current configuration, so they can depend on
        /// other fields. A null or empty reply, such as one from backing out, or a reply equal to
        /// the current value leaves everything unchanged.
        /// </summary>
        private async Task ChangeListValue(ConfigurationRowItemViewModel item)
        {
            var values = FieldDependencyResolver.ResolvePossibleValues(DeviceConfiguration, item.Field);

            var value = await NavigationService.Navigate<EditListConfigurationRowViewModel, EditListConfigurationRowParameters, string>(
                new EditListConfigurationRowParameters
                {
                    SelectedValue = item.DisplayValue,
                    Values = values,
                    IsChild = IsChild,
                    Name = item.Name,
                    FirmwareVersion = FirmwareVersion
                });

            if (!string.IsNullOrEmpty(value) && item.Field.DisplayValue != value)
            {
                AnySettingChanged = true;
                ReplaceRows(item, value);
            }
        }

        /// <summary>
        /// Min and max come from the resolver and can depend on other fields. A null or
        /// unsuccessful result leaves the row untouched.
        /// </summary>
        private async Task ChangeNumberValue(ConfigurationRowItemViewModel item)
        {
            var min = FieldDependencyResolver.GetMinValue(DeviceConfiguration, item);
            var max = FieldDependencyResolver.GetMaxValue(DeviceConfiguration, item);

            var result = await NavigationService.Navigate<EditNumberConfigurationRowParameters, EditNumberConfigurationRowResult>(
                typeof(EditNumberConfigurationRowViewModel), new EditNumberConfigurationRowParameters
                {
                    SelectedValue = item.DisplayValue,
                    Max = max,
                    Min = min,
                    IsChild = IsChild,
                    Title = item.Name,
                    TemplateFieldType = item.Type,
                    DependencyType = (item as ConfigurationRowNumberItemViewModel)?.DependencyType ?? DependencyType.None,
                });
            if (result != null && result.IsSuccess)
            {
                AnySettingChanged = true;
                item.WriteValue(result.Result);
                DeviceConfiguration.MergeTemplateWithValues(Fields);
            }
        }

        /// <summary>
        /// Starts from the row's own bounds and replaces only the side that the dependency limits.
        /// Less and LessOrEqual take max from the resolver, and More and MoreOrEqual take min from
        /// it. Other dependency types and rows that are not number rows keep both of the row's own
        /// bounds.
        /// </summary>
        private async Task ChangeStringNumberValue(ConfigurationRowItemViewModel item)
        {
            float min = item.Min;
            float max = item.Max;

            if(item is ConfigurationRowNumberItemViewModel numberItem)
            {
                switch(numberItem.DependencyType)
                {
                    case DependencyType.LessOrEqual:
                    case DependencyType.Less:
                        max = FieldDependencyResolver.GetMaxValue(DeviceConfiguration, item);
                        break;
                    case DependencyType.MoreOrEqual:
                    case DependencyType.More:
                        min = FieldDependencyResolver.GetMinValue(DeviceConfiguration, item);
                        break;
                }
            }

            var result = await NavigationService.Navigate<EditStringConfigurationRowViewModel, EditNumberConfigurationRowParameters, EditNumberConfigurationRowResult>(
                new EditNumberConfigurationRowParameters
                {
                    SelectedValue = item.DisplayValue,
                    Max = max,
                    Min = min,
                    IsChild = IsChild,
                    Title = item.Name,
                    TemplateFieldType = item.Type,
                    DependencyType = (item as ConfigurationRowNumberItemViewModel)?.DependencyType ?? DependencyType.None,
                });
            if (result != null && result.IsSuccess)
            {
                AnySettingChanged = true;
                item.WriteValue(result.Result);
                DeviceConfiguration.MergeTemplateWithValues(Fields);
            }
        }

        /// <summary>
        /// AnySettingChanged is set before the check, so a refused switch still counts as a change.
        /// </summary>
        private void ChangeSwitchValue(ConfigurationRowItemViewModel item)
        {
            AnySettingChanged = true;
            if (item is ConfigurationRowSwitchItemViewModel switchItem)
            {
                if (FieldDependencyResolver.CheckIfSwitchCanOpened(DeviceConfiguration, switchItem))
                {
                    ReplaceRows(item, switchItem.On.ToString());
                }
                else
                {
                    // When the resolver refuses, the switch is put back to off through
                    // SetStateWithoutMessage.
                    switchItem.SetStateWithoutMessage(false);
                }
            }
        }

        private async Task ChangeTimeValue(ConfigurationRowItemViewModel item)
        {
            TimeSpan currentTimeSpan = default, maxTimeSpan = default, minTimeSpan = default;
            // Convert.ToInt32 throws when CommandValue is not numeric.
            int value = Convert.ToInt32(item.Field.CommandValue);
            // Units pick the TimeSpan scale. For example, a CommandValue of 90 with Min units
            // gives 1:30:00, and with Sec units gives 0:01:30. Any other unit leaves all three
            // spans at zero.
            switch (item.Field.Units)
            {
                case TimeUnits.Min:
                    currentTimeSpan = TimeSpan.FromMinutes(value);
                    maxTimeSpan = TimeSpan.FromMinutes(item.Max);
                    minTimeSpan = TimeSpan.FromMinutes(item.Min);
                    break;
                case TimeUnits.Sec:
                    currentTimeSpan = TimeSpan.FromSeconds(value);
                    maxTimeSpan = TimeSpan.FromSeconds(item.Max);
                    minTimeSpan = TimeSpan.FromSeconds(item.Min);
                    break;
            }

            var result = await NavigationService.Navigate<EditTimeConfigurationRowViewModel, EditTimeConfigurationRowParameters, EditTimeConfigurationRowResult>(
                new EditTimeConfigurationRowParameters
                {
                    Value = Convert.ToInt32(item.Field.CommandValue),
                    Maximum = item.Max,
                    Minimum = item.Min,
                    IsChild = IsChild,
                    Format = item.Field.Format,
                    Title = item.Name,
                    MaxTimeSpan = maxTimeSpan,
                    MinTimeSpan = minTimeSpan,
                    CurrentTimeSpan = currentTimeSpan
                });
            // Any non-null result is taken as a change; this editor has no IsSuccess check, unlike
            // the number and string editors.
            if (result != null)
            {
                AnySettingChanged = true;
                item.WriteValue(result.Time);
                DeviceConfiguration.MergeTemplateWithValues(Fields);
            }
        }

        protected virtual async Task NavigateToAdvanced()
        {
            // The next screen is the first possible value of the last template field. The template
            // must therefore end with that field, and First throws if the field has no possible
            // values.
            var nextScreen = Fields.Last().PossibleValues.First();
            var result = await NavigationService.Navigate<EditAdvancedConfigurationViewModel, EditAdvancedConfigurationParam, EditAdvancedConfigurationResult>(
                new EditAdvancedConfigurationParam(DeviceConfiguration, nextScreen)
                {
                    Editable = IsEditMode
                });
            // A child result can only set the flag to true here; a false result never clears an
            // earlier change.
            if (result != null && result.AnySettingChanged)
            {
                AnySettingChanged = result.AnySettingChanged;
            }
        }

        /// <summary>
        /// When DisableIncompatibleItems is on and the row's selected value needs newer firmware
        /// than FirmwareVersion, the row shows the not-supported text and skips the row-level
        /// check, so its FirmwareEnabled is left as it was. Otherwise FirmwareEnabled is computed
        /// from the row's own Firmware, and a disabled row also shows the not-supported text. With
        /// the flag off, every row that reaches the row-level check is enabled.
        /// </summary>
        protected void SetFirmwareEnabled(ConfigurationHeaderViewModel header)
        {
            foreach (var row in header.Rows)
            {
                if (row.PossibleValues.Any())
                {
                    var value = row.PossibleValues.FirstOrDefault(x => x.CommandValue == row.Field.CommandValue);
                    if (value != null && DisableIncompatibleItems
                        && FirmwareVersion < value.Firmware)
                    {
                        row.SetMismatchValue(StringRes.IsNotSupported);
                        continue;
                    }
                }

                row.FirmwareEnabled = !DisableIncompatibleItems || FirmwareVersion >= row.Firmware;
                if (!row.FirmwareEnabled)
                {
                    row.SetMismatchValue(StringRes.IsNotSupported);
                }
            }
        }

        #endregion

        /// <summary>
        /// Off unless a derived class overrides it, and then no firmware comparison is made.
        /// </summary>
        protected virtual bool DisableIncompatibleItems => false;

        protected virtual FirmwareVersion FirmwareVersion { get; set; }

        protected override void SaveStayTime(int timeInSec)
        {
            // Reports the seconds spent on these screens to the data usage service resolved from
            // the IoC container.
            Mvx.IoCProvider.Resolve<IDataUsageDbService>().ConfigurationScreensTimeSpent(timeInSec);
        }
    }
}
