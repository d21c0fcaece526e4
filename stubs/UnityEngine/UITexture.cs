// Stand-in for UnityEngine textures (Texture, Texture2D, RenderTexture). Nothing is uploaded or
// drawn; a texture keeps its size.
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        // Unity's white texture is 4 x 4 pixels.
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                }
                return _white;
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// This stub allocates nothing and always returns true, while Unity creates the texture's
        /// hardware resources.
        /// </summary>
        public bool Create()
        {
            return true;
        }

        public void Release()
        {
        }
    }
}
