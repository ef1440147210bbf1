// Stand-in for Unity's Post-processing Stack v2 (layers, volumes and profiles only hold values; effect parameters keep only the value set).
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;

        /// <summary>
        /// Only stores the value; the package's Override also sets overrideState to true, a flag
        /// this stub does not have.
        /// </summary>
        public void Override(T x) => value = x;
    }

    public sealed class BoolParameter : ParameterOverride<bool>
    {
    }

    public sealed class FloatParameter : ParameterOverride<float>
    {
    }

    public sealed class ColorParameter : ParameterOverride<Color>
    {
    }

    public enum GradingMode
    {
        LowDefinitionRange,
    }

    public sealed class GradingModeParameter : ParameterOverride<GradingMode>
    {
    }

    public abstract class PostProcessEffectSettings : ScriptableObject
    {
        public BoolParameter enabled = new BoolParameter();
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter();
        public FloatParameter saturation = new FloatParameter();
        public FloatParameter contrast = new FloatParameter();
        public FloatParameter brightness = new FloatParameter();
    }

    public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter scale = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter smoothness = new FloatParameter();
        public ColorParameter color = new ColorParameter();
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter size = new FloatParameter();
        public BoolParameter colored = new BoolParameter();
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            // Adds a second copy of an effect type without complaint; the package's AddSettings
            // throws InvalidOperationException when that effect already exists in the profile.
            var effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }

    public sealed class PostProcessResources : ScriptableObject
    {
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public PostProcessProfile sharedProfile;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing
        {
            None,
        }

        public LayerMask volumeLayer;
        public Transform volumeTrigger;
        public Antialiasing antialiasingMode = Antialiasing.None;
        private PostProcessResources m_Resources;

        /// <summary>
        /// Only keeps non-null resources; the package's Init also sets up the layer's internal
        /// rendering state.
        /// </summary>
        public void Init(PostProcessResources resources)
        {
            if (resources != null) m_Resources = resources;
        }
    }
}
