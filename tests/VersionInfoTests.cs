/*
 * Checks the window titles and icon built from version resources, and how supported-product
 * attributes are looked up on instances and types.
 */
using FenreRix.Interfaces;
using FenreRix.VersionInfo;
using Xunit;

namespace FenreRix.Tests
{
    public class VersionInfoTests
    {
        [Fact]
        public void WindowTitlesAreFormattedFromTheResources()
        {
            // The format argument is placed in front of "®".
            Assert.Equal("X® Script Editor", string.Format(Version.ScriptEditorWindowTitle, "X"));
            Assert.Equal("X® Admin Console", string.Format(Version.AdminConsoleWindowTitle, "X"));
            Assert.NotNull(Version.ScriptEditorIcon);
        }

        [SupportProducts(SupportedProducts.ScriptEditor)]
        class EditorPart { }
        /// <summary>
        /// DerivedPart has no attribute of its own, so its ScriptEditor value comes from
        /// EditorPart.
        /// </summary>
        class DerivedPart : EditorPart { }

        [Fact]
        public void SupportedProductsAreInheritedAndDefaultToNone()
        {
            Assert.Equal(SupportedProducts.ScriptEditor, SupportProductsAttribute.GetSupportedProducts(new DerivedPart()));
            // A type with no attribute gives None.
            Assert.Equal(SupportedProducts.None, SupportProductsAttribute.GetSupportedProducts(typeof(VersionInfoTests)));
        }
    }
}
