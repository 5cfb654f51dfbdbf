// Stand-in for the Unity engine: UnityEngine.Rendering (volumes and GPU readback). Values are kept; no GPU is here.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The component list starts empty and nothing in this class adds to it, so TryGet always
        /// returns false with null, unlike Unity, where a profile holds the overrides added to it.
        /// </summary>
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
            {
                if (c is T found)
                {
                    component = found;
                    return true;
                }
            }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeParameter<T>
    {
        public VolumeParameter(T value) { this.value = value; }

        public T value { get; set; }

        public void Override(T x) => value = x;
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        /// <summary>
        /// Only the starting value is raised to min, while Unity clamps every later set and marks
        /// the parameter overridden on Override.
        /// </summary>
        public MinFloatParameter(float value, float min) : base(Math.Max(value, min)) { }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value) : base(value) { }
    }

    public static class AsyncGPUReadback
    {
        // Nothing can be read back from a GPU that is not here: the callback gets an error at the next frame.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest(true);
            if (callback != null) EngineHost.Post(() => callback(request));
            return request;
        }

        public static void WaitAllRequests() { }
    }

    public struct AsyncGPUReadbackRequest
    {
        internal AsyncGPUReadbackRequest(bool hasError)
        {
            this.hasError = hasError;
        }

        public bool hasError { get; }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError) throw new InvalidOperationException("Cannot access the data as it is not available");
            return new NativeArray<T>(new T[0]);
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private readonly T[] items;

        internal NativeArray(T[] items) { this.items = items; }

        public T[] ToArray() => items == null ? new T[0] : (T[])items.Clone();
        public void Dispose() { }
    }
}
