using System;
using System.Windows;
using Autodesk.Revit.UI;

namespace PelnoTia.Addin
{
    /// <summary>
    /// Dá ao painel encaixável do Revit o seu conteúdo: o MainPanel, ou o painel que o App indicar.
    /// O painel é criado só em SetupDockablePane, para que o registro não carregue o WPF.
    /// </summary>
    public class MainPanelProvider : IDockablePaneProvider
    {
        /// <summary>
        /// Factory that builds the panel content. It runs only when Revit asks for the pane, not
        /// when the provider is built.
        /// </summary>
        private readonly Func<object> _createPanel;

        public MainPanelProvider() : this(() => new MainPanel()) { }

        public MainPanelProvider(Func<object> createPanel)
        {
            _createPanel = createPanel;
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // The factory runs on every call, so each setup gets a new instance. A result that is
            // not a FrameworkElement throws InvalidCastException here.
            data.FrameworkElement = (FrameworkElement)_createPanel();
        }
    }
}
