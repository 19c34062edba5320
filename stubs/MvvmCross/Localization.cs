// Stand-in for MvvmCross.Localization and MvvmCross.Plugin.ResxLocalization: a text provider over a
// ResourceManager and a language binder that looks texts up through the registered provider.
using System.Globalization;
using System.Resources;
using MvvmCross.Localization;

namespace MvvmCross.Localization
{
    public interface IMvxTextProvider
    {
        string GetText(string namespaceKey, string typeKey, string name);
    }

    public interface IMvxLanguageBinder
    {
        string GetText(string entryKey);
    }

    /// <summary>
    /// Resolves IMvxTextProvider from Mvx.IoCProvider on each lookup (throws when none is registered).
    /// </summary>
    public class MvxLanguageBinder : IMvxLanguageBinder
    {
        readonly string _namespaceName;
        readonly string _typeName;

        public MvxLanguageBinder(string namespaceName = null, string typeName = null)
        {
            _namespaceName = namespaceName;
            _typeName = typeName;
        }

        public string GetText(string entryKey)
        {
            return Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText(_namespaceName, _typeName, entryKey);
        }
    }
}

namespace MvvmCross.Plugin.ResxLocalization
{
    public class MvxResxTextProvider : IMvxTextProvider
    {
        readonly ResourceManager _resourceManager;

        public MvxResxTextProvider(ResourceManager resourceManager)
        {
            _resourceManager = resourceManager;
        }

        /// <summary>
        /// Null means the current UI culture.
        /// </summary>
        public CultureInfo CurrentLanguage { get; set; }

        /// <summary>
        /// The resource name is namespace.type.name, leaving out the empty parts; null when missing.
        /// </summary>
        public string GetText(string namespaceKey, string typeKey, string name)
        {
            var key = name;
            if (!string.IsNullOrEmpty(typeKey))
                key = typeKey + "." + key;
            if (!string.IsNullOrEmpty(namespaceKey))
                key = namespaceKey + "." + key;
            return _resourceManager.GetString(key, CurrentLanguage);
        }
    }
}
