// Stand-in for Unity's textures, sprites and PNG loading (UnityEngine.ImageConversionModule). No
// pixels are decoded: a texture only knows its size, which LoadImage reads from the PNG header.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        static readonly byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // True, with the texture resized to the image, for a PNG (its signature, then the IHDR
        // chunk); false for anything else.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data.Length < 24 || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i]) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect };
    }
}
