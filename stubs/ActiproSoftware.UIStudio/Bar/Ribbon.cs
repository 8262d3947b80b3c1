// Stand-in for the commercial bar controls' ribbon namespace, which the project's callers import
// and use nothing from.
namespace ActiproSoftware.UIStudio.Bar.Ribbon
{
    internal static class RibbonNamespace
    {
    }
}
