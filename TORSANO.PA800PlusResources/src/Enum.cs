/*
 * Gives an enum value's display text, which is the Description attribute on its field when present
 * and otherwise the member name.
 */
using System;
using System.Linq;

namespace TORSANO.PA800PlusResources
{
    internal static class Enum
    {
        public static string GetEnumDescription(System.Enum value)
        {
            var attributes =
                (System.ComponentModel.DescriptionAttribute[])
                value
                    .GetType()
                    .GetField(value.ToString())
                    .GetCustomAttributes(
                        typeof(System.ComponentModel.DescriptionAttribute),
                        false);

            if
                (attributes != null && attributes.Any())
                {
                    // Example: a member marked [Description("Open")] yields Open, and one without
                    // the attribute yields its own name.
                    return attributes.First().Description;
                }
            return value.ToString();
        }
    }
}
