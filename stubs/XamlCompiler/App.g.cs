// Stand-in for what the WinUI XAML compiler generates from src/App.xaml. That compiler is a Windows
// program and cannot run where the launcher is cross-built; on Windows the project compiles App.xaml
// itself and leaves this file out.
using Microsoft.UI.Xaml.Markup;

namespace Evrilia.Launcher;

public sealed partial class App : IXamlMetadataProvider
{
    private readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider controls = new();
    private bool contentLoaded;

    /// <summary>What App.xaml says: the WinUI control styles are merged into the app's resources.</summary>
    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }

    public IXamlType GetXamlType(Type type) => controls.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => controls.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => controls.GetXmlnsDefinitions();
}
