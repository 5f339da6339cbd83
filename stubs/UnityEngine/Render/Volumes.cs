// Stand-in for the Unity engine: post-processing volumes of the render pipeline, written from the game's calls.
// Volumes, profiles and parameters keep their values; the volume manager really blends the enabled volumes'
// overridden parameters into its stack by priority and weight. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public partial class Volume : Behaviour
    {
        private VolumeProfile profile_;

        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        // As the engine does, reading profile gives this volume its own copy of the shared profile once.
        public VolumeProfile profile
        {
            get
            {
                if (profile_ == null && sharedProfile != null)
                {
                    profile_ = Object.Instantiate(sharedProfile);
                }
                return profile_;
            }
            set => profile_ = value;
        }

        internal VolumeProfile EffectiveProfile => profile_ != null ? profile_ : sharedProfile;
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public VolumeProfile() { }

        // A copy has its own components with the same values, so changing it leaves the source as it was.
        public VolumeProfile(VolumeProfile source)
        {
            foreach (VolumeComponent component in source.components)
            {
                if (component == null) continue;
                var copy = (VolumeComponent)CreateInstance(component.GetType());
                copy.name = component.name;
                copy.active = component.active;
                IReadOnlyList<VolumeParameter> from = component.parameters, to = copy.parameters;
                for (int i = 0; i < from.Count && i < to.Count; i++)
                {
                    to[i].overrideState = from[i].overrideState;
                    to[i].SetFrom(from[i]);
                }
                components.Add(copy);
            }
        }

        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) => components.Exists(c => c != null && type.IsInstanceOfType(c));

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent candidate in components)
            {
                if (candidate is T match) { component = match; return true; }
            }
            component = null;
            return false;
        }

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public string displayName { get; protected set; } = string.Empty;

        // The component's parameters: its public VolumeParameter fields, in declaration order.
        public IReadOnlyList<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                foreach (var member in GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (typeof(VolumeParameter).IsAssignableFrom(member.FieldType) && member.GetValue(this) is VolumeParameter parameter) list.Add(parameter);
                }
                return list;
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter parameter in parameters) parameter.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
        internal abstract void SetFrom(VolumeParameter source);
        internal abstract void Blend(VolumeParameter to, float t);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public virtual void Interp(T from, T to, float t) { m_Value = t > 0f ? to : from; }

        internal override void SetFrom(VolumeParameter source) { if (source is VolumeParameter<T> other) m_Value = other.m_Value; }
        internal override void Blend(VolumeParameter to, float t) { if (to is VolumeParameter<T> other) Interp(m_Value, other.m_Value, t); }

        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
        public override void Interp(float from, float to, float t) { m_Value = from + (to - from) * t; }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true;
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { this.hdr = hdr; this.showAlpha = showAlpha; }
        public override void Interp(Color from, Color to, float t) { m_Value = Color.Lerp(from, to, t); }
    }

    public sealed class VolumeStack
    {
        internal readonly Dictionary<Type, VolumeComponent> components = new Dictionary<Type, VolumeComponent>();

        public T GetComponent<T>() where T : VolumeComponent => (T)GetComponent(typeof(T));

        public VolumeComponent GetComponent(Type type)
        {
            if (!components.TryGetValue(type, out VolumeComponent component))
            {
                component = (VolumeComponent)ScriptableObject.CreateInstance(type);
                components[type] = component;
            }
            return component;
        }
    }

    public sealed class VolumeManager
    {
        private static VolumeManager instance_;

        public static VolumeManager instance => instance_ ??= new VolumeManager();

        public VolumeStack stack { get; set; } = new VolumeStack();

        // Resets the stack to defaults, then blends in each enabled volume on the mask's layers, lowest priority
        // first, by its weight; only parameters marked overridden on active components count.
        public void Update(Transform trigger, LayerMask layerMask) => Update(stack, trigger, layerMask);

        public void Update(VolumeStack target, Transform trigger, LayerMask layerMask)
        {
            foreach (Type type in new List<Type>(target.components.Keys))
            {
                target.components[type] = (VolumeComponent)ScriptableObject.CreateInstance(type);
            }
            var volumes = new List<Volume>();
            foreach (Volume volume in Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
            {
                if (volume == null || !volume.isActiveAndEnabled || volume.EffectiveProfile == null) continue;
                if ((layerMask.value & (1 << volume.gameObject.layer)) == 0) continue;
                volumes.Add(volume);
            }
            volumes.Sort((a, b) => a.priority.CompareTo(b.priority));
            foreach (Volume volume in volumes)
            {
                float weight = Mathf.Clamp01(volume.weight);
                // Here a local volume with no trigger, or with no colliders, is blended like a
                // global one. Otherwise it counts at full weight when the trigger point is inside
                // any enabled collider's bounding box. Unity skips local volumes in both of those
                // cases and fades them by distance to the collider shapes over a blend distance.
                if (!volume.isGlobal && trigger != null)
                {
                    Collider[] colliders = volume.GetComponents<Collider>();
                    bool inside = colliders.Length == 0;
                    foreach (Collider collider in colliders)
                    {
                        if (collider.enabled && collider.bounds.Contains(trigger.position)) inside = true;
                    }
                    if (!inside) continue;
                }
                if (weight <= 0f) continue;
                foreach (VolumeComponent source in volume.EffectiveProfile.components)
                {
                    if (source == null || !source.active) continue;
                    VolumeComponent into = target.GetComponent(source.GetType());
                    IReadOnlyList<VolumeParameter> from = source.parameters, to = into.parameters;
                    for (int i = 0; i < from.Count && i < to.Count; i++)
                    {
                        if (!from[i].overrideState) continue;
                        to[i].overrideState = true;
                        to[i].Blend(from[i], weight);
                    }
                }
            }
        }
    }

    public abstract class RenderPipeline
    {
        /// <summary>
        /// Nothing is rendered here and the request's destination is left as it was; in Unity this
        /// draws the camera into the request.
        /// </summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public LayerMask volumeLayerMask = 1;
    }

    public static class CameraExtensions
    {
        // The camera's additional data, added to it when it has none.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            UniversalAdditionalCameraData data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale = 1f;
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }
}
