/*
 * Edits a numeric configuration value as typed text, checking its format and range before it can
 * be saved. Initialize loads the text, bounds and title, chooses the allowed number of decimal
 * places from the field type, and builds the hint. Each assignment to Value raises change
 * notifications for IsValid, NumberValidationText and SaveEnabled. The value loaded from the
 * parameter is reported valid until the user edits it. SaveCommand rechecks with Validate and
 * closes with the parsed number.
 */
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.EditConfiguration
{
    /// <summary>
    /// Reuses the number-row parameter and result types for text entry.
    /// </summary>
    public class EditStringConfigurationRowViewModel : BaseEditConfigurationRowValueViewModel<EditNumberConfigurationRowParameters, EditNumberConfigurationRowResult>
    {
        public EditStringConfigurationRowViewModel(IMvxNavigationService navigationService) : base(navigationService)
        {
        }

        public override EditNumberConfigurationRowParameters Parameter { get; protected set; }

        private string _value;
        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                // Every assignment clears the default flag, including the one in Initialize, which
                // sets the flag back afterwards.
                _isDefaultValue = false;
                // These three properties are computed from Value, so the view is told to read them
                // again.
                RaisePropertyChanged(() => IsValid);
                RaisePropertyChanged(() => NumberValidationText);
                RaisePropertyChanged(() => SaveEnabled);
            }
        }

        /// <summary>
        /// Stays disabled for empty text, even while IsValid reports true for the untouched loaded
        /// value.
        /// </summary>
        public bool SaveEnabled => !string.IsNullOrEmpty(Value) && IsValid;

        /// <summary>
        /// More makes Min exclusive and Less makes Max exclusive; the hint text uses these flags.
        /// </summary>
        public bool InclusiveMin => Parameter.DependencyType != DependencyType.More;
        public bool InclusiveMax => Parameter.DependencyType != DependencyType.Less;

        public float Max { get; set; }
        public float Min { get; set; }

        private bool _isDefaultValue = true;
        public bool IsValid
        {
            get
            {
                // when data cames from selected template, we need to hide validation,
                // because data is always valid at this point and there is no reason to display them as invalid(red)
                // after user change text, we will start to validate if from that moment
                if (_isDefaultValue)
                {
                    return true;
                }

                return Validate();
            }
        }


        /// <summary>
        /// Error text for the view, empty when the input passes. Checks run in order: the field is
        /// required, whole-number format applies when no decimals are allowed, the digit count
        /// after the dot is limited, then the range depends on the dependency type. For example,
        /// with Min 0, Max 10 and Less, "10" gives NotInCorrectRange and "9" gives an empty string.
        /// </summary>
        public string NumberValidationText
        {
            get
            {
                if (string.IsNullOrEmpty(Value))
                {
                    return StringRes.FieldRequired;
                }
                int index;
                int numberValue;
                // When no decimals are allowed the text must parse as an int, so "5.0" fails here.
                if (NumbersAfterComma == 0 && !int.TryParse(Value, out numberValue))
                {
                    return StringRes.TextFieldIncorrectFormat;
                }
                // Only '.' counts as the decimal separator. With two decimals allowed, "1.23"
                // passes and "1.234" fails.
                index = Value.IndexOf('.');
                if (index != -1 && Value.Substring(index + 1).Length > NumbersAfterComma)
                {
                    return StringRes.TextFieldIncorrectFormat;
                }

                switch (Parameter.DependencyType)
                {
                    case DependencyType.Less:
                        if (NumberValue < Min || NumberValue >= Max)
                        {
                            return StringRes.NotInCorrectRange;
                        }
                        break;
                    case DependencyType.More:
                        if (NumberValue <= Min || NumberValue > Max)
                        {
                            return StringRes.NotInCorrectRange;
                        }
                        break;
                    default:
                        if (NumberValue < Min || NumberValue > Max)
                        {
                            return StringRes.NotInCorrectRange;
                        }
                        break;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Parses with the invariant-culture helper; text that does not parse counts as 0 in the
        /// range checks.
        /// </summary>
        private float NumberValue
        {
            get
            {
                float result;
                if (Value.TryParseInvariant(out result))
                {
                    return result;
                }
                return 0;
            }
        }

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
            Value = Parameter.SelectedValue;
            Max = Parameter.Max;
            Min = Parameter.Min;
            // Set again because assigning Value above cleared it; this keeps the loaded value from
            // being shown as invalid.
            _isDefaultValue = true;

            PageTitle = Parameter.Title;

            // Number and StringIntNumber fields take whole numbers only; every other field type
            // allows two decimal places.
            NumbersAfterComma = Parameter.TemplateFieldType == Enums.TemplateFieldType.Number ||
                                Parameter.TemplateFieldType == Enums.TemplateFieldType.StringIntNumber ? 0 : 2;

            // Must run after NumbersAfterComma, Min and Max are set, because the hint reads all
            // three.
            SetupHint();

            return base.Initialize();
        }

        /// <summary>
        /// Fills a localized format with both bounds, adding a NotIncluding note after each
        /// exclusive bound. Whole-number fields show the bounds through Convert.ToInt32, which
        /// rounds to the nearest even value, so 2.5 shows as 2. Other fields use "0.##", so 2.50
        /// shows as 2.5.
        /// </summary>
        private void SetupHint()
        {
            if (NumbersAfterComma == 0)
            {
                Hint = string.Format(StringRes.EnterWholeNumberFromTo, Convert.ToInt32(Min), InclusiveMin ? string.Empty : "(" + StringRes.NotIncluding + ")", Convert.ToInt32(Max), InclusiveMax ? string.Empty : "(" + StringRes.NotIncluding + ")");
            }
            else
            {
                Hint = string.Format(StringRes.EnterDecimalNumberFromTo, Min.ToString("0.##"), InclusiveMin ? string.Empty : "(" + StringRes.NotIncluding + ")", Max.ToString("0.##"), InclusiveMax ? string.Empty : "(" + StringRes.NotIncluding + ")");
            }
        }

        private IMvxCommand _saveCommand;
        public IMvxCommand SaveCommand => _saveCommand ?? (_saveCommand = new MvxCommand(() =>
                                          {
                                              // Validate ignores the default flag, so an
                                              // out-of-range loaded value cannot be saved either.
                                              // The result is the parsed float turned back into
                                              // text by the invariant helper.
                                              if (Validate())
                                              {
                                                  NavigationService.Close(this, new EditNumberConfigurationRowResult { IsSuccess = true, Result = NumberValue.ToStringInvariant() });
                                              }
                                          }));

        public int NumbersAfterComma
        {
            get => _numbersAfterComma;
            set => SetProperty(ref _numbersAfterComma, value);
        }

        public string Hint { get; set; }
        private int _numbersAfterComma;

        /// <summary>
        /// Boolean form of the rules in NumberValidationText; text the invariant parser rejects
        /// fails immediately.
        /// </summary>
        private bool Validate()
        {
            float number;
            if (!Value.TryParseInvariant(out number))
            {
                return false;
            }
            int numberAsInt;
            // Fails when the part after the first dot is longer than allowed, unless the whole
            // text parses as an int. For example, with no decimals allowed, "2.5" fails here.
            if (Value.Contains(".") && Value.Split(new[] { "." }, StringSplitOptions.None)[1].Length > NumbersAfterComma && !int.TryParse(Value, out numberAsInt))
            {
                return false;
            }

            // Less excludes Max, More excludes Min, and any other type includes both bounds. With
            // Min 1, Max 5 and More, 1 fails and 5 passes.
            switch (Parameter.DependencyType)
            {
                case DependencyType.Less:
                    return NumberValue >= Min && NumberValue < Max;
                case DependencyType.More:
                    return NumberValue > Min && NumberValue <= Max;
                default:
                    return NumberValue >= Min && NumberValue <= Max;
            }
        }

        protected override void SaveStayTime(int timeInSec)
        {

            // Reports the time spent on this screen to the usage service, resolved from the IoC
            // container.
            MvvmCross.Mvx.IoCProvider.Resolve<IDataUsageDbService>().ConfigurationScreensTimeSpent(timeInSec);

        }
    }
}
