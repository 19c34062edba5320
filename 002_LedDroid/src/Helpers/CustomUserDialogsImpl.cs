using System;
using Acr.UserDialogs;
using Acr.UserDialogs.Builders;
using Android.Text;
using Android.Widget;
using Led.Common.Model;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Led.Droid.Helpers
{
    /// <summary>
    /// Acr's dialogs, with the one thing the core adds: a CustomPromptConfig with ValidatingOnAction keeps
    /// the prompt open and shows the error text while the entered value is refused.
    /// </summary>
    public class CustomUserDialogsImpl : UserDialogsImpl
    {
        public CustomUserDialogsImpl(Func<Android.App.Activity> getTopActivity)
            : base(getTopActivity)
        {
        }

        /// <summary>
        /// Both buttons go through ValidatingOnAction and never through OnAction, because both callbacks
        /// complete the caller's task.
        /// </summary>
        public override IDisposable Prompt(PromptConfig config)
        {
            if (!(config is CustomPromptConfig customConfig) || customConfig.ValidatingOnAction == null)
                return base.Prompt(config);

            var activity = TopActivityFunc();
            AlertDialog dialog = null;
            activity.RunOnUiThread(() =>
            {
                var editText = new EditText(activity) { Hint = config.Placeholder };
                if (config.Text != null)
                {
                    editText.Text = config.Text;
                    editText.SetSelection(config.Text.Length);
                }
                if (config.MaxLength != null)
                    editText.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(config.MaxLength.Value) });
                PromptBuilder.SetInputType(editText, config.InputType);

                dialog = new AlertDialog.Builder(activity, config.AndroidStyleId ?? 0)
                    .SetCancelable(false)
                    .SetMessage(config.Message)
                    .SetTitle(config.Title)
                    .SetView(editText)
                    .SetPositiveButton(config.OkText, (Android.Content.IDialogInterfaceOnClickListener)null)
                    .SetNegativeButton(config.CancelText, (Android.Content.IDialogInterfaceOnClickListener)null)
                    .Create();

                // The buttons' own handlers would always dismiss, so they are replaced once the dialog
                // shows.
                dialog.ShowEvent += (sender, args) =>
                {
                    var okButton = dialog.GetButton((int)Android.Content.DialogButtonType.Positive);
                    okButton.Click += (s, a) =>
                    {
                        var result = customConfig.ValidatingOnAction(new PromptResult(true, editText.Text.Trim()));
                        if (result.IsError)
                        {
                            editText.Error = result.ErrorText;
                            return;
                        }
                        dialog.Dismiss();
                    };
                    dialog.GetButton((int)Android.Content.DialogButtonType.Negative).Click += (s, a) =>
                    {
                        customConfig.ValidatingOnAction(new PromptResult(false, editText.Text.Trim()));
                        dialog.Dismiss();
                    };

                    if (config.OnTextChanged != null)
                    {
                        var textChangedArgs = new PromptTextChangedArgs { Value = editText.Text };
                        config.OnTextChanged(textChangedArgs);
                        okButton.Enabled = textChangedArgs.IsValid;
                        editText.AfterTextChanged += (s, a) =>
                        {
                            textChangedArgs.IsValid = true;
                            textChangedArgs.Value = editText.Text;
                            config.OnTextChanged(textChangedArgs);
                            okButton.Enabled = textChangedArgs.IsValid;
                        };
                    }
                };
                dialog.Show();
            });

            return new DisposableAction(() => activity.RunOnUiThread(() => dialog?.Dismiss()));
        }
    }
}
