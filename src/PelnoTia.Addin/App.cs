/*
 * Builds the add-in's ribbon at Revit startup, creates the external event used for family loading,
 * and registers two dockable panes. Each ribbon panel and button is looked up by name before it is
 * created, so running the setup again adds no duplicates. After startup, an Idling handler shows
 * the first pane once, when Revit is idle. Command toggles a pane by id, and ModernCommand reuses
 * that logic for the second pane by overriding PaneId.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelnoTia.Addin.Modern;
using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Services;

namespace PelnoTia.Addin
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// These fixed GUIDs are the only link between registration in OnStartup, the Idling
        /// handler and the commands, so all of them must use the same values.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("8AA417B3-0456-4910-9980-55DA1C20A390"));
        public static readonly DockablePaneId ModernPaneId =
            new DockablePaneId(new Guid("5B0C7E21-3D4A-4F6B-9C2E-7A1D8E4F6B30"));

        /// <summary>
        /// Assigned only in OnStartup; if startup throws before that point, this property and the
        /// event stay null.
        /// </summary>
        public static RevitFamilyLoadHandler FamilyLoadHandler { get; private set; }
        public static ExternalEvent FamilyLoadExternalEvent { get; private set; }
        /// <summary>
        /// Alias properties that return the same handler and event objects under a second name.
        /// </summary>
        public static RevitFamilyLoadHandler FamilyInsertService => FamilyLoadHandler;
        public static ExternalEvent FamilyInsertExternalEvent => FamilyLoadExternalEvent;

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Any exception, such as the one thrown when the tab already exists, is ignored so
                // that startup can continue.
                try { application.CreateRibbonTab("RevitBlocks Pro"); } catch { }

                RibbonPanel panel = null;
                // Reuses an existing "Painel" panel, so a second run does not create a duplicate
                // panel.
                foreach (RibbonPanel p in application.GetRibbonPanels("RevitBlocks Pro"))
                    if (p.Name == "Painel") { panel = p; break; }

                if (panel == null)
                    panel = application.CreateRibbonPanel("RevitBlocks Pro", "Painel");

                // Buttons load their command by assembly path plus full type name, so each
                // className string must match a real type in this DLL.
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

                    // AddItem returns a general RibbonItem, so the tooltip is set only when the
                    // result is a PushButton.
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

                // The same find-or-create logic, applied through the helper to the localized Hub
                // and Textures panels.
                AddButtonOnce(application, ModernLocalization.RibbonHubPanel, "ToggleModernPanel",
                    ModernLocalization.RibbonOpenHubButton, "PelnoTia.Addin.ModernCommand", ModernLocalization.RibbonOpenHubToolTip);
                AddButtonOnce(application, ModernLocalization.RibbonTexturesPanel, "OpenTextures",
                    ModernLocalization.RibbonOpenTexturesButton, "PelnoTia.Addin.Modern.Commands.OpenTexturesCommand", ModernLocalization.RibbonOpenTexturesToolTip);

                // The handler gets a matching ExternalEvent, exposed statically so other code can
                // raise it to load families.
                FamilyLoadHandler = new RevitFamilyLoadHandler();
                FamilyLoadExternalEvent = ExternalEvent.Create(FamilyLoadHandler);

                application.RegisterDockablePane(
                    PaneId,
                    "RevitBlocks Pro",
                    new MainPanelProvider());
                // Both panes use MainPanelProvider; this one passes a factory so the provider
                // builds a ModernMainPanel.
                application.RegisterDockablePane(ModernPaneId, "RevitBlocks Pro Hub", new MainPanelProvider(() => new ModernMainPanel()));

                // Stays subscribed until OnShutdown removes it, even after the startup pane has
                // been shown.
                application.Idling += Application_Idling;

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any failure ends startup with Failed, and panels or buttons added before the
                // exception remain in place.
                TaskDialog.Show("RevitBlocks Pro",
                    "Erro ao iniciar o add-in:\n\n" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Static, so it is shared by every App instance; once set, the Idling handler does
        /// nothing.
        /// </summary>
        static bool _startupPaneShown = false;

        /// <summary>Adiciona um botão ao painel da aba RevitBlocks Pro, criando o painel se preciso, sem duplicar.</summary>
        static void AddButtonOnce(UIControlledApplication application, string panelName, string name, string text, string className, string toolTip)
        {
            RibbonPanel panel = null;
            foreach (RibbonPanel p in application.GetRibbonPanels("RevitBlocks Pro"))
                if (p.Name == panelName) { panel = p; break; }

            if (panel == null)
                panel = application.CreateRibbonPanel("RevitBlocks Pro", panelName);

            // If a button with this name already exists, the method returns without adding
            // another.
            foreach (RibbonItem item in panel.GetItems())
                if (item.Name == name) return;

            if (panel.AddItem(new PushButtonData(name, text, Assembly.GetExecutingAssembly().Location, className)) is PushButton button)
                button.ToolTip = toolTip;
        }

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
            // After the first successful pass, every later idle call returns here at once.
            if (_startupPaneShown) return;
            try
            {
                var uiApp = sender as UIApplication;
                // Returns without setting the flag, so the attempt is repeated on the next idle
                // call.
                if (uiApp == null) return;

                // GetDockablePane deve ser chamado em contexto IDLE seguro
                var pane = uiApp.GetDockablePane(PaneId);
                if (pane != null && !pane.IsShown())
                    pane.Show();

                // Set only when no exception occurred; if the pane lookup or Show throws, the
                // empty catch leaves the flag false and the next idle call tries again.
                _startupPaneShown = true;
            }
            catch { }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// Virtual, so a subclass can pick which registered pane Execute toggles without repeating
        /// the method.
        /// </summary>
        protected virtual DockablePaneId PaneId => App.PaneId;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                var pane = commandData.Application.GetDockablePane(PaneId);

                // A missing pane is reported to the user and ends the command with Failed.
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
                // Passing the text back through the ref parameter gives it to Revit along with the
                // Failed result.
                message = ex.Message;
                TaskDialog.Show("RevitBlocks Pro",
                    "Erro ao alternar o painel:\n\n" + ex.Message);
                return Result.Failed;
            }
        }
    }

    /// <summary>Mostra ou oculta o painel do Hub Modern, com a mesma lógica do Command.</summary>
    [Transaction(TransactionMode.Manual)]
    public class ModernCommand : Command
    {
        /// <summary>
        /// Only the pane id changes; Execute and its error handling come from Command.
        /// </summary>
        protected override DockablePaneId PaneId => App.ModernPaneId;
    }
}
