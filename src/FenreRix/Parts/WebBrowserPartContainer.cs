/*
 * Specializes FormsPartContainer for FormsWebBrowserCtrl and adds no members of its own.
 */
namespace FenreRix.Parts
{
    using FenreRix.UI.WinForm.Controls;

    internal class WebBrowserPartContainer : FormsPartContainer<FormsWebBrowserCtrl>
    {
    }
}
