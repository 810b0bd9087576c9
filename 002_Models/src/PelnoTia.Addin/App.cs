using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelnoTia.Addin.Services;

namespace PelnoTia.Addin
{
    public class App : IExternalApplication
    {
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("8AA417B3-0456-4910-9980-55DA1C20A390"));

        public static RevitFamilyLoadHandler FamilyLoadHandler { get; private set; }
        public static ExternalEvent FamilyLoadExternalEvent { get; private set; }
        public static RevitFamilyLoadHandler FamilyInsertService => FamilyLoadHandler;
        public static ExternalEvent FamilyInsertExternalEvent => FamilyLoadExternalEvent;

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                try { application.CreateRibbonTab("RevitBlocks Pro"); } catch { }

                RibbonPanel panel = null;
                foreach (RibbonPanel p in application.GetRibbonPanels("RevitBlocks Pro"))
                    if (p.Name == "Painel") { panel = p; break; }

                if (panel == null)
                    panel = application.CreateRibbonPanel("RevitBlocks Pro", "Painel");

                string dllPath = Assembly.GetExecutingAssembly().Location;

                bool alreadyExists = false;
                foreach (RibbonItem item in panel.GetItems())
                    if (item.Name == "TogglePanel") { alreadyExists = true; break; }

                if (!alreadyExists)
                {
                    var buttonData = new PushButtonData(
                        name:             "TogglePanel",
                        text:             "Mostrar\n/ Ocultar",
                        assemblyName:     dllPath,
                        className:        "PelnoTia.Addin.Command");

                    var button = panel.AddItem(buttonData) as PushButton;
                    if (button != null)
                        button.ToolTip = "Mostrar ou ocultar o painel RevitBlocks Pro";
                }

                RibbonPanel toolsPanel = null;
                foreach (RibbonPanel p in application.GetRibbonPanels("RevitBlocks Pro"))
                    if (p.Name == "Ferramentas") { toolsPanel = p; break; }

                if (toolsPanel == null)
                    toolsPanel = application.CreateRibbonPanel("RevitBlocks Pro", "Ferramentas");

                bool standardizeButtonExists = false;
                foreach (RibbonItem item in toolsPanel.GetItems())
                    if (item.Name == "StandardizeProjectUnits") { standardizeButtonExists = true; break; }

                if (!standardizeButtonExists)
                {
                    var standardizeButtonData = new PushButtonData(
                        name: "StandardizeProjectUnits",
                        text: "Padronizar\nUnidades",
                        assemblyName: dllPath,
                        className: "PelnoTia.Addin.Commands.StandardizeProjectUnitsCommand");

                    var standardizeButton = toolsPanel.AddItem(standardizeButtonData) as PushButton;
                    if (standardizeButton != null)
                        standardizeButton.ToolTip = "Aplicar o padrão Métrico BR - m, kg, °C ao projeto atual";
                }

                FamilyLoadHandler = new RevitFamilyLoadHandler();
                FamilyLoadExternalEvent = ExternalEvent.Create(FamilyLoadHandler);

                var paneProvider = new MainPanelProvider();
                application.RegisterDockablePane(
                    PaneId,
                    "RevitBlocks Pro",
                    paneProvider);

                application.Idling += Application_Idling;

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("RevitBlocks Pro",
                    "Erro ao iniciar o add-in:\n\n" + ex.Message);
                return Result.Failed;
            }
        }

        static bool _startupPaneShown = false;

        public Result OnShutdown(UIControlledApplication application)
        {
            // Remove o handler Idling
            application.Idling -= Application_Idling;
            return Result.Succeeded;
        }

        /// <summary>
        /// Handler Idling — aguarda Revit estar em modo IDLE antes de
        /// interagir com o DockablePane, evitando crash nativo.
        /// Executa apenas uma vez no startup.
        /// </summary>
        void Application_Idling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            if (_startupPaneShown) return;
            try
            {
                var uiApp = sender as UIApplication;
                if (uiApp == null) return;

                // GetDockablePane deve ser chamado em contexto IDLE seguro
                var pane = uiApp.GetDockablePane(PaneId);
                if (pane != null && !pane.IsShown())
                    pane.Show();

                _startupPaneShown = true;
            }
            catch { }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                var pane = commandData.Application.GetDockablePane(App.PaneId);

                if (pane == null)
                {
                    TaskDialog.Show("RevitBlocks Pro", "Painel não encontrado.");
                    return Result.Failed;
                }

                // Toggle: mostrar/ocultar
                if (pane.IsShown())
                    pane.Hide();
                else
                    pane.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show("RevitBlocks Pro",
                    "Erro ao alternar o painel:\n\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
