// Stand-in for Revit's API: the exceptions it throws.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string m = null) : base(m) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string m = null) : base(m) { } }
    public class ArgumentOutOfRangeException : ArgumentException { public ArgumentOutOfRangeException(string m = null) : base(m) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string m = null) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m = null) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string m = null) : base(m) { } }
}

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Revit also defines ReadOnly, but only Manual exists here, and the attribute below drops the
    /// mode Revit exposes as Mode.
    /// </summary>
    public enum TransactionMode { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}
