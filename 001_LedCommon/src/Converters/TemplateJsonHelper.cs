/*
 * Read-only Json.NET converters that deserialize configuration templates and fields. Each template
 * or field is loaded as a JObject and deserialized again with FirmwareJsonConverter, so
 * FirmwareVersion values inside it are parsed from strings. The result is then localized:
 * TemplateJsonHelper replaces display texts that are resource ids with the localized text.
 * Templates localize each of their fields, and fields localize each of their possible values.
 */
using Led.Common.Helper;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager.DeviceSettings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Led.Common.Converters
{
    internal class TemplateJsonConverter : JsonConverter<ConfigurationTemplateModel>
    {
        public override void WriteJson(JsonWriter writer, ConfigurationTemplateModel value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override ConfigurationTemplateModel ReadJson(JsonReader reader, Type objectType, ConfigurationTemplateModel existingValue, bool hasExistingValue, JsonSerializer serializer)
        {           
            // Loads the whole token, then deserializes its JSON text with the firmware converter
            // attached, and localizes the model afterwards.
            var deserialized = JsonConvert.DeserializeObject<ConfigurationTemplateModel>(JObject.Load(reader).ToString(), new FirmwareJsonConverter());
            deserialized.Localize();
            return deserialized;
        }

        /// <summary>
        /// With CanWrite false, Json.NET does not use this converter when serializing.
        /// </summary>
        public override bool CanWrite => false;
    }

    internal class TemplateFieldJsonConverter : JsonConverter<ConfigurationFieldModel>
    {
        public override void WriteJson(JsonWriter writer, ConfigurationFieldModel value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override ConfigurationFieldModel ReadJson(JsonReader reader, Type objectType, ConfigurationFieldModel existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Same load-and-deserialize path as for templates, for a single field.
            var deserialized = JsonConvert.DeserializeObject<ConfigurationFieldModel>(JObject.Load(reader).ToString(), new FirmwareJsonConverter());
            deserialized.Localize();
            return deserialized;
        }

        public override bool CanWrite => false;
    }
    internal class FirmwareJsonConverter : JsonConverter<FirmwareVersion>
    {
        public override void WriteJson(JsonWriter writer, FirmwareVersion value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override FirmwareVersion ReadJson(JsonReader reader, Type objectType, FirmwareVersion existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A null or empty token value falls back to version 1.0.0; any other text is parsed by
            // FirmwareVersion.FromString.
            var stringValue = reader.Value?.ToString();
            if (string.IsNullOrEmpty(stringValue))
            {
                return new FirmwareVersion
                {
                    Major = 1,
                    Minor = 0,
                    BuildNumber = 0
                };
            }

            return FirmwareVersion.FromString(stringValue);
        }

        public override bool CanWrite => false;

    }

    internal static class TemplateJsonHelper
    {
        /// <summary>
        /// Replaces DisplayValue, Name, GroupName and Header with localized text, then localizes
        /// each possible value.
        /// </summary>
        public static void Localize(this ConfigurationFieldModel field)
        {
            field.DisplayValue = GetStringById(field.DisplayValue);
            field.Name = GetStringById(field.Name);
            field.GroupName = GetStringById(field.GroupName);
            field.Header = GetStringById(field.Header);
            if (field.PossibleValues != null && field.PossibleValues.Any())
            {
                foreach (var possibleValue in field.PossibleValues)
                {
                    Localize(possibleValue);
                }
            }
        }

        /// <summary>
        /// Localizes DisplayValue and Title, then each field; a null or empty Fields list is
        /// skipped.
        /// </summary>
        public static void Localize(this ConfigurationTemplateModel template)
        {
            template.DisplayValue = GetStringById(template.DisplayValue);
            template.Title = GetStringById(template.Title);
            if (template.Fields != null && template.Fields.Any())
            {
                foreach (var field in template.Fields)
                {
                    Localize(field);
                }
            }
        }

        /// <summary>
        /// Returns the localized text for the id, or the id unchanged when it is null or empty or
        /// the lookup gives no text, so unknown ids show as literal text.
        /// </summary>
        public static string GetStringById(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                var localized = LocalizationBinder.GetText(id);
                if (!string.IsNullOrEmpty(localized))
                {
                    return localized;
                }
            }
            return id;
        }
    }
}
