// Stand-in for the Revit API (Autodesk.Revit.Attributes): only what the add-in uses. Not the real RevitAPI.dll.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}
