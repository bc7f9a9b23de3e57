// A stand-in for Revit's API (RevitAPI.dll): the attributes and exceptions that ZalmeZa uses.

using System;

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Imitates Revit's transaction attribute with its mode, and three Revit exception types built
    /// on .NET's.
    /// </summary>
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : System.ArgumentException { }

    public class InvalidOperationException : System.InvalidOperationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class OperationCanceledException : System.OperationCanceledException { }
}
