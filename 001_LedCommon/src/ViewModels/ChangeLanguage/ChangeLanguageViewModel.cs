/*
 * Lists the values of the GalbenixLanguage enum with the current language marked, and switches the
 * app language when one is picked. Initialize must run before the command, because it loads the
 * settings record that the command later changes and saves. A pick moves the selection mark, sets
 * the resource culture, rebinds localized text, saves the culture name and publishes
 * ChangeLanguageMessage so other screens can refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Led.Common.Enums;

using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model.Manager;
using Led.Common.Resources;

using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Led.Common.Helper;

namespace Led.Common.ViewModels.ChangeLanguage
{
	public class ChangeLanguageViewModel : BaseViewModel
	{
		#region Variables

		private readonly ICommonDbService _dbService;

		private readonly IMvxMessenger _messenger;

		private IMvxCommand _changeLanguageCommand;
		private SettingsModel _settings;

		#endregion

		#region Constructors

		public ChangeLanguageViewModel(IMvxNavigationService navigationService, ICommonDbService dbService, IMvxMessenger messenger) : base(navigationService)
		{
			_dbService = dbService;
			_messenger = messenger;
		}

		#endregion

		#region Properties

		public List<LanguageItemViewModel> Languages { get; set; }

		#endregion

		#region Commands

		/// <summary>
		/// Change language command
		/// </summary>
		public IMvxCommand ChangeLanguageCommand => _changeLanguageCommand ?? (_changeLanguageCommand = new MvxCommand<LanguageItemViewModel>(item =>
		{
			// The previous mark is cleared before the new one is set, so one item stays selected.
			var actual = Languages.FirstOrDefault(x => x.Selected);

			if (actual != null)
				actual.Selected = false;

			item.Selected = true;

			// The culture is set before PageTitle is read, so the title comes back in the new
			// language.
			StringRes.Culture = new CultureInfo(item.Language.Name());
			PageTitle = StringRes.ChangeLanguage;
			LocalizationBinder.SetCurrentCulture(StringRes.Culture);
			// Saves the same name string that built the CultureInfo, so a later Initialize
			// compares it against the enum names in the same form.
			_settings.CurrentCulture = item.Language.Name();
			_dbService.SaveSettings(_settings);
			_messenger.Publish(new ChangeLanguageMessage(this));
		}));
		#endregion

		#region Methods

		/// <summary>
		/// Inits view model
		/// </summary>
		public override async Task Initialize()
		{
			_settings = _dbService.GetSettings();

			// With no culture chosen yet, the device culture is used so that the Selected test
			// below has a name to compare.
			if (StringRes.Culture == null)
			{
				StringRes.Culture = CultureInfo.CurrentCulture;
			}

			// An item is marked only when its enum Name() equals the culture name exactly; if none
			// match, no item starts selected.
			Languages = Enum.GetValues(typeof(GalbenixLanguage)).Cast<GalbenixLanguage>().Select(x => new LanguageItemViewModel
			{
				Language = x,
				Selected = x.Name() == StringRes.Culture.Name
			}).ToList();
		}

		/// <summary>
		/// Starts view model
		/// </summary>
		public override void Start()
		{
			base.Start();
		}

		/// <summary>
		/// Appearing view model
		/// </summary>
		public override void ViewAppearing()
		{
			base.ViewAppearing();

			PageTitle = StringRes.ChangeLanguage;
		}

		#endregion
	}

	public class LanguageItemViewModel : BaseSelectItem
	{
		public override string Name => Language.Display();

		public GalbenixLanguage Language { get; set; }
	}
}
