/*
 * Adds a validation callback to Acr.UserDialogs prompt settings that turns a prompt result into a
 * PromptValidateResult.
 */
using System;
using Acr.UserDialogs;

namespace Led.Common.Model
{
    public class CustomPromptConfig : PromptConfig
    {
        public Func<PromptResult, PromptValidateResult> ValidatingOnAction { get; set; }
    }
}
