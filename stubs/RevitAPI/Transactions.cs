// Stand-in for Revit's transactions and failure processing (Autodesk.Revit.DB.Transaction, TransactionGroup, IFailuresProcessor,
// FailuresAccessor, FailureMessageAccessor): roll-back restores the document as it was at Start; at Commit the model's pending
// failures go to the registered failures processor and what it does takes effect.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public interface IFailuresProcessor
    {
        void Dismiss(Document document);
        FailureProcessingResult ProcessFailures(FailuresAccessor data);
    }

    public class Transaction : IDisposable
    {
        private const int MaxFailureRounds = 4;
        private readonly Document _document;
        private Document.Snapshot _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        internal string _name;

        public Transaction(Document document)
            : this(document, null)
        {
        }

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _name = name;
        }

        public TransactionStatus Commit()
        {
            CheckStarted();
            var status = ProcessFailures() ? TransactionStatus.Committed : TransactionStatus.RolledBack;
            if (status == TransactionStatus.RolledBack)
            {
                _document.Restore(_snapshot);
            }
            return Finish(status);
        }

        public bool HasStarted()
        {
            return _status == TransactionStatus.Started;
        }

        public TransactionStatus RollBack()
        {
            CheckStarted();
            _document.Restore(_snapshot);
            return Finish(TransactionStatus.RolledBack);
        }

        public TransactionStatus Start()
        {
            if (string.IsNullOrEmpty(_name))
            {
                throw new InvalidOperationException("The transaction has no name.");
            }
            if (_status == TransactionStatus.Started)
            {
                throw new InvalidOperationException($"The transaction '{_name}' has already started.");
            }
            if (_document._openTransaction != null)
            {
                throw new InvalidOperationException($"The transaction '{_document._openTransaction._name}' is still open in this document.");
            }
            if (_document._isLinked || _document._closed)
            {
                throw new InvalidOperationException("The document cannot be modified: it is a link or closed.");
            }
            _snapshot = _document.TakeSnapshot();
            _document._openTransaction = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Start(string name)
        {
            _name = name;
            return Start();
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        private void CheckStarted()
        {
            if (_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException($"The transaction '{_name}' has not started.");
            }
        }

        private TransactionStatus Finish(TransactionStatus status)
        {
            _document._openTransaction = null;
            _snapshot = null;
            _status = status;
            return status;
        }

        // The pending failures (those of the model file, raised at the first commit after opening) go to the failures
        // processor, in rounds as long as errors remain. False: the transaction is rolled back.
        private bool ProcessFailures()
        {
            var failures = _document.TakePendingFailures();
            if (failures.Count == 0)
            {
                return true;
            }
            // Only the processor registered on the application is consulted here; Revit also lets
            // each transaction carry its own failure handling options and failures preprocessor
            // through SetFailureHandlingOptions, which this stub does not have.
            var processor = Autodesk.Revit.ApplicationServices.Application.FailuresProcessor;
            for (var round = 0; round < MaxFailureRounds && failures.Count > 0; round++)
            {
                if (processor == null)
                {
                    failures.RemoveAll(f => f.Severity == FailureSeverity.Warning);
                    break;
                }
                var accessor = new FailuresAccessor(_document, failures);
                if (processor.ProcessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack)
                {
                    return false;
                }
                failures.RemoveAll(f => (f.ElementIds.Count > 0 && f.ElementIds.All(id => _document.GetElement(id) == null))
                    || (f.ElementIds.Count == 0 && f.Resolutions.Count > 0));
                if (failures.All(f => f.Severity == FailureSeverity.Warning))
                {
                    return true;
                }
            }
            return failures.All(f => f.Severity == FailureSeverity.Warning);
        }
    }

    /// <summary>
    /// Unlike Revit's TransactionGroup, which also offers Commit and Assimilate, this stub can only
    /// start and roll back, so a started group ends only through RollBack or Dispose.
    /// </summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private readonly string _name;
        private Document.Snapshot _snapshot;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _name = name;
        }

        public bool HasStarted()
        {
            return _status == TransactionStatus.Started;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException($"The transaction group '{_name}' has not started.");
            }
            if (_document._openTransaction != null)
            {
                throw new InvalidOperationException($"The transaction '{_document._openTransaction._name}' inside the group is still open.");
            }
            _document.Restore(_snapshot);
            _snapshot = null;
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started)
            {
                throw new InvalidOperationException($"The transaction group '{_name}' has already started.");
            }
            if (_document._openTransaction != null)
            {
                throw new InvalidOperationException("A transaction group cannot start while a transaction is open.");
            }
            _snapshot = _document.TakeSnapshot();
            _status = TransactionStatus.Started;
            return _status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _document._openTransaction == null)
            {
                RollBack();
            }
        }
    }

    // A failure of the model file (ModelFile.cs, "failures").
    internal class ModelFailure
    {
        public FailureSeverity Severity;
        public string Description;
        public List<ElementId> ElementIds = new List<ElementId>();
        public bool Resolvable = true;
        public List<FailureResolutionType> Resolutions = new List<FailureResolutionType>();
    }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(ModelFailure failure)
        {
            Failure = failure;
        }

        internal ModelFailure Failure { get; }

        public string GetDescriptionText()
        {
            return Failure.Description;
        }

        public ICollection<ElementId> GetFailingElementIds()
        {
            return Failure.ElementIds.ToList();
        }
    }

    public class FailuresAccessor
    {
        private readonly Document _document;
        private readonly List<ModelFailure> _failures;

        internal FailuresAccessor(Document document, List<ModelFailure> failures)
        {
            _document = document;
            _failures = failures;
        }

        public void DeleteAllWarnings()
        {
            _failures.RemoveAll(f => f.Severity == FailureSeverity.Warning);
        }

        public void DeleteElements(IList<ElementId> idsToDelete)
        {
            if (idsToDelete == null)
            {
                throw new ArgumentNullException(nameof(idsToDelete));
            }
            foreach (var id in idsToDelete)
            {
                _document.Delete(id);
            }
        }

        public IList<FailureResolutionType> GetAttemptedResolutionTypes(FailureMessageAccessor failure)
        {
            return failure.Failure.Resolutions.ToList();
        }

        public Document GetDocument()
        {
            return _document;
        }

        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity)
        {
            return _failures.Where(f => f.Severity == severity).Select(f => new FailureMessageAccessor(f)).ToList();
        }

        public bool IsFailureResolutionPermitted(FailureMessageAccessor failure)
        {
            return failure.Failure.Resolvable;
        }

        // Revit's default resolution: delete the failing elements.
        public void ResolveFailures(IList<FailureMessageAccessor> failures)
        {
            if (failures == null)
            {
                throw new ArgumentNullException(nameof(failures));
            }
            foreach (var failure in failures)
            {
                if (!IsFailureResolutionPermitted(failure))
                {
                    throw new InvalidOperationException($"The failure '{failure.GetDescriptionText()}' cannot be resolved.");
                }
                foreach (var id in failure.Failure.ElementIds)
                {
                    _document.Delete(id);
                }
                failure.Failure.Resolutions.Add(FailureResolutionType.DeleteElements);
            }
        }
    }
}
