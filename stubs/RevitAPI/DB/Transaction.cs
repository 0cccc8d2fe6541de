// Stand-in for Revit's API: transactions with an undo log, and failure handling options.
namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
    public enum FailureSeverity { None, Warning }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack }

    public class Transaction : IDisposable
    {
        readonly Document _doc;
        FailureHandlingOptions _options = new();
        internal readonly List<Action> UndoLog = new();

        /// <summary>
        /// The name is dropped here, whereas in Revit the name is kept and Start throws if the
        /// transaction has none.
        /// </summary>
        public Transaction(Document doc, string name = null) { _doc = doc; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() => Status;

        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open.");
            _doc.OpenTransaction = this;
            UndoLog.Clear();
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            if (_options.Preprocessor?.PreprocessFailures(new FailuresAccessor()) == FailureProcessingResult.ProceedWithRollBack) return RollBack();
            _doc.OpenTransaction = null;
            return Status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            for (int i = UndoLog.Count - 1; i >= 0; i--) UndoLog[i]();
            UndoLog.Clear();
            _doc.OpenTransaction = null;
            return Status = TransactionStatus.RolledBack;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) => _options = o;

        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        /// <summary>
        /// The flag is ignored in this stub, whereas in Revit it decides whether failures are
        /// cleared after a rollback.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool v) => this;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>The warnings and errors a commit raised; the stand-in's model raises none of its own.</summary>
    public class FailuresAccessor
    {
        readonly List<FailureMessageAccessor> _messages = new();
        internal FailuresAccessor() { }
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        public void DeleteWarning(FailureMessageAccessor f) { if (f.GetSeverity() == FailureSeverity.Warning) _messages.Remove(f); }
    }

    public class FailureMessageAccessor
    {
        readonly FailureSeverity _severity;
        public FailureMessageAccessor(FailureSeverity severity) { _severity = severity; }
        public FailureSeverity GetSeverity() => _severity;
    }
}
