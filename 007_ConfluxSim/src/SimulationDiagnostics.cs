using System;
using System.Diagnostics;

namespace Conflux.Sim
{
    /// <summary>
    /// Observation hooks. Phase markers are compiled only into development/editor builds.
    ///
    /// Player-action and server-operation observers are separate channels because
    /// performance sampling must count authority costs without charging received input.
    /// </summary>
    public static class SimulationDiagnostics
    {
        public static Action<SimProfilePhase> Observer { get; set; }
        public static Action<SimProfileOperation, bool> OperationObserver { get; set; }

        /// <summary>
        /// These attributes remove calls to Phase entirely, including argument evaluation, unless a
        /// symbol is defined.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        [Conditional("DEVELOPMENT_BUILD")]
        public static void Phase(SimProfilePhase phase)
        {
            Observer?.Invoke(phase);
        }

        public readonly struct OperationScope : IDisposable
        {
            private readonly Action<SimProfileOperation, bool> _observer;
            private readonly SimProfileOperation _operation;

            public OperationScope(SimProfileOperation operation)
            {
                _operation = operation;
                // The observer is captured on entry, so Dispose reports to the same observer even
                // if it is replaced in between.
                _observer = OperationObserver;
                _observer?.Invoke(operation, true);
            }

            public void Dispose()
            {
                _observer?.Invoke(_operation, false);
            }
        }
    }
}
