// Stand-in for UnityEngine's Texture2D and ImageConversion (UnityEngine.ImageConversionModule):
// a texture keeps its RGBA32 pixels, row 0 at the bottom as in Unity; PNG and JPEG are decoded
// by StbImageSharp.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }

    public sealed class Texture2D : Object
    {
        byte[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height;
            pixels = new byte[width * height * 4];
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }

        /// <summary>Takes the RGBA32 bytes, bottom row first.</summary>
        public void LoadRawTextureData(byte[] data) => pixels = data;

        /// <summary>Uploads to the GPU in Unity; nothing to do here.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public Color32[] GetPixels32()
        {
            var result = new Color32[width * height];
            for (int i = 0; i < result.Length; i++)
                result[i] = new Color32(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], pixels[i * 4 + 3]);
            return result;
        }

        internal void Reinitialize(int newWidth, int newHeight, byte[] rgba)
        {
            width = newWidth; height = newHeight; pixels = rgba;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture, which takes the picture's size; false when the bytes are no image.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data.Items, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int rowBytes = image.Width * 4;
            var rgba = new byte[rowBytes * image.Height];
            // The decoder gives the top row first; Unity stores the bottom row first.
            for (int y = 0; y < image.Height; y++)
                Buffer.BlockCopy(image.Data, y * rowBytes, rgba, (image.Height - 1 - y) * rowBytes, rowBytes);
            tex.Reinitialize(image.Width, image.Height, rgba);
            return true;
        }
    }
}
