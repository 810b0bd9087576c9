namespace Autodesk.Revit.DB { } namespace Autodesk.Revit.UI { } namespace Autodesk.Revit.Attributes { } namespace Autodesk.Revit.UI.Events { }
