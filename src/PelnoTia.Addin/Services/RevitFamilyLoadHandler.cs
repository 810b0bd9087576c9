/*
 * Carries one family-insert request from the add-in windows to Revit. TryBeginInsertRequest stores
 * a RevitInsertRequest only when none is pending. Execute runs in Revit through an ExternalEvent:
 * it takes the request, loads the family in a transaction, activates its first type and asks Revit
 * to start placing it. Results go to the request's callback; with no callback, only failures are
 * shown, in a TaskDialog.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelnoTia.Addin.Modern.Localization;

namespace PelnoTia.Addin.Services
{
    public class RevitInsertRequest
    {
        public string FilePath { get; set; }
        public string FileTitle { get; set; }
        public Action<string> StatusMessageCallback { get; set; }
    }

    /// <summary>
    /// Insere no projeto ativo a família pedida pelas janelas (MainPanel, biblioteca PelnoTia e biblioteca Modern):
    /// carrega o .rfa e inicia a colocação do seu tipo. Roda no contexto do Revit via ExternalEvent.
    /// </summary>
    public class RevitFamilyLoadHandler : IExternalEventHandler
    {
        /// <summary>
        /// Holds at most one request; HasPendingRequest and PendingFilePath both read it.
        /// </summary>
        public RevitInsertRequest PendingRequest { get; set; }
        /// <summary>For the next TryBeginInsertRequest only: requests set without one report failures by TaskDialog.</summary>
        public Action<string> StatusMessageCallback { get; set; }
        public TimeSpan PendingRequestMaxAge { get; } = TimeSpan.FromSeconds(30);
        public bool HasPendingRequest => PendingRequest != null;
        public string PendingFilePath => PendingRequest?.FilePath;

        public bool TryBeginInsertRequest(string filePath, string fileId, string accessToken)
        {
            // The callback is taken and cleared even when a request is already pending, so a
            // rejected call never hands its callback to the next one.
            var callback = StatusMessageCallback;
            StatusMessageCallback = null;
            if (HasPendingRequest) return false;
            PendingRequest = new RevitInsertRequest { FilePath = filePath, FileTitle = Path.GetFileNameWithoutExtension(filePath), StatusMessageCallback = callback };
            return true;
        }

        public void ClearPendingRequest() => PendingRequest = null;

        public void Execute(UIApplication app)
        {
            var request = PendingRequest;
            // Cleared before any work, so a request that throws never stays stuck and blocks new
            // ones.
            PendingRequest = null;
            if (request == null) return;
            try
            {
                var uiDocument = app.ActiveUIDocument;
                if (uiDocument == null) { Report(request, ModernLocalization.FamilyInsertNoActiveDocument, true); return; }

                var document = uiDocument.Document;
                string familyName = Path.GetFileNameWithoutExtension(request.FilePath);
                Family family;
                FamilySymbol symbol;
                using (var transaction = new Transaction(document, "Carregar família RevitBlocks"))
                {
                    transaction.Start();
                    // LoadFamily returns false when the family is already in the project. The
                    // family is then looked up by file name, ignoring case. For example, an
                    // already loaded Cadeira.rfa is found as the family named Cadeira.
                    if (!document.LoadFamily(request.FilePath, out family))
                        family = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>()
                            .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
                    // Only the first type is used. It is activated inside the transaction because
                    // Revit needs an active type before it can be placed.
                    symbol = family?.GetFamilySymbolIds().Select(document.GetElement).OfType<FamilySymbol>().FirstOrDefault();
                    if (symbol != null && !symbol.IsActive) symbol.Activate();
                    transaction.Commit();
                }

                // These checks run after the commit, so a loaded family with no type stays in the
                // project.
                if (family == null) { Report(request, ModernLocalization.FamilyInsertGenericFailed, true); return; }
                if (symbol == null) { Report(request, ModernLocalization.FamilyInsertNoSymbol, true); return; }

                // A placement that cannot be posted is reported with its own message, not the
                // generic failure.
                try { uiDocument.PostRequestForElementTypePlacement(symbol); }
                catch { Report(request, ModernLocalization.FamilyInsertNoAutomaticCommand, true); return; }
                // Success only reaches a callback; it never opens a dialog.
                Report(request, ModernLocalization.FamilyInsertStarted, false);
            }
            catch
            {
                Report(request, ModernLocalization.FamilyInsertGenericFailed, true);
            }
        }

        public string GetName() => "RevitBlocks Pro - Inserir família";

        private static void Report(RevitInsertRequest request, string message, bool failed)
        {
            if (request.StatusMessageCallback != null) request.StatusMessageCallback(message);
            else if (failed) TaskDialog.Show("RevitBlocks Pro", message);
        }
    }
}
