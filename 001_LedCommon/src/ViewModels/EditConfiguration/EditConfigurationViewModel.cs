using Acr.UserDialogs;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Services;
using Led.Common.ViewModels.EditConfiguration.ConfigurationRow;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

namespace Led.Common.ViewModels.EditConfiguration
{
    /// <summary>
    /// IsEditMode is set at construction; the other fields are optional extras.
    /// </summary>
    public class EditConfigurationParameter : BaseConfigurationRowListParam
    {
        public EditConfigurationParameter(DeviceConfigurationModel configuration, bool isEditMode) : base(configuration)
        {
            IsEditMode = isEditMode;
        }

        public bool IsEditMode { get; set; }

        public bool IsFromGuidedSetup { get; set; }

        public string FriendlyName { get; set; }
    }

    public class EditConfigurationResult
    {
        /// <summary>
        /// These are the outcomes the edit screen can report back to its caller. None means no
        /// action was taken.
        /// </summary>
        public enum CrudAction
        {
            CreateOrUpdate,
            Delete,
            SkipAtFirst,
            Skip,
            AdjustToDevice,
            AdjustFromDevice,
            SaveExistingToNew,
            None
        }

        public EditConfigurationResult(CrudAction action)
        {
            Action = action;
        }

        public DeviceConfigurationModel Configuration { get; set; }

        public CrudAction Action { get; set; }

        public string DeviceFriendlyName { get; set; }
    }
}
