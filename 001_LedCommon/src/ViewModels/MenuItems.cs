/*
 * Menu entries numbered Dashboard 0, Configurations 1, About 2, Settings 3.
 */
namespace Led.Common.ViewModels
{
    public enum MenuItems
    {
        Dashboard = 0,
        Configurations,
        About,
        Settings,
    }
}
