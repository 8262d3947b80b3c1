/*
 * Marker attribute with no members; only its presence carries information.
 */
using System;

namespace FenreRix.UI.Controls.Base.Commands
{
    public sealed class ContextMenuNotVisibleAttribute : Attribute
    {
    }
}
