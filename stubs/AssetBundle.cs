// Stand-in for Unity's AssetBundle: reads the stand-in's own text form of a bundle, null for any other file.
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private const string Header = "stand-in asset bundle";

        private GameObject _holder;

        /// <summary>
        /// One object a line, "path/from/root [Animator] [Renderer] [Textured]", and
        /// "layer NAME = STATE STATE ..." lines for the root's Animator.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws here, while Unity's AssetBundle.LoadFromFile returns null; a
            // file without the header line gives null.
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != Header) return null;
            var holder = new GameObject(Path.GetFileName(path));
            holder.SetActive(false);
            DontDestroyOnLoad(holder);
            Animator rootAnimator = null;
            foreach (string line in lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                if (line.StartsWith("layer "))
                {
                    int eq = line.IndexOf(" = ");
                    rootAnimator?.AddLayer(line.Substring(6, eq - 6), line.Substring(eq + 3).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
                    continue;
                }
                string[] words = line.Split(' ');
                Transform parent = holder.transform;
                foreach (string part in words[0].Split('/'))
                {
                    Transform found = parent.Find(part);
                    if (found == null)
                    {
                        found = new GameObject(part).transform;
                        found.SetParent(parent, false);
                    }
                    parent = found;
                }
                GameObject go = parent.gameObject;
                if (words.Contains("Animator"))
                {
                    Animator animator = go.AddComponent<Animator>();
                    if (go.transform.parent == holder.transform) rootAnimator = animator;
                }
                if (words.Contains("Renderer"))
                {
                    var material = new Material(Shader.Find("Standard")) { name = "mat" + go.name };
                    if (words.Contains("Textured"))
                        foreach (string texture in new[] { "_MainTex", "_BumpMap", "_EmissionMap" })
                            material.SetTexture(texture, new Texture2D(4, 4) { name = go.name + texture });
                    go.AddComponent<Renderer>().sharedMaterial = material;
                }
            }
            return new AssetBundle { _holder = holder, name = Path.GetFileName(path) };
        }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            // Unlike Unity, which looks assets up by name in the bundle, a name here is a child
            // path under the hidden holder object.
            Transform found = _holder.transform.Find(assetName);
            if (found == null) return null;
            return typeof(T) == typeof(GameObject) ? found.gameObject as T : found.GetComponent<T>();
        }
    }
}
