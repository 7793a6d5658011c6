/*
 * Tests SimpleTextureCache's handing out and eviction of slots, and the UserAvatarIcons lists in
 * the Home scene. They also test how DeviceCodeUtil cleans and classifies codes. Security.Decrypt
 * is checked against text encrypted directly with AES-CBC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using eltero;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CacheAndUtilTests : EngineTest
    {
        [Fact]
        public void TextureCacheHandsOutTheLeastRecentlyUsedSlotAndTellsItsOwner()
        {
            // Textures of 8 by 4 pixels, three slots.
            var cache = new SimpleTextureCache(8, 4, 3);
            var evicted = new List<string>();
            Texture2D a = cache.GetLRUTexture(t => evicted.Add("a"));
            Texture2D b = cache.GetLRUTexture(t => evicted.Add("b"));
            Texture2D c = cache.GetLRUTexture(t => evicted.Add("c"));
            Assert.Equal(3, new[] { a, b, c }.Distinct().Count());
            Assert.Equal(new[] { 8, 4 }, new[] { a.width, a.height });
            Assert.Empty(evicted);

            // With all three slots handed out, the oldest slot, a, comes back. Its first owner's
            // callback runs, not the new one.
            Assert.Same(a, cache.GetLRUTexture(t => evicted.Add("a2")));
            Assert.Equal(new[] { "a" }, evicted);
            // Marking b as used makes c the oldest slot.
            cache.MarkUsed(b);
            // A null callback is accepted, and the slot's previous owner is still told.
            Assert.Same(c, cache.GetLRUTexture(null));
            Assert.Equal(new[] { "a", "c" }, evicted);

            // A freed slot goes next, before the oldest used one, and its old owner is not told.
            cache.MarkFree(a);
            Assert.Same(a, cache.GetLRUTexture(null));
            Assert.Equal(new[] { "a", "c" }, evicted);
            // Only b is left as the oldest used slot, and its owner is told.
            Assert.Same(b, cache.GetLRUTexture(null));
            Assert.Equal(new[] { "a", "c", "b" }, evicted);
        }

        [Fact]
        public void CleanedTextureCacheDestroysItsTexturesAndStartsAnew()
        {
            // A cache with zero slots hands out null.
            Assert.Null(new SimpleTextureCache(4, 4, 0).GetLRUTexture(null));

            var cache = new SimpleTextureCache(4, 4, 2);
            bool told = false;
            Texture2D a = cache.GetLRUTexture(t => told = true);
            Texture2D b = cache.GetLRUTexture(null);
            cache.Clean();
            // The test runs a frame before checking, and the destroyed textures then compare false
            // through Unity's object truth test.
            EngineHost.RunFrame();
            Assert.False(a);
            Assert.False(b);
            Texture2D fresh = cache.GetLRUTexture(null);
            Assert.True(fresh);
            Assert.NotSame(a, fresh);
            // Clean does not run eviction callbacks.
            Assert.False(told);
        }

        [Fact]
        public void AvatarIconsSplitChildFromAdultAndFallBackToTheDefault()
        {
            Load("Home");
            UserAvatarIcons icons = UserAvatarIcons.Inst;
            // Six icons split three and three. Find with an unknown id falls back to adult1.
            Assert.Equal(6, icons.AllIcons.Count());
            Assert.Equal(new[] { "child1", "child2", "child3" }, icons.ChildIcons.Select(i => i.ID));
            Assert.Equal(new[] { "adult1", "adult2", "adult3" }, icons.AdultIcons.Select(i => i.ID));
            UserAvatarIcons.Icon found = icons.Find("child2");
            Assert.Equal("child2", found.ID);
            Assert.Equal("child2-small", found.Small.name);
            Assert.Equal("adult1", icons.Find("no such avatar").ID);
        }

        [Fact]
        public void DeviceCodesAreCleanedAndToldApart()
        {
            // Cleaning drops spaces, tabs and hyphens and upper-cases the rest; null gives "".
            Assert.Equal("ABCD0123456789EF", DeviceCodeUtil.CleanDeviceCode(" abcd-0123 4567-89ef\t"));
            Assert.Equal("", DeviceCodeUtil.CleanDeviceCode(null));
            Assert.Equal(DeviceCodeUtil.CodeType.SN, DeviceCodeUtil.GetCodeType("abcd-0123-4567-89ef"));
            // Twelve digits with spaces and thirteen plain digits both count as SKUs.
            Assert.Equal(DeviceCodeUtil.CodeType.SKU, DeviceCodeUtil.GetCodeType("0 12345 67890 5"));
            Assert.Equal(DeviceCodeUtil.CodeType.SKU, DeviceCodeUtil.GetCodeType("4006381333931"));
            // 16 digits are a serial number too; wrong lengths and letters past F are nothing.
            Assert.Equal(DeviceCodeUtil.CodeType.SN, DeviceCodeUtil.GetCodeType("1234567890123456"));
            // The bad codes have 11, 14, 15 and 17 characters, or a letter past F, or a letter
            // inside a twelve-character code.
            foreach (string bad in new[] { "", null, "12345678901", "12345678901234", "ABCD0123456789E", "ABCD0123456789EF0", "ABCD0123456789EG", "12345678901A" })
                Assert.Equal(DeviceCodeUtil.CodeType.Unknown, DeviceCodeUtil.GetCodeType(bad));
        }

        [Fact]
        public void SecurityDecryptsWhatTheSpecEncryptsAndRefusesAnotherKey()
        {
            const string text = "tiger lily \u00e9t\u00e9 \u2603";
            // The IV bytes are 7, 14, … 112, sixteen bytes in all.
            byte[] iv = Enumerable.Range(1, 16).Select(i => (byte)(i * 7)).ToArray();
            string stored;
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("pass phrase"));
                // The stored form is Base64 of the IV followed by the ciphertext. The key is
                // SHA-256 of the UTF-8 pass phrase, and padding is PKCS7. Decrypt must therefore
                // split off the first 16 bytes as the IV.
                stored = Convert.ToBase64String(iv.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv, PaddingMode.PKCS7)).ToArray());
            }

            Assert.Equal(text, Jalvavel.Security.Decrypt(stored, "pass phrase"));
            // The longer phrase hashes to another key, and the test expects a
            // CryptographicException or a subclass of it.
            Assert.ThrowsAny<CryptographicException>(() => Jalvavel.Security.Decrypt(stored, "pass phrase!"));
        }
    }
}
