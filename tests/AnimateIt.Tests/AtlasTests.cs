/*
 * Checks Atlas against small sprite sheets drawn on the fly. Each test paints coloured rectangles
 * on a blue 20x12 PNG in its own temporary folder, loads it, and compares what Atlas reports with
 * values worked out from those rectangles: background counts, sprite rectangles, line checks and
 * saved files. Most tests go through Load, which runs LoadImageMethod and then DetermineBGColor,
 * the same order Main uses, before any sprite detection. Writing a "sheet subimages.txt" beside
 * the sheet gives the loader a ready sprite list.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace WindowsFormsApplication1
{
    public class AtlasTests : IDisposable
    {
        // Each test draws its sprite sheet into a folder of its own
        string folder = Path.Combine(Path.GetTempPath(), "AnimateIt " + Guid.NewGuid());

        public AtlasTests()
        {
            // xUnit builds a new instance for each test, so every test gets a fresh folder and
            // Dispose removes it afterwards, along with any lists written into it.
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        // A 20x12 blue sheet with the given sprites drawn on it: x, y, w, h each
        string DrawSheet(params Rectangle[] sprites)
        {
            string path = Path.Combine(folder, "sheet.png");
            using (Bitmap sheet = new Bitmap(20, 12))
            using (Graphics g = Graphics.FromImage(sheet))
            {
                g.Clear(Color.Blue);
                // There are only three colours, so a sheet can hold at most three sprites. Sprites
                // drawn later paint over earlier ones where they overlap.
                Color[] colors = { Color.Red, Color.Green, Color.Yellow };
                for (int i = 0; i < sprites.Length; i++)
                {
                    g.FillRectangle(new SolidBrush(colors[i]), sprites[i]);
                }
                sheet.Save(path, ImageFormat.Png);
            }
            return path;
        }

        // Loads the sheet and finds its background colour, as the program's start does
        Atlas Load(string path)
        {
            Atlas atlas = new Atlas();
            atlas.LoadImageMethod(path);
            atlas.DetermineBGColor(atlas.originalImage);
            return atlas;
        }

        /// <summary>
        /// Packs an entry into an array so one Assert.Equal checks x, y, w and h together.
        /// </summary>
        static int[] Rect(Atlas.tSubsetData s)
        {
            return new int[] { s.x, s.y, s.w, s.h };
        }

        [Fact]
        public void LoadImageMethod_ReadsImageAndSubimagesFileBesideIt()
        {
            string path = DrawSheet(new Rectangle(2, 2, 4, 5));
            // The loader is expected to find this file by adding " subimages.txt" to the image's
            // name. Each line is name:x:y:w:h.
            File.WriteAllText(Path.Combine(folder, "sheet subimages.txt"), "hero:1:1:5:6\n");

            Atlas atlas = new Atlas();
            atlas.LoadImageMethod(path);

            Assert.Equal(20, atlas.originalImage.Width);
            Assert.Equal("hero", atlas.subsetData[0].name);
            Assert.Equal(new[] { 1, 1, 5, 6 }, Rect(atlas.subsetData[0]));
            // Unused entries keep a null name, which is how Main tells whether a list was loaded.
            Assert.Null(atlas.subsetData[1].name);
        }

        [Fact]
        public void LoadImageMethod_SkipsShortLinesAndStopsWhenSubsetDataIsFull()
        {
            string path = DrawSheet(new Rectangle(2, 2, 4, 5));
            // The empty line and "sword" have too few fields, so the loader should skip them. That
            // leaves hero plus 501 bows, 502 entries in all, which is more than subsetData is
            // expected to hold.
            string lines = "hero:1:1:5:6\n\nsword\n";
            for (int i = 0; i < 501; i++)
            {
                lines += "bow:8:1:3:3\n";
            }
            File.WriteAllText(Path.Combine(folder, "sheet subimages.txt"), lines);

            Atlas atlas = new Atlas();
            atlas.LoadImageMethod(path);

            Assert.Equal("hero", atlas.subsetData[0].name);
            Assert.Equal(new[] { 8, 1, 3, 3 }, Rect(atlas.subsetData[1]));
            Assert.Equal("bow", atlas.subsetData[499].name);
        }

        [Fact]
        public void LoadImageMethod_ForgetsTheLastImagesSprites()
        {
            string first = Path.Combine(folder, "first.png");
            // DrawSheet always writes sheet.png, so the first sheet is moved away before the
            // second is drawn.
            File.Move(DrawSheet(new Rectangle(2, 2, 10, 8)), first);
            string second = DrawSheet(new Rectangle(3, 3, 2, 2));

            Atlas atlas = Load(first);
            atlas.AutoDetectSpritePositions();
            atlas.LoadImageMethod(second);
            // The background is found again because the counts from the first sheet no longer
            // apply.
            atlas.DetermineBGColor(atlas.originalImage);
            atlas.AutoDetectSpritePositions();

            Assert.Equal(new[] { 2, 2, 3, 3 }, Rect(atlas.subsetData[0]));
            Assert.Null(atlas.subsetData[1].name);
            // The expected width is 3, not the first sheet's 11, so loading must also reset
            // largestSpriteSize.
            Assert.Equal(3, atlas.largestSpriteSize.Width);
        }

        [Fact]
        public void LoadImageMethod_MissingImageLeavesOriginalImageNull()
        {
            Atlas atlas = new Atlas();
            atlas.LoadImageMethod(Path.Combine(folder, "missing.png"));

            Assert.Null(atlas.originalImage);
        }

        [Fact]
        public void DetermineBGColor_PutsMostCommonColorsFirst()
        {
            Atlas atlas = Load(DrawSheet(new Rectangle(2, 2, 4, 5), new Rectangle(9, 3, 4, 2)));

            Assert.Equal(Color.Blue.ToArgb(), atlas.imgPropBoxColors[0].color.ToArgb());
            // 20x12 is 240 pixels. Red covers 4x5=20 and green covers 4x2=8, which leaves 212
            // blue.
            Assert.Equal(240 - 20 - 8, atlas.imgPropBoxColors[0].count);
            Assert.Equal(Color.Red.ToArgb(), atlas.imgPropBoxColors[1].color.ToArgb());
            Assert.Equal(20, atlas.imgPropBoxColors[1].count);
            Assert.Equal(Color.Green.ToArgb(), atlas.imgPropBoxColors[2].color.ToArgb());
            Assert.Equal(8, atlas.imgPropBoxColors[2].count);
        }

        [Fact]
        public void AutoDetectSpritePositions_StoresEachSpriteWithBorderInScanOrder()
        {
            Atlas atlas = Load(DrawSheet(new Rectangle(2, 4, 4, 5), new Rectangle(9, 2, 4, 2)));
            atlas.AutoDetectSpritePositions();

            Assert.Equal("0", atlas.subsetData[0].name);
            // Green's top row is y 2 and red's is y 4, so a row-by-row scan finds green first.
            // Each entry gains one pixel on the left and top: green (9,2,4,2) becomes (8,1,5,3).
            Assert.Equal(new[] { 8, 1, 5, 3 }, Rect(atlas.subsetData[0]));
            Assert.Equal("1", atlas.subsetData[1].name);
            Assert.Equal(new[] { 1, 3, 5, 6 }, Rect(atlas.subsetData[1]));
            Assert.Null(atlas.subsetData[2].name);
            Assert.Equal(5, atlas.largestSpriteSize.Width);
            Assert.Equal(6, atlas.largestSpriteSize.Height);
        }

        [Fact]
        public void AutoDetectSpritePositions_StopsSpritesAtTheImageEdge()
        {
            Atlas atlas = Load(DrawSheet(new Rectangle(0, 0, 3, 2), new Rectangle(15, 9, 5, 3)));
            atlas.AutoDetectSpritePositions();

            Assert.Equal(new[] { 0, 0, 3, 2 }, Rect(atlas.subsetData[0]));
            // The corner sprite gets no border. The bottom-right sprite moves one pixel up and
            // left but keeps its 5x3 size.
            Assert.Equal(new[] { 14, 8, 5, 3 }, Rect(atlas.subsetData[1]));
        }

        [Fact]
        public void AutoDetectSpritePositions_KeepsADiagonalSpriteWhole()
        {
            Atlas atlas = Load(DrawSheet(new Rectangle(3, 2, 1, 1), new Rectangle(4, 3, 1, 1), new Rectangle(5, 4, 1, 1)));
            atlas.AutoDetectSpritePositions();

            // The pixels at (3,2), (4,3) and (5,4) touch only at corners, yet one entry (2,1,4,4)
            // is expected to cover all three.
            Assert.Equal(new[] { 2, 1, 4, 4 }, Rect(atlas.subsetData[0]));
            Assert.Null(atlas.subsetData[1].name);
        }

        [Fact]
        public void LineCheck_AnswersClearFilledOrMixed()
        {
            Atlas atlas = Load(DrawSheet(new Rectangle(2, 2, 4, 5)));

            // Row 0 is all blue, row 3 from x 2 to 5 lies inside the red block, and column 3 runs
            // through blue, then red, then blue again.
            Assert.Equal(0, atlas.LineCheck(0, 0, 10, 0));
            Assert.Equal(1, atlas.LineCheck(2, 3, 5, 3));
            Assert.Equal(2, atlas.LineCheck(3, 0, 3, 10));
        }

        [Fact]
        public void SaveSubsetData_WritesEachNamedEntry()
        {
            Atlas atlas = Load(DrawSheet(new Rectangle(2, 2, 4, 5)));
            atlas.AutoDetectSpritePositions();
            string listPath = Path.Combine(folder, "list.txt");
            atlas.SaveSubsetData(listPath);

            // This is the same name:x:y:w:h form the loader reads.
            Assert.Equal(new[] { "0:1:1:5:6" }, File.ReadAllLines(listPath));
        }

        [Fact]
        public void SaveImage_WritesTheFormatItsExtensionNames()
        {
            Atlas atlas = Load(DrawSheet(new Rectangle(2, 2, 4, 5)));
            atlas.SaveImage(Path.Combine(folder, "copy.gif"));
            atlas.SaveImage(Path.Combine(folder, "copy.xyz"));

            using (Image copy = Image.FromFile(Path.Combine(folder, "copy.gif")))
            {
                Assert.Equal(ImageFormat.Gif.Guid, copy.RawFormat.Guid);
            }
            // An extension with no matching image format is expected to write nothing.
            Assert.False(File.Exists(Path.Combine(folder, "copy.xyz")));
        }
    }
}
