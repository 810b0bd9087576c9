using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelnoTia.Addin.Commands
{
    /// <summary>Aplica o padrão "Métrico BR - m, kg, °C" às unidades do projeto ativo.</summary>
    [Transaction(TransactionMode.Manual)]
    public class StandardizeProjectUnitsCommand : IExternalCommand
    {
        /// <summary>
        /// Only length, area, volume, mass and HVAC/piping temperature change. Other specs keep
        /// their current format options.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var document = commandData.Application.ActiveUIDocument?.Document;
            if (document == null)
            {
                TaskDialog.Show("RevitBlocks Pro", "Abra um projeto para padronizar as unidades.");
                // With no open project this returns Cancelled rather than Failed, and nothing is
                // changed.
                return Result.Cancelled;
            }

            // The edits below reach the document only through SetUnits, which Revit allows only
            // inside an open transaction.
            var units = document.GetUnits();
            units.SetFormatOptions(SpecTypeId.Length, new FormatOptions(UnitTypeId.Meters));
            units.SetFormatOptions(SpecTypeId.Area, new FormatOptions(UnitTypeId.SquareMeters));
            units.SetFormatOptions(SpecTypeId.Volume, new FormatOptions(UnitTypeId.CubicMeters));
            units.SetFormatOptions(SpecTypeId.Mass, new FormatOptions(UnitTypeId.Kilograms));
            units.SetFormatOptions(SpecTypeId.HvacTemperature, new FormatOptions(UnitTypeId.Celsius));
            units.SetFormatOptions(SpecTypeId.PipingTemperature, new FormatOptions(UnitTypeId.Celsius));

            using (var transaction = new Transaction(document, "Padronizar unidades - Métrico BR"))
            {
                transaction.Start();
                document.SetUnits(units);
                transaction.Commit();
            }

            TaskDialog.Show("RevitBlocks Pro",
                "Padrão Métrico BR - m, kg, °C aplicado ao projeto atual:\n" +
                "comprimento m, área m², volume m³, massa kg, temperatura °C.");
            return Result.Succeeded;
        }
    }
}
