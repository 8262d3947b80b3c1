/*
 * Declares one RequestClose event for dialog view models to raise.
 */
namespace FenreRix.Parts.ViewModels
{
    using System;

    public interface IDialogViewModel
    {
        event EventHandler RequestClose;
    }
}
