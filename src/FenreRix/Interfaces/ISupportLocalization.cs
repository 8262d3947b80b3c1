/*
 * Declares a single call that makes the implementer set its localized string resources.
 */
using System.Resources;

namespace FenreRix.Interfaces
{
    public interface ISupportLocalization
    {
        void SetLocalizedStringResources();
    }
}
