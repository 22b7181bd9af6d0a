/*
 * Turns a null value, a BehaviorReadAreas value or a BehaviorReadMethod value into display text
 * from the resources for WPF bindings. Values of any other type pass through unchanged, and the
 * conversion works one way only.
 */
using System;
using System.Windows.Data;
using SolviLia;

namespace FentaTia
{
    class BehaviorConverter : IValueConverter
    {
        public string NullText { get; set; }

        public BehaviorConverter()
        {
            // This is the text for null and for enum values outside the listed cases. A binding
            // can replace it through the setter.
            NullText = Properties.Resources.BehaviorNull;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return this.NullText;
            }
            else if (value is BehaviorReadAreas)
            {
                switch ((BehaviorReadAreas)value)
                {
                    case BehaviorReadAreas.UID:
                        return Properties.Resources.BehaviorAreaUID;
                    case BehaviorReadAreas.UserData:
                        return Properties.Resources.BehaviorAreaDATA;
                    default:
                        return this.NullText;
                }
            }
            else if (value is BehaviorReadMethod)
            {
                switch ((BehaviorReadMethod)value)
                {
                    case BehaviorReadMethod.Single:
                        return Properties.Resources.BehaviorMethodSingle;
                    case BehaviorReadMethod.Multi:
                        return Properties.Resources.BehaviorMethodMulti;
                    default:
                        return this.NullText;
                }
            }
            else
            {
                // The original object goes to the binding target, which then shows it as it would
                // without a converter.
                return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Converting back is not supported, so a binding that writes back through this
            // converter throws.
            throw new NotImplementedException();
        }
    }
}
