using System.Windows;

// Tells WPF to look up the default styles of the custom controls in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
