// Stands in for part of the Unity engine: Unity.Profiling's ProfilerMarker. No profiler listens, so a sample records nothing.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        private readonly string _name;

        public ProfilerMarker(string name)
        {
            _name = name;
        }

        public AutoScope Auto()
        {
            return new AutoScope(_name);
        }

        // Marks the sample that ends when the scope is disposed.
        public readonly struct AutoScope : IDisposable
        {
            private readonly string _name;

            internal AutoScope(string name)
            {
                _name = name;
            }

            public void Dispose()
            {
            }
        }
    }
}
