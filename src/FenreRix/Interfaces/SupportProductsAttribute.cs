/*
 * Tags types with the products they support and reads that tag back through reflection. The type
 * overload looks the attribute up on a type, and because of the true argument also on its base
 * classes. When the attribute is absent it returns None. The object overload forwards the
 * instance's runtime type.
 */
using System;

namespace FenreRix.Interfaces
{
    /// <summary>
    /// All is 3, the bitwise OR of AdminConsole (1) and ScriptEditor (2).
    /// </summary>
    [Flags]
    public enum SupportedProducts
    {
        None=0,
        AdminConsole=1,
        ScriptEditor=2,
        All=3
    }
    public sealed class SupportProductsAttribute : Attribute
    {
        public SupportProductsAttribute(SupportedProducts sp)
        {
            SupportedProducts = sp;
        }
        public SupportedProducts SupportedProducts { get; private set; }
        public static SupportedProducts GetSupportedProducts(Type tp)
        {
            SupportProductsAttribute a = (SupportProductsAttribute)Attribute.GetCustomAttribute(tp, typeof(SupportProductsAttribute), true);
            if (a != null)
            {
                return a.SupportedProducts;
            }
            return FenreRix.Interfaces.SupportedProducts.None;
        }

        /// <summary>
        /// obj must not be null, because GetType is called on it directly.
        /// </summary>
        public static SupportedProducts GetSupportedProducts(object obj)
        {
            return GetSupportedProducts(obj.GetType());
        }
    }
    
}
