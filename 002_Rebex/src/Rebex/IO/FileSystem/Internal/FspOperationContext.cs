using System;

namespace Rebex.IO.FileSystem.Internal
{
    /// <summary>Operation context.</summary>
    [Serializable]
    internal sealed class FspOperationContext : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FspOperationContext"/> class.
        /// </summary>
        private FspOperationContext(bool isRootOperation, bool throwIfMissingNode, FspOperationContext previousContext, bool hasRootOperationInStack)
        {
            this.IsRootOperation = isRootOperation;
            this.ThrowIfMissingNode = throwIfMissingNode;
            this.PreviousContext = previousContext;
            // A root operation always marks the stack as holding a root, whatever the caller
            // passed.
            this.HasRootOperationInStack = this.IsRootOperation || hasRootOperationInStack;
        }

        #region Properties

        /// <summary>
        /// Gets a value indicating whether a root operation is in the stack of contexts.
        /// </summary>
        public bool HasRootOperationInStack
        {
            get => _hasRootOperationInStack;
            private set => _hasRootOperationInStack = value;
        }

        /// <summary>
        /// Gets a value indicating whether the operation being executed is a root operation or not.
        /// </summary>
        public bool IsRootOperation
        {
            get => _isRootOperation;
            private set => _isRootOperation = value;
        }

        /// <summary>
        /// Gets a value indicating whether the code is currently running in a <see cref="FspOperationContext"/> context or not.
        /// </summary>
        public static bool RunningInContext
        {
            get
            {
                return GetCurrent() != null;
            }
        }

        /// <summary>
        /// Gets the current <see cref="FspOperationContext"/> context.
        /// </summary>
        /// <value>
        /// A reference to the current <see cref="FspOperationContext"/> or a <b>null</b>
        /// reference if the context is not set (the executing thread is not executing a file system operation).
        /// </value>
        public static FspOperationContext Current => GetCurrent();

        /// <summary>
        /// Gets the previous context.
        /// </summary>
        public FspOperationContext PreviousContext
        {
            get => _previousContext;
            private set => _previousContext = value;
        }

        /// <summary>
        /// Gets a reference to the <see cref="ICallContextProvider"/> instance used to manage storage area
        /// which holds instance of this class in this application domain.
        /// </summary>
        public static ICallContextProvider CallContextProvider
        {
            get => _callContextProvider;

            set
            {
                // Null is ignored, so the static provider set in the static constructor can be
                // replaced but never cleared.
                if (value != null)
                {
                    _callContextProvider = value;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="FspOperationContext"/> should throw if a node is missing.
        /// </summary>
        public bool ThrowIfMissingNode
        {
            get => _throwIfMissingNode;
            private set => _throwIfMissingNode = value;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// In this case reverts the <see cref="FspOperationContext"/> to its previous state.
        /// </summary>
        public void Dispose() => _callContextProvider.SetValue(CALL_CONTEXT_KEY, PreviousContext);

        /// <summary>Creates a duplicated <see cref="FspOperationContext"/> context.</summary>
        /// <param name="fspOperationContext">
        /// Instruction how <see cref="FspOperationContext"/> context should be created.
        /// </param>
        public static FspOperationContext Duplicate(FspOperationContext fspOperationContext)
        {
            // A null source gives null and leaves the current context untouched.
            if (fspOperationContext == null)
            {
                return null;
            }

            // The copy keeps the source's flags but links to the context current now, not to the
            // source's previous one, so disposing it returns to the caller's context.
            var context = new FspOperationContext(
                 fspOperationContext.IsRootOperation,
                 fspOperationContext.ThrowIfMissingNode,
                 GetCurrent(),
                 fspOperationContext.HasRootOperationInStack);
            SetCurrent(context);
            return context;
        }

        /// <summary>
        /// Creates new <see cref="FspOperationContext" /> and sets it as the current context.
        /// <br/>
        /// The new context will be a <strong>root</strong> context. It throws if a node is missing when
        /// there is no current context, otherwise it takes over that setting from the current context.
        /// </summary>
        public static FspOperationContext CreateRoot()
        {
            // With no current context, the root throws on a missing node; otherwise it inherits
            // that setting.
            FspOperationContext currentContext = Current;
            var context = new FspOperationContext(
                true,
                currentContext == null || currentContext.ThrowIfMissingNode,
                currentContext,
                true);
            SetCurrent(context);
            return context;
        }

        /// <summary>
        /// Creates new <see cref="FspOperationContext" />
        /// and sets it as the current context.
        /// <br/>
        /// The new context will be a <strong>non root</strong> context. It throws if a node is missing when
        /// there is no current context, otherwise it takes over that setting from the current context.
        /// </summary>
        public static FspOperationContext CreateScope()
        {
            // Inherits the root-in-stack flag from the current context, so nesting below a root
            // keeps it visible.
            FspOperationContext currentContext = Current;
            var context = new FspOperationContext(
                false,
                currentContext == null || currentContext.ThrowIfMissingNode,
                currentContext,
                HasRootInStack());
            SetCurrent(context);
            return context;
        }

        /// <summary>
        /// Creates new <see cref="FspOperationContext" /> and sets it as the current context. The new context
        /// is a root context only if the current context is one.
        /// <br />
        /// The new context will throw if file system node is missing.
        /// </summary>
        public static FspOperationContext CreateForRoot()
        {
            FspOperationContext currentContext = Current;
            var context = new FspOperationContext(
                IsRootContext(currentContext),
                true,
                currentContext,
                HasRootInStack());
            SetCurrent(context);
            return context;
        }

        /// <summary>
        /// A null context counts as not root.
        /// </summary>
        private static bool IsRootContext(FspOperationContext context) => context?.IsRootOperation == true;

        /// <summary>
        /// Creates new <see cref="FspOperationContext" /> and sets it as the current context. The new context
        /// is a root context only if the current context is one.
        /// <br/>
        /// The new context will <strong>not throw</strong> if any file system node is missing.
        /// </summary>
        public static FspOperationContext CreateWithoutThrow()
        {
            FspOperationContext currentContext = Current;
            var context = new FspOperationContext(
                IsRootContext(currentContext),
                false,
                currentContext,
                HasRootInStack());

            SetCurrent(context);
            return context;
        }

        /// <summary>
        /// Creates new <see cref="FspOperationContext" /> and sets it as the current context.
        /// If the current context has no root operation in its stack (or there is no <see cref="FspOperationContext" /> at all),
        /// the new context is a root context, otherwise it is a non root context.
        /// </summary>
        public static FspOperationContext Begin() => HasNoRootInStack() ? CreateRoot() : CreateScope();

        /// <summary>
        /// True when there is no current context at all.
        /// </summary>
        private static bool HasNoRootInStack() => !HasRootInStack();

        /// <summary>
        /// Reads the ambient slot through whichever provider is installed now. Swapping
        /// CallContextProvider while contexts are open makes them invisible to later reads.
        /// </summary>
        private static FspOperationContext GetCurrent() => CallContextProvider.GetValue<FspOperationContext>(CALL_CONTEXT_KEY);

        private static bool HasRootInStack()
        {
            FspOperationContext context = Current;
            // Only the current context is checked; its flag already carries the state of the whole
            // chain.
            return context != null && context.HasRootOperationInStack;
        }

        /// <summary>
        /// Overwrites the slot with no check. Contexts must be disposed in reverse order of
        /// creation, or an outer Dispose restores a stale context.
        /// </summary>
        private static void SetCurrent(FspOperationContext context) => _callContextProvider.SetValue(CALL_CONTEXT_KEY, context);

        #endregion

        /// <summary>
        /// All contexts share this one key, so at most one is current per call context.
        /// </summary>
        private const string CALL_CONTEXT_KEY = "FspOperationContext_Key";

        private static ICallContextProvider _callContextProvider;

        /// <summary>
        /// Initializes static members of the <see cref="FspOperationContext"/> class.
        /// </summary>
        static FspOperationContext() => _callContextProvider = new CallContext();

        private bool _hasRootOperationInStack;

        private bool _isRootOperation;

        private FspOperationContext _previousContext;

        private bool _throwIfMissingNode;
    }
}
