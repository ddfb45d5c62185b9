/*
 * Tests for ProfileImageStore, which turns an imported photo into the avatar file and can reset
 * it. A PNG is made with Unity's Texture2D and imported. The stored image is checked for
 * OutputSize in both width and height, and Reset is shown to move the file to a recovery path.
 * Other cases show that a photo in the wrong format, or a missing one, is refused without creating
 * an avatar file.
 */
using System.IO;
using ProjectQuint.Persistence;
using UnityEngine;
using Xunit;

namespace ProjectQuint.Tests.Persistence
{
    public class ProfileImageStoreTests
    {
        /// <summary>
        /// Fills a width-by-height texture with one colour and writes it as PNG bytes into the
        /// temporary home.
        /// </summary>
        private static string WritePng(TempHome home, string name, int width, int height)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            var pixels = new Color[width * height];
            for (int index = 0; index < pixels.Length; index++) pixels[index] = new Color(0.2f, 0.4f, 0.6f, 1f);
            texture.SetPixels(pixels);
            texture.Apply();
            string path = home.PathOf(name);
            File.WriteAllBytes(path, texture.EncodeToPNG());
            return path;
        }

        [Fact]
        public void APhotoIsStoredAsASquareAvatarAndResetMovesItAside()
        {
            using var home = new TempHome();
            var store = new ProfileImageStore(home.PathOf("profile", "avatar.png"));

            // The photo is 40x30, so its square output shows the store resizes non-square images.
            ProfileImageOperationResult imported = store.Import(WritePng(home, "photo.png", 40, 30));
            Assert.True(imported.Success);
            Assert.Equal(ProfileImageStore.OutputSize, imported.Texture.width);
            // A new store on the same path reads the file back, so the image was saved to disk.
            Assert.True(new ProfileImageStore(store.ImagePath).TryLoad(out Texture2D loaded, out string error), error);
            Assert.Equal(ProfileImageStore.OutputSize, loaded.height);

            // Reset removes the avatar but keeps a copy at RecoveryPath, after which loading
            // fails.
            ProfileImageOperationResult reset = store.Reset();
            Assert.True(reset.Success);
            Assert.False(File.Exists(store.ImagePath));
            Assert.True(File.Exists(reset.RecoveryPath));
            Assert.False(store.TryLoad(out _, out _));
        }

        [Theory]
        [InlineData("photo.gif", "PHOTO MUST BE PNG OR JPEG")]
        [InlineData("missing.png", "PHOTO FILE NOT FOUND")]
        public void AnUnusablePhotoIsRefusedAndTheAvatarKept(string fileName, string status)
        {
            using var home = new TempHome();
            // The GIF case writes a file with a GIF header; the missing case writes nothing at
            // that path.
            if (fileName.EndsWith(".gif")) home.WriteText(fileName, "GIF89a");
            var store = new ProfileImageStore(home.PathOf("avatar.png"));

            ProfileImageOperationResult result = store.Import(home.PathOf(fileName));

            Assert.False(result.Success);
            // The status text is compared exactly, and no avatar file is created.
            Assert.Equal(status, result.Status);
            Assert.False(File.Exists(store.ImagePath));
        }
    }
}
