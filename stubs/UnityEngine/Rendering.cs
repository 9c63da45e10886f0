// Stand-in for Unity's render pipeline core (UnityEngine.Rendering, Core RP): volumes, profiles,
// components and their parameters as plain data. No renderer runs; the host prints what one
// would take from the volume.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The game's URP asset.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; } = new Universal.UniversalRenderPipelineAsset { name = "URP" };
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight;
        public VolumeProfile sharedProfile;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();

        /// <summary>Adds a component; with overrides true every parameter is marked overridden.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = CreateInstance<T>();
            foreach (var field in typeof(T).GetFields())
                if (field.GetValue(component) is VolumeParameter parameter)
                    parameter.overrideState = overrides;
            components.Add(component);
            return component;
        }
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        public virtual bool IsActive() => active;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public sealed class VolumeParameter<T> : VolumeParameter
    {
        public T value;

        /// <summary>Sets the value and marks it overridden.</summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }
}
