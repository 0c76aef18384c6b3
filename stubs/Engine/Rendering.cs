// Stand-in for the Unity engine's Camera, Animator, CanvasGroup, Sprite and Texture2D: the state the code reads and
// writes (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Rendering types cut down to the state that code reads and writes. The main camera is
    /// searched for among live objects on every read, Animator keeps typed parameters whose values
    /// are all stored as floats, and textures and sprites check their sizes.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        // The engine's main camera: the live camera tagged MainCamera, else the first live one.
        public static Camera main
        {
            get
            {
                var live = Engine.s_gameObjects.Where(g => g.activeInHierarchy)
                    .SelectMany(g => g.m_components.OfType<Camera>()).Where(c => c && c.enabled).ToList();
                // The fallback to the first live camera belongs to this stub, whereas Unity's
                // Camera.main gives null when no enabled camera is tagged MainCamera.
                return live.FirstOrDefault(c => c.gameObject.CompareTag("MainCamera")) ?? live.FirstOrDefault();
            }
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    // Parameters come from the controller in the engine; here the host adds them with AddParameter (or to Parameters).
    public class Animator : Behaviour
    {
        public List<AnimatorControllerParameter> Parameters = new List<AnimatorControllerParameter>();
        Dictionary<string, float> m_values = new Dictionary<string, float>();

        public AnimatorControllerParameter[] parameters => Parameters.ToArray();

        public void AddParameter(string name, AnimatorControllerParameterType type) =>
            Parameters.Add(new AnimatorControllerParameter { name = name, type = type });

        AnimatorControllerParameter Find(string name, AnimatorControllerParameterType type)
        {
            var p = Parameters.FirstOrDefault(x => x.name == name);
            if (p == null) Debug.LogWarning("Parameter '" + name + "' does not exist.");
            else if (p.type != type) { Debug.LogWarning("Parameter '" + name + "' is not a " + type + "."); p = null; }
            return p;
        }
        float Get(string name, AnimatorControllerParameterType type)
        {
            var p = Find(name, type);
            if (p == null) return 0f;
            return m_values.TryGetValue(name, out var v) ? v : 0f;
        }
        void Set(string name, AnimatorControllerParameterType type, float value) { if (Find(name, type) != null) m_values[name] = value; }

        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => Get(name, AnimatorControllerParameterType.Bool) != 0f;
        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => Get(name, AnimatorControllerParameterType.Float);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        Color32[] m_pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive.");
            this.width = width; this.height = height;
            m_pixels = new Color32[width * height];
        }
        // Pixels are rows from the bottom up, width * height of them.
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != width * height) throw new ArgumentException("SetPixels32: the array must hold width * height pixels.");
            m_pixels = (Color32[])colors.Clone();
        }
        // Uploading to the graphics card is the engine's part; the pixels are kept as they are.
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect is outside the texture.");
            return new Sprite { texture = texture, rect = rect, name = texture.name };
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f);
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get => m_text; set => m_text = value ?? ""; }
        string m_text = "";
        public float fontSize = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
