using MvvmCross.Platforms.Android.Binding;

namespace Led.Droid
{
    /// <summary>
    /// The binding builder that Setup creates. The app's own target bindings are registered in
    /// Setup.FillTargetFactories and its combiner in Setup.FillValueConverters, so this builder adds
    /// nothing to MvvmCross's Android one.
    /// </summary>
    public class CustomMvxAndroidBindingBuilder : MvxAndroidBindingBuilder
    {
    }
}
