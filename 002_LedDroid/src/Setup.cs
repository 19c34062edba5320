/*
 * Configures MvvmCross Android startup for App. It registers platform services in the IoC
 * container before framework setup and gives the Acr.UserDialogs dialog configs a shared style
 * afterward. It also supplies a custom view presenter and binding builder, custom target bindings
 * and a value combiner. The framework calls these overrides in its own order, so services that
 * later setup resolves must be registered in InitializeFirstChance. Each binding factory ties a
 * view type and a binding name to a binding class, so layouts must use exactly these name strings.
 */
using System;
using Acr.UserDialogs;
using Android.Views;
using Android.Widget;
using Google.Android.Material.TextField;
using Led.Common;
using Led.Common.Interfaces;
using Led.Droid.Bindings;
using Led.Droid.Controls;
using Led.Droid.Converters;
using Led.Droid.Helpers;
using Led.Droid.Services;
using Led.Droid.View.ConfigurationList;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Binding;
using MvvmCross.Binding.Bindings.Target;
using MvvmCross.Binding.Bindings.Target.Construction;
using MvvmCross.Converters;
using MvvmCross.IoC;
using MvvmCross.Platforms.Android;
using MvvmCross.Platforms.Android.Core;
using MvvmCross.Platforms.Android.Presenters;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace Led.Droid
{
	public class Setup : MvxAndroidSetup<App>
	{
		protected override void InitializeFirstChance()
		{
			base.InitializeFirstChance();

			// The plugin instance is read once so that both singletons below come from the same
			// object; each lambda runs only when its type is first resolved.
			var ble = Plugin.BLE.CrossBluetoothLE.Current;

			Mvx.IoCProvider.LazyConstructAndRegisterSingleton(() => ble);
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton(() => ble.Adapter);
			// RegisterType mappings here and below give a new instance on each resolve rather than
			// a shared singleton.
			Mvx.IoCProvider.RegisterType<IPermissions, PermissionsImplementation>();
			// The activity lambda resolves the current top activity each time the dialogs
			// implementation calls it, not at registration, when no activity may exist yet.
			Mvx.IoCProvider.RegisterType(typeof(IUserDialogs), () =>
			{
				return new CustomUserDialogsImpl(() => Mvx.IoCProvider.Resolve<IMvxAndroidCurrentTopActivity>().Activity);
			});
			Mvx.IoCProvider.RegisterType<IDateTimeFormatter, DateTimeFormatterNew>();
			Mvx.IoCProvider.RegisterType<IUserDeviceInfoService, UserDeviceInfoService>();
			Mvx.IoCProvider.RegisterType<IAnalyticsService, AnalyticsService>();
			Mvx.IoCProvider.RegisterType<IShareFileService, ShareFileService>();
		}

		protected override void InitializeLastChance()
		{
			base.InitializeLastChance();

			var activity = Mvx.IoCProvider.Resolve<IMvxAndroidCurrentTopActivity>().Activity;

			// All four dialog config types get the same default style id, so confirm, prompt,
			// alert and action sheet dialogs share one Android style.
			ConfirmConfig.DefaultAndroidStyleId = 2131755209;
			PromptConfig.DefaultAndroidStyleId = 2131755209;
			AlertConfig.DefaultAndroidStyleId = 2131755209;
			ActionSheetConfig.DefaultAndroidStyleId = 2131755209;
		}

		protected override IMvxAndroidViewPresenter CreateViewPresenter()
		{
			// AndroidViewAssemblies tells the presenter which assemblies to search for views.
			return new LedPresenter(AndroidViewAssemblies);
		}

		protected override void FillTargetFactories(IMvxTargetBindingFactoryRegistry registry)
		{
			base.FillTargetFactories(registry);

			// ResourceText is registered separately for TextView and CheckBox, each with its own
			// binding class.
			registry.RegisterCustomBindingFactory<TextView>(
				"ResourceText",
				textView => new TextFromResourceBinding(textView));
			registry.RegisterCustomBindingFactory<CheckBox>(
				"ResourceText",
				textView => new CheckBoxFromResourceBinding(textView));
			registry.RegisterCustomBindingFactory<EditText>(
				"ResourceHint",
				editText => new HintFromResourceBinding(editText));
			registry.RegisterCustomBindingFactory<TextInputLayout>(
				"ResourceHint",
				editText => new TextInputHintFromResourceBinding(editText));
			registry.RegisterCustomBindingFactory<TextInputLayoutX>(
				"ResourceErrorText",
				textInput => new ErrorTextFromResourceBinding(textInput));

			// Unlike the named custom factories, this binds SwipeRevealLayout's LayoutIsOpen
			// property through SwipeRevealIsOpenBinding.
			registry.RegisterPropertyInfoBindingFactory(
				typeof(SwipeRevealIsOpenBinding),
				typeof(SwipeRevealLayout),
				nameof(SwipeRevealLayout.LayoutIsOpen)
			);

			// NumberPicker has two sets of names, MaxValue/MinValue/CurrentValue and their Int
			// variants, each backed by its own binding class, so the name used in a layout picks
			// the set.
			registry.RegisterCustomBindingFactory<NumberPicker>(
			   "MaxValue",
			   numberPicker => new NumberPickerMaxValueBinding(numberPicker));
			registry.RegisterCustomBindingFactory<NumberPicker>(
				"MinValue",
				numberPicker => new NumberPickerMinValueBinding(numberPicker));
			registry.RegisterCustomBindingFactory<NumberPicker>(
				"CurrentValue",
				numberPicker => new NumberPickerValueBinding(numberPicker));

			registry.RegisterCustomBindingFactory<ProgressBar>(
				"Progress",
				progressBar => new ProgressBarValueBinding(progressBar));

			registry.RegisterCustomBindingFactory<NumberPicker>(
			   "MaxValueInt",
			   numberPicker => new NumberPickerMaxValueIntBinding(numberPicker));
			registry.RegisterCustomBindingFactory<NumberPicker>(
				"MinValueInt",
				numberPicker => new NumberPickerMinValueIntBinding(numberPicker));
			registry.RegisterCustomBindingFactory<NumberPicker>(
				"CurrentValueInt",
				numberPicker => new NumberPickerValueIntBinding(numberPicker));

			registry.RegisterCustomBindingFactory<KeyboardHideableEditText>(
				"IsError",
				editText => new EditTextIsErrorBinding(editText));

			// Registered on ViewGroup, so Background here applies to container views.
			registry.RegisterCustomBindingFactory<ViewGroup>(
				"Background",
				view => new LayoutSelectedBinding(view));

			registry.RegisterCustomBindingFactory<TextView>(
				"TextColor",
				textView => new TextViewSelectedBinding(textView));

			registry.RegisterCustomBindingFactory<TextView>(
				"DiagnosticsTextColor",
				textView => new TextDiagnosticsTypeColorBinding(textView));

			// Registered on the base View type, so any view can use TimePaddingLeft.
			registry.RegisterCustomBindingFactory<Android.Views.View>(
				"TimePaddingLeft",
				view => new TimePickerPaddingBinding(view));
		}

		protected override MvxBindingBuilder CreateBindingBuilder()
		{
			// Replaces the default Android binding builder with the custom one.
			return new CustomMvxAndroidBindingBuilder();
		}

		protected override void FillValueConverters(IMvxValueConverterRegistry registry)
		{
			base.FillValueConverters(registry);

			// The combiner registry may not exist yet when converters are filled, so adding the
			// combiner waits in a callback until it is registered; AddOrOverwrite replaces any
			// combiner already under that name.
			Mvx.IoCProvider.CallbackWhenRegistered<MvvmCross.Binding.Combiners.IMvxValueCombinerRegistry>(combinerRegistry =>
			{
				combinerRegistry.AddOrOverwrite("TestActionImage", new TestActionImageValueCombiner());
			});
		}
	}
}
