/*
 * Asked for a string, this returns a MonadObjectWrapper's own ToString text; any other conversion,
 * including expansion into sub-properties, is left to ExpandableObjectConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace FenreRix.ScriptEditor.Shared
{
    internal class MonadObjectConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            if (destType == typeof(string))
            {
                if (value is MonadObjectWrapper)
                {
                    return ((MonadObjectWrapper)value).ToString();
                }
            }
            return base.ConvertTo(context, culture, value, destType);
        }
    }
}
