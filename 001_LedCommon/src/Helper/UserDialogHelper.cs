/*
 * Shows a prompt for a configuration name and completes a TaskCompletionSource from the dialog
 * callbacks. PromptConfigurationName awaits that task, returning the entered value on OK or an
 * empty string on cancel.
 */
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Resources;

using MvvmCross;
using System.Threading.Tasks;

namespace Led.Common.Helper
{
    public static class UserDialogHelper
    {
        public static async Task<string> PromptConfigurationName()
        {
            var userDialog = Mvx.IoCProvider.Resolve<Acr.UserDialogs.IUserDialogs>();
            var dbService = Mvx.IoCProvider.Resolve<IConfigurationDbService>();
            var completionSource = new TaskCompletionSource<Acr.UserDialogs.PromptResult>();
            userDialog.Prompt(new CustomPromptConfig
            {
                InputType = Acr.UserDialogs.InputType.Name,
                Message = StringRes.EnterConfigurationName,
                CancelText = StringRes.Cancel,
                OkText = StringRes.OK,
                MaxLength = 32,
                Placeholder = StringRes.ConfigurationName,
                ValidatingOnAction = (Acr.UserDialogs.PromptResult promptResult) =>
                {
                    // A cancel completes the task straight away, and no validation is run.
                    if (!promptResult.Ok)
                    {
                        completionSource.SetResult(promptResult);
                        return new PromptValidateResult { IsError = false };
                    }

                    // ValidateConfigurationName returns null for a valid name or an error message,
                    // which is shown while the dialog stays open.
                    var errorMessage = NameValidator.ValidateConfigurationName(promptResult.Text);
                    if (errorMessage != null)
                    {
                        return new PromptValidateResult { IsError = true, ErrorText = errorMessage };
                    }

                    // The name must also not already exist in the configuration database;
                    // Guid.Empty is passed as the id argument.
                    if (dbService.ConfigurationNameWithNameExists(System.Guid.Empty, promptResult.Text))
                    {
                        return new PromptValidateResult { IsError = true, ErrorText = StringRes.FieldUnique };
                    }

                    // Only a name that passes both checks completes the task.
                    completionSource.SetResult(promptResult);
                    return new PromptValidateResult { IsError = false };
                },
                OnAction = (Acr.UserDialogs.PromptResult promptResult) =>
                {
                    completionSource.SetResult(promptResult);
                },
                OnTextChanged = (Acr.UserDialogs.PromptTextChangedArgs args) =>
                {
                    // Updates IsValid as the user types, using the same name rule as the OK check.
                    args.IsValid = NameValidator.ValidateConfigurationName(args.Value) == null;
                }
            });

            var result = await completionSource.Task;

            if (result.Ok)
            {
                return result.Value;
            }

            return string.Empty;
        }
    }
}
