using System;
using System.IO;

namespace WindowsFormsApplication1
{
    public static class Program
    {
        // Runs Atlas's jobs on one sprite sheet:
        // AnimateIt <sprite sheet> [<image to save>]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: AnimateIt <sprite sheet> [<image to save>]");
                return 1;
            }

            Atlas atlas = new Atlas();
            atlas.LoadImageMethod(args[0]);
            if (atlas.originalImage == null)
            { // Atlas has already printed why
                return 1;
            }

            // Fills imgPropBoxColors most common first, so entry 0 is taken as the background.
            atlas.DetermineBGColor(atlas.originalImage);
            Console.WriteLine("bgColor=" + atlas.imgPropBoxColors[0].color + ", " + atlas.imgPropBoxColors[0].count + " pixels");

            // Only detect the sprites when no subimages file was loaded beside the image
            if (atlas.subsetData[0].name == null)
            {
                atlas.AutoDetectSpritePositions();
            }

            // Save the sprite list where LoadImageMethod looks for it on the next run
            string tFilename = Path.GetFileNameWithoutExtension(args[0]) + atlas.filenameAddition + atlas.fileExtension;
            // A bare file name gives an empty directory, so the list is saved in the current
            // folder.
            atlas.SaveSubsetData(Path.Combine(Path.GetDirectoryName(args[0]), tFilename));

            if (args.Length > 1)
            {
                // The copy is optional; the exit code stays 0 without it.
                atlas.SaveImage(args[1]);
            }

            return 0;
        }
    }
}
