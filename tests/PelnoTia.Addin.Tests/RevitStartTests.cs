/*
 * Drives the add-in's Revit entry points. App.OnStartup builds the ribbon tab and two dockable
 * panes, and push buttons toggle them. RevitFamilyLoadHandler loads and places a family when its
 * ExternalEvent runs. Events are raised first and then executed by ExternalEvent.RunRaised with a
 * UIApplication, which returns how many handlers ran. ConsoleOutput captures Console.Out, where
 * dialog messages appear in these tests; this is how failures without a status callback are
 * checked.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelnoTia.Addin.Commands;
using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Services;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class RevitStartTests
{
    /// <summary>
    /// Gives an application with an open project; a bare new UIApplication() is the no-document
    /// case.
    /// </summary>
    private static UIApplication OpenProject() => new() { ActiveUIDocument = new UIDocument(new Document("Projeto1")) };

    private static string NewRfa(string name)
    {
        // Each file sits in its own temp directory so equal names do not clash between tests; only
        // the file and its name matter here.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name + ".rfa");
        File.WriteAllText(path, "rfa");
        return path;
    }

    private static Result Run(IExternalCommand command, UIApplication app)
    {
        string message = null;
        return command.Execute(new ExternalCommandData { Application = app }, ref message, new ElementSet());
    }

    private static string ConsoleOutput(Action action)
    {
        // The original writer is restored in finally even if the action throws, so later output is
        // not lost.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }


    [Fact]
    public void StartupBuildsTabButtonsAndPaneOnceAndToggleShowsAndHidesThePane()
    {
        var app = OpenProject();
        var host = new UIControlledApplication(app);
        // A second OnStartup on the same host must still succeed and leave one set of panels and
        // buttons.
        Assert.Equal(Result.Succeeded, new App().OnStartup(host));
        Assert.Equal(Result.Succeeded, new App().OnStartup(host));

        var buttons = host.Tabs["RevitBlocks Pro"].SelectMany(p => p.GetItems()).Cast<PushButton>().ToList();
        Assert.Equal(new[] { "Painel", "Ferramentas", ModernLocalization.RibbonHubPanel, ModernLocalization.RibbonTexturesPanel }, host.Tabs["RevitBlocks Pro"].Select(p => p.Name));
        Assert.Equal(new[] { "PelnoTia.Addin.Command", "PelnoTia.Addin.Commands.StandardizeProjectUnitsCommand", "PelnoTia.Addin.ModernCommand", "PelnoTia.Addin.Modern.Commands.OpenTexturesCommand" }, buttons.Select(b => b.ClassName));
        var pane = app.GetDockablePane(App.PaneId);
        var modernPane = app.GetDockablePane(App.ModernPaneId);
        Assert.IsType<MainPanelProvider>(pane.Provider);
        Assert.IsType<MainPanelProvider>(modernPane.Provider);

        string message = null;
        // Clicking the same button shows the pane and then hides it.
        Assert.Equal(Result.Succeeded, buttons[0].Click(app, ref message));
        Assert.True(pane.IsShown());
        buttons[0].Click(app, ref message);
        Assert.False(pane.IsShown());
        // Opening the modern pane also hides the other one.
        Assert.Equal(Result.Succeeded, buttons[2].Click(app, ref message));
        Assert.True(modernPane.IsShown());
        Assert.False(pane.IsShown());

        // Uses the static handler and event that App registers; running the raised event loads the
        // family into the active document.
        App.FamilyLoadHandler.PendingRequest = new RevitInsertRequest { FilePath = NewRfa("Mesa"), FileTitle = "Mesa" };
        App.FamilyInsertExternalEvent.Raise();
        ExternalEvent.RunRaised(app);
        Assert.Single(new FilteredElementCollector(app.ActiveUIDocument.Document).OfClass(typeof(Family)));
    }


    [Fact]
    public void StandardizingUnitsAppliesMetricBrOrIsRefusedWithoutDocument()
    {
        var app = OpenProject();
        Assert.Equal(Result.Succeeded, Run(new StandardizeProjectUnitsCommand(), app));

        var units = app.ActiveUIDocument.Document.GetUnits();
        Assert.Equal(UnitTypeId.Meters, units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId());
        Assert.Equal(UnitTypeId.SquareMeters, units.GetFormatOptions(SpecTypeId.Area).GetUnitTypeId());
        Assert.Equal(UnitTypeId.CubicMeters, units.GetFormatOptions(SpecTypeId.Volume).GetUnitTypeId());
        Assert.Equal(UnitTypeId.Kilograms, units.GetFormatOptions(SpecTypeId.Mass).GetUnitTypeId());
        Assert.Equal(UnitTypeId.Celsius, units.GetFormatOptions(SpecTypeId.HvacTemperature).GetUnitTypeId());
        Assert.Equal(Result.Cancelled, Run(new StandardizeProjectUnitsCommand(), new UIApplication()));
    }

    [Fact]
    public void InsertRequestLoadsTheFamilyOnceStartsPlacingItAndRefusesASecondPendingRequest()
    {
        var app = OpenProject();
        var handler = new RevitFamilyLoadHandler();
        var externalEvent = ExternalEvent.Create(handler);
        var messages = new List<string>();
        var rfa = NewRfa("Cadeira");

        // Two rounds on one handler: a second request is refused while one is pending, and after
        // each run nothing is pending, so the next round is accepted again.
        for (int i = 0; i < 2; i++)
        {
            handler.StatusMessageCallback = messages.Add;
            Assert.True(handler.TryBeginInsertRequest(rfa, "file-1", "token"));
            Assert.False(handler.TryBeginInsertRequest(NewRfa("Sofa"), "file-2", "token"));
            Assert.Equal(ExternalEventRequest.Accepted, externalEvent.Raise());
            Assert.Equal(1, ExternalEvent.RunRaised(app));
            Assert.False(handler.HasPendingRequest);
        }

        // Inserting the same file twice leaves one Family named after the file but makes two
        // placement requests.
        var family = Assert.Single(new FilteredElementCollector(app.ActiveUIDocument.Document).OfClass(typeof(Family)));
        Assert.Equal("Cadeira", family.Name);
        Assert.Equal(new[] { "Cadeira", "Cadeira" }, app.ActiveUIDocument.PlacementRequests.Select(t => t.Name));
        Assert.Equal(new[] { ModernLocalization.FamilyInsertStarted, ModernLocalization.FamilyInsertStarted }, messages);

        // A later request set without a callback (MainPanel, PelnoTia window) reports its failure by TaskDialog.
        handler.PendingRequest = new RevitInsertRequest { FilePath = rfa, FileTitle = "Cadeira" };
        externalEvent.Raise();
        // With no active document and no callback, the failure is written as the tab caption
        // followed by the message.
        Assert.Contains("RevitBlocks Pro: " + ModernLocalization.FamilyInsertNoActiveDocument,
            ConsoleOutput(() => ExternalEvent.RunRaised(new UIApplication())));
        // The callback got nothing from this request, so the count stays at the two start
        // messages.
        Assert.Equal(2, messages.Count);
    }

    [Fact]
    public void MissingFileReportsTheFailureMessage()
    {
        var app = OpenProject();
        var handler = new RevitFamilyLoadHandler();
        var messages = new List<string>();
        handler.StatusMessageCallback = messages.Add;

        // A path that does not exist is still accepted here; the failure is only reported when the
        // event runs.
        Assert.True(handler.TryBeginInsertRequest("/nao/existe/Cadeira.rfa", "file-1", "token"));
        ExternalEvent.Create(handler).Raise();
        ExternalEvent.RunRaised(app);

        Assert.Equal(new[] { ModernLocalization.FamilyInsertGenericFailed }, messages);
        Assert.Empty(new FilteredElementCollector(app.ActiveUIDocument.Document));
    }

    [Fact]
    public void OpenTexturesWithoutTheTexturesAddinSaysItIsNotFound()
    {
        // The command returns Succeeded even when the textures add-in is missing and reports that
        // by dialog.
        var output = ConsoleOutput(() => Assert.Equal(Result.Succeeded, Run(new PelnoTia.Addin.Modern.Commands.OpenTexturesCommand(), OpenProject())));
        Assert.Contains("Texturas PRO: " + ModernLocalization.TexturesNotFoundMessage, output);
    }
}
