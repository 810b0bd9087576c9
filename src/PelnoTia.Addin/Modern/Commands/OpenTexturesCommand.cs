/*
 * Opens the texture library window of a separately loaded add-in through reflection, with no
 * compile-time reference to it. The assembly is looked up among those already loaded in the
 * current AppDomain, then a known type is resolved, then an entry method is picked by name and
 * invoked. Every path, including failures, ends with Result.Succeeded, so problems reach the user
 * only as localized dialogs.
 */
using System;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelnoTia.Addin.Modern.Localization;
using PelnoTia.Addin.Modern.Services;

namespace PelnoTia.Addin.Modern.Commands;

[Transaction(TransactionMode.Manual)]
public class OpenTexturesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var assembly = GetLoadedTexturesAssembly();
            // When the assembly is missing, the message depends on whether the products service
            // reports the product as installed but not loaded, or not installed at all.
            if (assembly == null)
            {
                TaskDialog.Show(
                    "Texturas PRO",
                    ModernSuiteProductsService.IsTexturesProInstalled()
                        ? ModernLocalization.TexturesNotLoadedMessage
                        : ModernLocalization.TexturesNotFoundMessage);
                return Result.Succeeded;
            }

            var texturesAppType = assembly.GetType("RevitBlocksPro.Textures.TexturesApp", throwOnError: false);
            if (texturesAppType == null)
            {
                TaskDialog.Show("Texturas PRO", ModernLocalization.TexturesEntryPointNotFoundMessage);
                return Result.Succeeded;
            }

            // The suite-specific entry point is preferred, and ShowLibraryWindow is tried only
            // when it is absent; both are invoked with no arguments.
            var method = texturesAppType.GetMethod("ShowLibraryWindowFromSuite", BindingFlags.Static | BindingFlags.Public)
                ?? texturesAppType.GetMethod("ShowLibraryWindow", BindingFlags.Static | BindingFlags.Public);
            if (method == null)
            {
                TaskDialog.Show("Texturas PRO", ModernLocalization.TexturesCommandNotFoundMessage);
                return Result.Succeeded;
            }

            var result = method.Invoke(null, null);
            // A false bool return means the window did not open, while a void or other return type
            // counts as success.
            if (method.ReturnType == typeof(bool) && !(bool)result!)
            {
                TaskDialog.Show("Texturas PRO", ModernLocalization.TexturesWindowOpenFailedMessage);
            }

            return Result.Succeeded;
        }
        catch
        {
            // Exceptions from the lookup or from the invoked method itself end here.
            TaskDialog.Show("Texturas PRO", ModernLocalization.TexturesOpenFailedMessage);
            return Result.Succeeded;
        }
    }

    private static Assembly? GetLoadedTexturesAssembly()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Only the simple name is compared, case-insensitively, so the first loaded assembly
            // with that name wins whatever its version.
            if (string.Equals(assembly.GetName().Name, "RevitBlocksPro.Textures", StringComparison.OrdinalIgnoreCase))
            {
                return assembly;
            }
        }

        return null;
    }
}
