/*
 * Checks that CaptionStyle keeps its settings through a save and load, with the values normalized
 * on load, and that Load falls back to the defaults when it refuses input. Each test works in its
 * own temporary folder, which Dispose deletes with its contents. The Load helper writes the given
 * JSON to style.json and reads it back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace Syvara.PcRemote.Tests
{
    public class StyleTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps runs from sharing files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "syvara-style-" + Guid.NewGuid().ToString("N"));
        string File(string name) { return Path.Combine(folder, name); }
        public StyleTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        CaptionStyle Load(string json)
        {
            System.IO.File.WriteAllText(File("style.json"), json);
            return CaptionStyle.Load(File("style.json"));
        }

        [Fact]
        public void SavedStyleLoadsBackNormalized()
        {
            // The values are chosen to be out of range, so the load can show how it normalizes
            // them.
            CaptionStyle style = new CaptionStyle { FontSize = 200, TextColor = Color.FromArgb(80, 255, 128, 0), WidthPercent = 60, XPercent = 10, YPercent = 40, Alignment = ContentAlignment.MiddleRight, BackgroundOpacity = .5, PreferPcStyle = true, Bold = false, Enabled = false };
            // Save creates the missing sub folder.
            style.Save(File("sub/style.json"));
            // Save leaves the object in memory unchanged, and only the loaded copy is normalized.
            Assert.Equal(200, style.FontSize);
            CaptionStyle loaded = CaptionStyle.Load(File("sub/style.json"));
            // The font size is capped at 96, the colour is made opaque, and with width 60 the X
            // position moves from 10 to 31.
            Assert.Equal(96, loaded.FontSize);
            Assert.Equal(Color.FromArgb(255, 255, 128, 0), loaded.TextColor);
            Assert.Equal(31, loaded.XPercent);
            Assert.Equal(new object[] { 60.0, 40.0, .5, ContentAlignment.MiddleRight, true, false, false }, new object[] { loaded.WidthPercent, loaded.YPercent, loaded.BackgroundOpacity, loaded.Alignment, loaded.PreferPcStyle, loaded.Bold, loaded.Enabled });
            // Only style.json is left in the folder after saving.
            Assert.Single(Directory.GetFiles(File("sub")));
        }

        [Fact]
        public void LoadKeepsTheDefaultsForWhatItRefuses()
        {
            Assert.Equal(32, CaptionStyle.Load(File("missing.json")).FontSize);
            // Version 2 is refused, so the default size 32 stays.
            Assert.Equal(32, Load("{\"version\":2,\"fontSize\":40}").FontSize);
            // About 8,200 bytes of padding make the file too large to load.
            Assert.Equal(32, Load("{\"version\":1,\"fontSize\":40" + new string(' ', 8200) + "}").FontSize);
            Assert.Equal(32, Load("{\"version\":1,\"fontSize\":40,\"x\":[").FontSize);
            // A 0xFF byte is not valid UTF-8, so the whole file is refused.
            System.IO.File.WriteAllBytes(File("style.json"), new byte[] { 0x7B, 0x22, 0xFF, 0x22, 0x3A, 0x31, 0x7D });
            Assert.Equal(32, CaptionStyle.Load(File("style.json")).FontSize);
            // One wrongly typed field falls back on its own: a quoted size and the name "red" keep
            // their defaults, "left" is read as MiddleLeft, and a yPercent of 1 is raised to 5.
            CaptionStyle quoted = Load("{\"version\":1,\"fontSize\":\"40\",\"textColor\":\"red\",\"alignment\":\"left\",\"yPercent\":1}");
            Assert.Equal(new object[] { 32, Color.White.ToArgb(), ContentAlignment.MiddleLeft, 5.0 }, new object[] { quoted.FontSize, quoted.TextColor.ToArgb(), quoted.Alignment, quoted.YPercent });
        }
    }
}
