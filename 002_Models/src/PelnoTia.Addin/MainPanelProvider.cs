using Autodesk.Revit.UI;

namespace PelnoTia.Addin
{
    /// <summary>Dá ao painel encaixável do Revit o seu conteúdo, o MainPanel.</summary>
    public class MainPanelProvider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = new MainPanel();
        }
    }
}
