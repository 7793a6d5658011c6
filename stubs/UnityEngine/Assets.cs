// Stand-in for the Unity engine (UnityEngine): assets and the components that use them: Resources (the
// "Resources" folder beside the build), TextAsset, Texture/Texture2D, AudioClip/AudioSource,
// AnimationClip/Animation, Renderer, Camera, Collider/BoxCollider, Physics, JsonUtility (over Newtonsoft,
// public and [SerializeField] fields) and WWW (a real HTTP request through HttpClient).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };

        internal static void ClearCache() { cache.Clear(); }

        public static Object Load(string path) { return Load<Object>(path); }

        // path is relative to Resources/, without extension. A .json file is a view (a GameObject template,
        // not in the scene) unless a TextAsset is asked for; .png/.jpg is a Texture2D; anything else a
        // TextAsset. Missing (or not of type T): null.
        public static T Load<T>(string path) where T : Object
        {
            bool wantText = typeof(T) == typeof(TextAsset);
            var key = path + (wantText ? "#text" : "");
            Object found;
            if (!cache.TryGetValue(key, out found))
            {
                var full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
                var dir = Path.GetDirectoryName(full);
                var file = Directory.Exists(dir)
                    ? Directory.GetFiles(dir, Path.GetFileName(full) + ".*").OrderBy(f => f).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(full))
                    : null;
                if (file == null) return null;
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (imageExtensions.Contains(ext) && !wantText)
                {
                    var tex = new Texture2D(2, 2);
                    tex.LoadImage(File.ReadAllBytes(file));
                    found = tex;
                }
                else if (ext == ".json" && !wantText) found = BuildView(JObject.Parse(File.ReadAllText(file)), null);
                else found = new TextAsset(File.ReadAllText(file));
                found.name = Path.GetFileNameWithoutExtension(file);
                cache[key] = found;
            }
            return found as T;
        }

        // { "name", "tag", "active", "components": [ { "type", "fields": { name: value } } ], "children": [...] }
        static GameObject BuildView(JObject view, Transform parent)
        {
            var go = new GameObject((string)view["name"] ?? "View", false);
            go.tag = (string)view["tag"] ?? go.tag;
            go.mActive = (bool?)view["active"] ?? true;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (JObject c in view["components"] ?? new JArray())
            {
                var typeName = (string)c["type"];
                var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .FirstOrDefault(t => (t.FullName == typeName || t.Name == typeName) && typeof(Component).IsAssignableFrom(t));
                if (type == null) throw new InvalidOperationException("View " + go.name + ": no component type " + typeName);
                var comp = type == typeof(Transform) ? go.transform : go.AddComponent(type);
                foreach (var field in (JObject)c["fields"] ?? new JObject()) SetMember(comp, field.Key, field.Value);
            }
            foreach (JObject child in view["children"] ?? new JArray()) BuildView(child, go.transform);
            return go;
        }

        static void SetMember(object target, string name, JToken value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, flags | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(target, value.ToObject(p.PropertyType)); return; }
                var f = t.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, value.ToObject(f.FieldType)); return; }
            }
            throw new InvalidOperationException("View: " + target.GetType().Name + " has no member " + name);
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; private set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// Format and mipChain are ignored and no pixel storage is made; Unity allocates pixels in
        /// the given format, while this stub keeps only width and height.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
        }

        // Takes the size from a PNG or JPEG image; false (texture unchanged) when the bytes are neither.
        public bool LoadImage(byte[] data)
        {
            // Unlike Unity, which decodes the image into the texture's pixels, this stub reads
            // only the width and height from the PNG header or a JPEG frame marker, and keeps no
            // pixel data.
            int w = 0, h = 0;
            if (data == null) return false;
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                w = BigEndian(data, 16, 4); h = BigEndian(data, 20, 4);
            }
            else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length; )
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    int marker = data[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = BigEndian(data, i + 5, 2); w = BigEndian(data, i + 7, 2);
                        break;
                    }
                    i += 2 + BigEndian(data, i + 2, 2);
                }
            }
            if (w <= 0 || h <= 0) return false;
            width = w; height = h;
            return true;
        }

        static int BigEndian(byte[] d, int at, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | d[at + i];
            return v;
        }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        /// <summary>
        /// Channels and stream are ignored and only name and length are kept, while Unity's clip
        /// also reports its channel count and holds sample data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    // No sound device: a played clip only counts as playing for its length.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        double playingUntil = -1;

        public bool isPlaying { get { return EngineHost.time < playingUntil; } }
        public void Play()
        {
            if (isActiveAndEnabled && clip) playingUntil = EngineHost.time + clip.length;
        }
        public void Stop() { playingUntil = -1; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class AnimationState
    {
        internal AnimationState(AnimationClip clip) { this.clip = clip; }
        public AnimationClip clip { get; private set; }
        public string name { get { return clip.name; } }
        public float length { get { return clip.length; } }
        public float speed = 1;
        public float time;
        public bool enabled;
    }

    // One clip (the default one); played by advancing its state's time each frame until its length.
    public class Animation : Behaviour
    {
        public AnimationClip clip;
        AnimationState state;

        public AnimationState this[string name]
        {
            get
            {
                if (!clip || clip.name != name) return null;
                if (state == null || state.clip != clip) state = new AnimationState(clip);
                return state;
            }
        }
        public bool isPlaying { get { return state != null && state.enabled; } }

        public bool Play() { return clip && Play(clip.name); }
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null) return false;
            s.time = 0;
            s.enabled = true;
            return true;
        }
        public void Stop() { if (state != null) { state.enabled = false; state.time = 0; } }

        void Update()
        {
            if (!isPlaying) return;
            state.time += Time.deltaTime * state.speed;
            // The state simply stops once time leaves the range 0 to length, because this stub has
            // no wrap mode, whereas Unity's AnimationState can loop or ping-pong according to its
            // wrapMode.
            if (state.time >= state.length || state.time < 0) state.enabled = false;
        }
    }

    public class Renderer : Behaviour { }

    // Orthographic: orthographicSize world units from the screen's middle to its top edge.
    public class Camera : Behaviour
    {
        public float orthographicSize = 5, nearClipPlane = 0.3f, farClipPlane = 1000f;

        /// <summary>
        /// The camera's rotation is ignored: the point is offset from the camera position along
        /// world x and y, and position.z is simply added to its z, whereas Unity treats z as
        /// distance along the camera's view and applies its rotation.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float unit = 2 * orthographicSize / Screen.height;
            var p = transform.position;
            return new Vector3(p.x + (position.x - Screen.width / 2f) * unit, p.y + (position.y - Screen.height / 2f) * unit, p.z + position.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            // The direction is always world +z, whatever the camera's rotation, while Unity's ray
            // follows the camera's forward direction.
            return new Ray(ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane)), new Vector3(0, 0, 1));
        }
    }

    public abstract class Collider : Behaviour
    {
        internal abstract bool Covers(Vector3 worldPoint);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;

        /// <summary>
        /// Only x and y are tested and rotation is ignored, whereas Unity's box collider is a
        /// rotated three-dimensional box.
        /// </summary>
        internal override bool Covers(Vector3 p)
        {
            var s = transform.lossyScale;
            var c = transform.position + Vector3.Scale(center, s);
            return Math.Abs(p.x - c.x) <= Math.Abs(size.x * s.x) / 2 && Math.Abs(p.y - c.y) <= Math.Abs(size.y * s.y) / 2;
        }
    }

    public static class Physics
    {
        // Hits the nearest (along z) active, enabled collider whose box lies under the ray's x/y.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity)
        {
            // The ray's direction is never used: a hit only needs a box covering the origin's x/y,
            // and distance is the z gap, whereas Unity casts along the direction through 3D space.
            hitInfo = new RaycastHit();
            float best = float.MaxValue;
            foreach (var go in EngineHost.objects.ToArray())
                foreach (var col in go.components.OfType<Collider>())
                {
                    if (!col.isActiveAndEnabled || !col.Covers(ray.origin)) continue;
                    float d = Math.Abs(col.transform.position.z - ray.origin.z);
                    if (d > maxDistance || d >= best) continue;
                    best = d;
                    hitInfo = new RaycastHit { collider = col, distance = d, point = new Vector3(ray.origin.x, ray.origin.y, col.transform.position.z) };
                }
            return hitInfo.collider != null;
        }
    }

    // Public and [SerializeField] fields only (no properties), as the engine's JSON utility does.
    public static class JsonUtility
    {
        /// <summary>
        /// Serialization goes through Newtonsoft, so types that Unity's JsonUtility skips, such as
        /// dictionaries, are written and read here.
        /// </summary>
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldResolver() };

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json, settings); }

        class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))));
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
    }

    // POST when data is given (with the given headers), else GET; isDone / error / text filled on completion.
    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        byte[] body;

        public WWW(string url) : this(url, null, null) { }
        public WWW(string url, byte[] postData) : this(url, postData, null) { }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            var request = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, url);
            if (postData != null) request.Content = new ByteArrayContent(postData);
            foreach (var h in headers ?? new Dictionary<string, string>())
                if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                {
                    request.Content.Headers.Remove(h.Key);
                    request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            Task.Run(() => Send(request));
        }

        async Task Send(HttpRequestMessage request)
        {
            try
            {
                using (var response = await client.SendAsync(request, cancel.Token))
                {
                    body = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e) { error = e.Message; }
            finally { done = true; }
        }

        public string url { get; private set; }
        public bool isDone { get { return done; } }
        public string error { get; private set; }
        public byte[] bytes { get { return body ?? new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }
        public override bool keepWaiting { get { return !done; } }

        public void Dispose() { cancel.Cancel(); }
    }
}
