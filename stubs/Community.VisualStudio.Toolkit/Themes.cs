// Stand-in for Community.VisualStudio.Toolkit (not served here): the Themes.UseVsTheme attached
// property that File View's XAML sets.
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Shell;

namespace Community.VisualStudio.Toolkit
{
    public static class Themes
    {
        public static readonly DependencyProperty UseVsThemeProperty = DependencyProperty.RegisterAttached(
            "UseVsTheme", typeof(bool), typeof(Themes), new PropertyMetadata(false, OnUseVsThemeChanged));

        public static bool GetUseVsTheme(UIElement element) => (bool)element.GetValue(UseVsThemeProperty);

        public static void SetUseVsTheme(UIElement element, bool value) => element.SetValue(UseVsThemeProperty, value);

        private static void OnUseVsThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Control control || !(bool)e.NewValue)
            {
                return;
            }

            // Resource references follow the environment when the user switches theme.
            control.SetResourceReference(Control.BackgroundProperty, VsBrushes.ToolWindowBackgroundKey);
            control.SetResourceReference(Control.ForegroundProperty, VsBrushes.ToolWindowTextKey);
        }
    }
}
