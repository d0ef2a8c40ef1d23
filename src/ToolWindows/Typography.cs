/*
 * Attached properties that scale text from one environment size and fit a TextBlock to a set
 * number of lines. Setting Role binds the element's FontSize to its EnvironmentSize through a
 * converter that applies a per-role ratio against a base of 12. Setting LineCount or MaxLineCount
 * forces block line stacking and binds LineHeight, plus Height or MaxHeight, to FontSize times the
 * font family's line spacing. Because these are bindings, later changes to the environment size,
 * font size or font family resize the text without further calls.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace StartScreen.ToolWindows
{
    public static class Typography
    {
        private static readonly IValueConverter _fontSizeConverter = new FontSizeConverter();
        private static readonly IMultiValueConverter _lineHeightConverter = new LineHeightConverter();

        /// <summary>
        /// Inherits lets a value set on an ancestor reach every descendant, so one setting rescales
        /// all role-bound text below it; the default of 12 equals the converter's divisor, giving
        /// each role its base size.
        /// </summary>
        public static readonly DependencyProperty EnvironmentSizeProperty = DependencyProperty.RegisterAttached(
            "EnvironmentSize", typeof(double), typeof(Typography), new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty RoleProperty = DependencyProperty.RegisterAttached(
            "Role", typeof(TypographyRole), typeof(Typography), new PropertyMetadata(TypographyRole.Inherit, OnRoleChanged));

        /// <summary>
        /// The validation callback rejects negative counts; zero means the element gets no
        /// line-based sizing.
        /// </summary>
        public static readonly DependencyProperty LineCountProperty = DependencyProperty.RegisterAttached(
            "LineCount", typeof(int), typeof(Typography), new PropertyMetadata(0, OnLineCountChanged), value => (int)value >= 0);

        public static readonly DependencyProperty MaxLineCountProperty = DependencyProperty.RegisterAttached(
            "MaxLineCount", typeof(int), typeof(Typography), new PropertyMetadata(0, OnMaxLineCountChanged), value => (int)value >= 0);

        public static double GetEnvironmentSize(DependencyObject element) => (double)element.GetValue(EnvironmentSizeProperty);
        public static void SetEnvironmentSize(DependencyObject element, double value) => element.SetValue(EnvironmentSizeProperty, value);

        public static TypographyRole GetRole(DependencyObject element) => (TypographyRole)element.GetValue(RoleProperty);
        public static void SetRole(DependencyObject element, TypographyRole value) => element.SetValue(RoleProperty, value);

        public static int GetLineCount(DependencyObject element) => (int)element.GetValue(LineCountProperty);
        public static void SetLineCount(DependencyObject element, int value) => element.SetValue(LineCountProperty, value);

        public static int GetMaxLineCount(DependencyObject element) => (int)element.GetValue(MaxLineCountProperty);
        public static void SetMaxLineCount(DependencyObject element, int value) => element.SetValue(MaxLineCountProperty, value);

        /// <summary>
        /// The cast means attaching this property to anything other than a TextBlock throws
        /// InvalidCastException.
        /// </summary>
        private static void OnLineCountChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
            => ApplyLineCount((TextBlock)element, (int)args.NewValue, FrameworkElement.HeightProperty);

        private static void OnMaxLineCountChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
            => ApplyLineCount((TextBlock)element, (int)args.NewValue, FrameworkElement.MaxHeightProperty);

        private static void ApplyLineCount(TextBlock text, int lines, DependencyProperty heightProperty)
        {
            // Zero undoes the sizing by removing the bindings and the stacking strategy, so the
            // TextBlock returns to its natural layout.
            if (lines == 0)
            {
                BindingOperations.ClearBinding(text, heightProperty);
                BindingOperations.ClearBinding(text, TextBlock.LineHeightProperty);
                text.ClearValue(TextBlock.LineStackingStrategyProperty);
            }
            else
            {
                // BlockLineHeight makes every line exactly LineHeight tall, which is what lets a
                // height of lines times one line's height show exactly that many lines.
                text.SetCurrentValue(TextBlock.LineStackingStrategyProperty, LineStackingStrategy.BlockLineHeight);
                BindingOperations.SetBinding(text, TextBlock.LineHeightProperty, CreateLineHeightBinding(text, 1));
                BindingOperations.SetBinding(text, heightProperty, CreateLineHeightBinding(text, lines));
            }
        }

        /// <summary>
        /// The line count travels as ConverterParameter, so one converter serves both the
        /// single-line LineHeight binding and the multi-line height binding.
        /// </summary>
        private static MultiBinding CreateLineHeightBinding(TextBlock text, int lines) => new()
        {
            Converter = _lineHeightConverter,
            ConverterParameter = lines,
            Bindings =
            {
                new Binding("FontSize") { Source = text },
                new Binding("FontFamily") { Source = text }
            }
        };

        private sealed class LineHeightConverter : IMultiValueConverter
        {
            /// <summary>
            /// FontSize times LineSpacing times lines: with FontSize 14, LineSpacing 1.2 and 3
            /// lines the result is 50.4.
            /// </summary>
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
                => (double)values[0] * ((FontFamily)values[1]).LineSpacing * (int)parameter;

            /// <summary>
            /// Only used in one-way target bindings, so converting back is never needed.
            /// </summary>
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
                => throw new NotSupportedException();
        }

        private static void OnRoleChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            // Clearing the binding lets FontSize fall back to its inherited or default value.
            if ((TypographyRole)args.NewValue is TypographyRole.Inherit)
                BindingOperations.ClearBinding(element, TextElement.FontSizeProperty);
            else
                BindingOperations.SetBinding(element, TextElement.FontSizeProperty, new Binding
                {
                    Source = element,
                    Path = new(EnvironmentSizeProperty),
                    Converter = _fontSizeConverter,
                    ConverterParameter = args.NewValue,
                    Mode = BindingMode.OneWay
                });
        }

        private sealed class FontSizeConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var env = (double)value;

                // Each role scales the environment size against 12: with an environment size of
                // 15, Heading gives 15 × 20 / 12 = 25 and Metadata gives 13.75; any other role
                // gets the 13/12 ratio.
                return (TypographyRole)parameter switch
                {
                    TypographyRole.Metadata => env * 11.0 / 12,
                    TypographyRole.Heading => env * 20.0 / 12,
                    TypographyRole.SectionHeading => env * 16.0 / 12,
                    _ => env * 13.0 / 12
                };
            }

            /// <summary>
            /// DoNothing leaves EnvironmentSize unchanged if a value ever flows back.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => Binding.DoNothing;
        }
    }
}
