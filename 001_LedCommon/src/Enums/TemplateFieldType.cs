/*
 * Field kind; ConvertResponseToString decodes Number through Text and throws
 * NotImplementedException for every other kind.
 */
namespace Led.Common.Enums
{
    public enum TemplateFieldType
    {
        None = 0,
        Number,
        StringNumber,
        StringIntNumber,
        Switch,
        List,
        Time,
        Text,
        Buttons,
        NextScreen,
        Dropdown,
        Schedule,
    }
}
