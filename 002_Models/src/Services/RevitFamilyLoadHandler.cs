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
    }

    /// <summary>
    /// Insere no projeto ativo a família pedida pelas janelas (MainPanel, biblioteca PelnoTia e biblioteca Modern):
    /// carrega o .rfa e inicia a colocação do seu tipo. Roda no contexto do Revit via ExternalEvent.
    /// </summary>
    public class RevitFamilyLoadHandler : IExternalEventHandler
    {
        public RevitInsertRequest PendingRequest { get; set; }
        public Action<string> StatusMessageCallback { get; set; }
        public TimeSpan PendingRequestMaxAge { get; } = TimeSpan.FromSeconds(30);
        public bool HasPendingRequest => PendingRequest != null;
        public string PendingFilePath => PendingRequest?.FilePath;

        public bool TryBeginInsertRequest(string filePath, string fileId, string accessToken)
        {
            if (HasPendingRequest) return false;
            PendingRequest = new RevitInsertRequest { FilePath = filePath, FileTitle = Path.GetFileNameWithoutExtension(filePath) };
            return true;
        }

        public void ClearPendingRequest() => PendingRequest = null;

        public void Execute(UIApplication app)
        {
            var request = PendingRequest;
            PendingRequest = null;
            if (request == null) return;
            try
            {
                var uiDocument = app.ActiveUIDocument;
                if (uiDocument == null) { Report(ModernLocalization.FamilyInsertNoActiveDocument, true); return; }

                var document = uiDocument.Document;
                string familyName = Path.GetFileNameWithoutExtension(request.FilePath);
                Family family;
                FamilySymbol symbol;
                using (var transaction = new Transaction(document, "Carregar família RevitBlocks"))
                {
                    transaction.Start();
                    if (!document.LoadFamily(request.FilePath, out family))
                        family = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>()
                            .FirstOrDefault(f => string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase));
                    symbol = family?.GetFamilySymbolIds().Select(document.GetElement).OfType<FamilySymbol>().FirstOrDefault();
                    if (symbol != null && !symbol.IsActive) symbol.Activate();
                    transaction.Commit();
                }

                if (family == null) { Report(ModernLocalization.FamilyInsertGenericFailed, true); return; }
                if (symbol == null) { Report(ModernLocalization.FamilyInsertNoSymbol, true); return; }

                try { uiDocument.PostRequestForElementTypePlacement(symbol); }
                catch { Report(ModernLocalization.FamilyInsertNoAutomaticCommand, true); return; }
                Report(ModernLocalization.FamilyInsertStarted, false);
            }
            catch
            {
                Report(ModernLocalization.FamilyInsertGenericFailed, true);
            }
        }

        public string GetName() => "RevitBlocks Pro - Inserir família";

        private void Report(string message, bool failed)
        {
            if (StatusMessageCallback != null) StatusMessageCallback(message);
            else if (failed) TaskDialog.Show("RevitBlocks Pro", message);
        }
    }
}
