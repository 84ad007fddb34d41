// Stand-in for Unity.Profiling: ProfilerMarker samples are no-ops.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { Name = name; }
        internal string Name { get; }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
