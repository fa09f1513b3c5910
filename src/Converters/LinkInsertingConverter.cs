/*
 * Rebuilds a TextBlock's inlines from a LinkString by interleaving its text parts with Hyperlink
 * elements taken from the remaining bound values. The result is produced entirely as a side effect
 * on the TextBlock; the converter returns Binding.DoNothing, so the bound target property keeps
 * its value.
 */
using NationalInstruments.Skyline.ServerConfigurator.Utility;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace NationalInstruments.Skyline.ServerConfigurator.Converters
{
    // In order to use this value in a MultiBinding, the binding expressions must be placed in this order:
    // 1. TextBlock
    // 2. LinkString
    // 3..n. Hyperlink
    //       The number of Hyperlink's must match or exceed the number of links in the LinkString instance
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Used by XAML")]
    internal sealed class LinkInsertingConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length < 2)
            {
                return DependencyProperty.UnsetValue;
            }

            InlineCollection inlines = (values[0] as TextBlock)?.Inlines;
            LinkString linkString = values[1] as LinkString;
            if (inlines == null || linkString == null)
            {
                return DependencyProperty.UnsetValue;
            }

            int textCount = linkString.TextParts.Count;
            int linkCount = linkString.Links.Count;
            Hyperlink[] hyperlinks = new Hyperlink[linkCount];

            int linkIndex = 0;
            foreach (IndexLabelPair indexLabelPair in linkString.Links)
            {
                // Each link picks its Hyperlink by its own Index, offset past the TextBlock and
                // LinkString slots: Index 0 uses values[2] and Index 1 uses values[3].
                int valuesIndex = indexLabelPair.Index + 2;
                // A missing or non-Hyperlink entry aborts before inlines.Clear(), leaving the
                // TextBlock's existing content as it was.
                if (values.Length <= valuesIndex)
                {
                    return DependencyProperty.UnsetValue;
                }

                Hyperlink hyperlink = values[valuesIndex] as Hyperlink;
                if (hyperlink == null)
                {
                    return DependencyProperty.UnsetValue;
                }

                // The hyperlink's previous content is replaced by the link label.
                hyperlink.Inlines.Clear();
                hyperlink.Inlines.Add(indexLabelPair.Label);
                hyperlinks[linkIndex] = hyperlink;
                ++linkIndex;
            }

            inlines.Clear();

            int combinedCounts = Math.Max(textCount, linkCount);
            // Emits text part i, then link i. With TextParts ["See ", " or ", ""] and two links,
            // the result is "See ", link 0, " or ", link 1; the empty last part is skipped.
            for (int i = 0; i < combinedCounts; ++i)
            {
                if (i < textCount && !string.IsNullOrEmpty(linkString.TextParts[i]))
                {
                    inlines.Add(linkString.TextParts[i]);
                }

                if (i < linkCount)
                {
                    inlines.Add(hyperlinks[i]);
                }
            }

            return Binding.DoNothing;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
