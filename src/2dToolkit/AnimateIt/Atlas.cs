using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;

namespace WindowsFormsApplication1
{
    public class Atlas
    {
        // Version No. with date the program is designed for
        // yymmddhhmm
        public const string versionNo = "201206271342";

        // Bool declarations
        public bool overlayEnabled  = true; // Subsprite overlay

        // Vars of interest
        public Image originalImage;       // The one and original full size image, 1.00 size
        public Image pictureBoxImage; // Image set on the GUI

        // Stores the values from the PropSubset data, needs to be filled with data as to
        // what all the sprites are in this sprite sheet
        public tSubsetData[] subsetData = new tSubsetData[500];

        // init rect for largest sprite calc
        public Rectangle largestSpriteSize = new Rectangle();

        // Subprite/PropSubsetList overlay 
        public Color[] overlayColors = new Color[] { Color.Yellow, Color.Red, Color.White };

        // Current Mouse Coords
        public Point mouseCoords = new Point();

        // Structure for colors
        public struct tColors
        {
            public Color color;
            public int count;
            /// <summary>
            /// Only element 0 of an array uses this field; it holds the number of distinct colours.
            /// </summary>
            public int colorsFound;
        }

        // PropSubset Storage struct for named sprites, sections
        public struct tSubsetData
        {
            public string name;  // Name of sprite
            public int x;  // Sub image x
            public int y;  // Sub image y
            public int w;  // Width
            public int h;  // Height
        }

        // find bgColor
        // The 16 most common colors found in the image, the first one is used as bgColor
        public tColors[] imgPropBoxColors = new tColors[16];

        public string delimiter = ":";
        public string filenameAddition = " subimages";
        public string fileExtension = ".txt";
        public Rectangle viewArea = new Rectangle(0,0,256,256);

        /// <summary>
        /// Loads the image and drops the previous sprite list. It then reads "&lt;name&gt;
        /// subimages.txt" from the same folder if that file exists. A failed load is only logged:
        /// originalImage keeps the previous image and the subset file lookup still runs.
        /// </summary>
        public void LoadImageMethod(string path)
        {
            Console.WriteLine("===============================================================================");
            Console.WriteLine("LoadImageMethod() evoked");
            Console.WriteLine("===============================================================================");
            Console.WriteLine(path);
            try
            {
                // Image.FromFile keeps the file open for as long as the Image lives.
                originalImage = Image.FromFile(path);  // For processing data against original
                // Both fields point at the same Image object, not at a copy.
                pictureBoxImage = originalImage;  // for setting image on GUI
                Array.Clear(subsetData, 0, subsetData.Length);  // The last image's sprites are not this one's
                // Reset so that sizes from the previous image do not carry over into
                // auto-detection.
                largestSpriteSize = new Rectangle();

                Console.WriteLine("Image loaded ok");
            }
            catch
            {
                Console.WriteLine("Image failed to load...");
            }

            // Check if image already has a paired subsetData file
            
            Console.WriteLine("Checking if image already has a subset data file");

            // Take the path, extract just the folder path
            string tPath = Path.GetDirectoryName(path);

            // Get the filename, noextension
            string tFilename = Path.GetFileNameWithoutExtension(path);
            // Get the file extension
            string tExt = Path.GetExtension(path);

            Console.WriteLine("Path2=" + tPath);
            Console.WriteLine("filename=" + tFilename);
            Console.WriteLine("ext=" + tExt);

            // For example, C:\art\hero.png pairs with C:\art\hero subimages.txt.
            string tPathFilename = Path.Combine(tPath, tFilename + filenameAddition + fileExtension);

            if (File.Exists(tPathFilename))
            { // A SubsetData file exists along side the loaded image
                
                Console.WriteLine("Image already has existing subimages data file, loading in...");

                // Cleared again so that slots past the last record read stay empty.
                Array.Clear(subsetData, 0, subsetData.Length);
                StreamReader reader = new StreamReader(tPathFilename);
                string readLine = "";
                char[] delimiter = new char[1];
                delimiter[0] = ':';
                string[] record = new string[5];
                int i = 0;

                // At most subsetData.Length (500) records are read, and later lines are ignored.
                while (readLine != null && i < subsetData.Length)
                {	// Read in records, split into the data form.  Break and close streams once done
                    readLine = reader.ReadLine();
                    if (readLine != null)
                    {
                        // A name containing ':' shifts the numbers into the wrong fields. Fields
                        // past the fifth are ignored.
                        record = readLine.Split(delimiter);
                        if (record.Length < 5)
                        {   // A blank or short line holds no sprite
                            continue;
                        }
                        subsetData[i].name = record[0];

                        // A field that does not parse becomes 0. A w of 0 marks the end of the
                        // list for findFilledPixel and magicSquare.
                        int.TryParse(record[1], out subsetData[i].x);
                        int.TryParse(record[2], out subsetData[i].y);
                        int.TryParse(record[3], out subsetData[i].w);
                        int.TryParse(record[4], out subsetData[i].h);

                        i++;
                    }
                }
                reader.Close();

                Console.WriteLine("Finished loading in data");

            }

            Console.WriteLine("===============================================================================");
        }

        /// <summary>
        /// The parameter hides the field. Every pixel is read with GetPixel and checked against the
        /// colour list, so the cost grows with pixels times distinct colours. The cast fails for an
        /// Image that is not a Bitmap.
        /// </summary>
        public tColors[] DetermineBGColor(Image originalImage)
        {
            // find out the most common colors

            // For timing the function
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // Declarations
            Bitmap workingBitmap = (Bitmap)originalImage;
            int pixelsChecked = 0;

            // For calculating the number of pixels checked per second
            int x = originalImage.Width;
            int y = originalImage.Height;
            // Sized for the case where every pixel is a different colour; for example, 256x256
            // gives 65,536 entries.
            int xy = x * y;

            // Store all the pixel colors found in the image here
            tColors[] colorsFound = new tColors[xy];


            // Find all the colors
            for (int row = 0; row <= originalImage.Height - 1; row++)
            {
                for (int col = 0; col <= originalImage.Width - 1; col++)
                {
                    Color nextColor = workingBitmap.GetPixel(col, row);
                    int colorFoundAlready = 0;

                    // The count of distinct colours lives in colorsFound[0].colorsFound. The other
                    // elements only use color and count.
                    for (int i = 0; i <= colorsFound[0].colorsFound; i++)
                    {
                        if (nextColor == colorsFound[i].color)
                        {
                            colorsFound[i].count += 1;  // The pixel color was found again, add to the counter
                            colorFoundAlready = 1;  // Use colorFoundAlready to skip adding it to the list of colorfilled
                        }
                    }

                    if (colorFoundAlready == 0)
                    {
                        // A new colour takes the slot at the current count, and then the count
                        // moves up by one.
                        colorsFound[colorsFound[0].colorsFound].color = nextColor;
                        colorsFound[colorsFound[0].colorsFound].count = 1;
                        colorsFound[0].colorsFound += 1;
                    }

                    pixelsChecked++;
                }
            }

            // Each pass takes the highest remaining count and then zeroes it, so pass i gets the
            // (i+1)th most common colour. Because the test is a strict >, a tie goes to the colour
            // seen first in the row-major scan. With only 3 distinct colours, passes 4 to 16 all
            // land on index 0 and store its colour with a count of 0.
            for (int i = 0; i < imgPropBoxColors.Length; i++)
            {
                int currentHighest = 0;

                for (int k = 0; k < colorsFound[0].colorsFound; k++)
                {
                    if (colorsFound[k].count > colorsFound[currentHighest].count)
                    {
                        currentHighest = k;
                    }
                   
                }
                imgPropBoxColors[i].color = colorsFound[currentHighest].color;
                imgPropBoxColors[i].count = colorsFound[currentHighest].count;

                // Only count is zeroed here. colorsFound[0].colorsFound keeps the distinct total,
                // which is copied out below.
                colorsFound[currentHighest].count = 0;
            }

            imgPropBoxColors[0].colorsFound = colorsFound[0].colorsFound; // This value is needed for calculating how many colors were checked in the calculation

            // Timing
            stopWatch.Stop();

            // Console Output
            Console.WriteLine("Time elapsed: {0}", stopWatch.Elapsed);
            Console.WriteLine("Pixels checked: {0}", pixelsChecked);
            Console.WriteLine("Atlas.cs, determineGCol method");

            // Return 
            return imgPropBoxColors;
        }

        /// <summary>
        /// DetermineBGColor must run first, because the background is imgPropBoxColors[0].color.
        /// Sprites are written from slot 0 upward. findFilledPixel skips pixels inside rectangles
        /// already stored, so old data left in subsetData changes what is found. At most 499
        /// sprites are stored (slots 0 to 498).
        /// </summary>
        public void AutoDetectSpritePositions()
        {
            Console.WriteLine("Autodetecting sprite positions");

            Console.WriteLine("===============================================================================");
            Console.WriteLine("Scanning for sub images");
            Console.WriteLine("===============================================================================");

            int[] checkIfFilled = new int[2]{ 0,0  };
            int[] mMagic = new int[5]; 
            int i = 0;
            do
            {
                // The search resumes at the last found pixel rather than at (0,0). Everything
                // earlier in row-major order was either background or already covered.
                checkIfFilled = findFilledPixel(checkIfFilled[0], checkIfFilled[1]);

                // No more filled pixels detected
                if (checkIfFilled[0] == -1 && checkIfFilled[1] == -1)
                {
                    Console.WriteLine("No more unassigned pixels found");
                    
                    return; 

                }
                Console.WriteLine("Found a non bgCol pixel " + checkIfFilled[0] + "," + checkIfFilled[1]);

                // Send filled pixel x,y to MagicSquare method and return four points
                mMagic = magicSquare(checkIfFilled[0], checkIfFilled[1]);

                // This calc assumes that all subsets were blank before, and are being overwritten.
                subsetData[i].name = i.ToString();
                // mMagic[0] is the slot magicSquare picked, but the sprite goes into slot i
                // regardless. Indices 1 to 4 are x, y, w and h.
                subsetData[i].x = mMagic[1];
                subsetData[i].y = mMagic[2];
                subsetData[i].w = mMagic[3];
                subsetData[i].h = mMagic[4];

                // Width and height are tracked separately, so they can come from different
                // sprites: 10x40 and 30x5 give 30x40. Only LoadImageMethod resets this.
                if (mMagic[3] > largestSpriteSize.Width)
                {
                    largestSpriteSize.Width = mMagic[3];
                }
                if (mMagic[4] > largestSpriteSize.Height)
                {
                    largestSpriteSize.Height = mMagic[4];
                }

                Console.WriteLine("Stored subset:" + subsetData[i].name + "," + subsetData[i].x + "," + subsetData[i].y + "," + subsetData[i].w + "," + subsetData[i].h);

                i++;
                Console.WriteLine(i + " sprites found so far");
                
            } while (i < 499);

        }

        // linecheck method checks if a line is either clear 0, filled 1 or mixed 2
        public int LineCheck(int x1, int y1, int x2, int y2)
        {
            // Returns 0 for a diagonal line, a single point, or ends given in decreasing order,
            // since in those cases no pixel is counted. The endpoints are inclusive, so
            // (2,5)-(6,5) checks 5 pixels.
            int tLineCheckReturn = 0;
            int filledCount = 0;
            int bgCount = 0;
            Color pixelColor;
            Bitmap workingBitmap = (Bitmap)originalImage;
            Color bgColor = imgPropBoxColors[0].color; // bgColor needs to be determined first, this is the first value found

            if (x1 == x2 || y1 == y2)
            {
                bgCount = 0;
                filledCount = 0;
                if (x1 == x2 && y1 != y2)
                { // Vertical
                    for (int i = y1; i <= y2; i++)
                    {	// Check YToX range for bgColor
                        pixelColor = workingBitmap.GetPixel(x1, i);
                        if (pixelColor == bgColor)
                        {
                            bgCount++;
                        }
                        if (pixelColor != bgColor)
                        {
                            filledCount++;
                        }
                    }
                }
                if (x1 != x2 && y1 == y2)
                { // Horizontal
                    for (int i = x1; i <= x2; i++)
                    {   // Check YToX range for bgColor
                        pixelColor = workingBitmap.GetPixel(i, y1);
                        if (pixelColor == bgColor)
                        {
                            bgCount++;
                        }
                        if (pixelColor != bgColor)
                        {
                            filledCount++;
                        }
                    }

                }

                if (bgCount > 0 && filledCount == 0)
                {
                    tLineCheckReturn = 0;
                }
                if (bgCount == 0 && filledCount > 0)
                {
                    tLineCheckReturn = 1;
                }
                if (bgCount > 0 && filledCount > 0)
                {
                    tLineCheckReturn = 2;
                }

            }
            return tLineCheckReturn;
        }

        /// <summary>
        /// Scans row by row from (startX, startY), inclusive. It returns the first pixel that is
        /// not bgColor and not inside a stored rectangle, or {-1,-1} once it passes the last row.
        /// </summary>
        public int[] findFilledPixel(int startX, int startY)
        {
            Bitmap workingBitmap = (Bitmap)originalImage;
            Color bgColor = imgPropBoxColors[0].color; // bgColor needs to be determined first, this is the first value found
            Color pixelColor; // Used to return the pixels Color
            int checkFilled = 0;
            int left=0, top=0, right=0, bottom=0;
            int[] sprite = new int[2];

            while (true)
            { 	// Skip empty sections and focus on finding pixels not filled with bgCol
                checkFilled=0;
                // This walk stops at the first slot with a w of 0. Rectangles must therefore be
                // packed from slot 0 with no zero-width gaps, because anything after a gap is
                // never checked.
                for (int i=0; i<subsetData.Length; i++)
                { // Check through all subsets to see if this pixel is already found in a subset
                    left = subsetData[i].x;
                    top = subsetData[i].y;
                    right = left + subsetData[i].w;
                    bottom = top + subsetData[i].h;

                    if (left == right)
                    {
                        break; // Empty sections should all be just =0, no point checking
                        // all the way through to the end of the array
                    }
                    // The edges are inclusive: a rectangle with x 10 and w 5 covers columns 10 to
                    // 15.
                    if (startX >= left && startX <= right && startY >= top && startY <= bottom)
                    {

                        checkFilled = 1;
                    }
                }
                if (checkFilled == 0)
                {  // Found a valid non bgCol pixel (and not already in another subset) and return its coordinates
                    pixelColor = workingBitmap.GetPixel(startX, startY);

                    if (pixelColor != bgColor)
                    {
                        sprite = new int[2] { startX, startY };
                        return sprite;
                    }
                }

                startX++;	// Check every pixel horizontally, and row by row
                if (startX > originalImage.Width - 1)
                {
                    startX = 0;
                    startY += 1;
                }
                if (startY > originalImage.Height - 1) break; // Break this while loop
            }


            // If no pixels are found, return values of negative 1, outside of
            // the range for all images. Image will never have a 0 or -ive value
            // for a pixel
            sprite = new int[2] { -1,-1 };
            return sprite;

        }

        /// <summary>
        /// Starts from a 3x3 box around (x,y), clamped to the image. On each pass, every edge whose
        /// line is not all bgColor moves one pixel outward. This goes on until each edge is clear
        /// or at the image border. Returns {first slot with w of 0, left, top, w, h}, where w is
        /// right-left and h is bottom-top, so the box sits on the clear lines around the sprite.
        /// For example, filled columns 10 to 14 with background on both sides give left 9, right 15
        /// and w 6. If no slot has a w of 0, the slot returned is 0.
        /// </summary>
        public int[] magicSquare(int x, int y)
        {
	        int left = x-1;
            int right = x+1;
            int top = y-1;
            int bottom = y+1;
	        bool finishedScanning = false;
	        bool reachedLeft = false;
            bool reachedTop = false;
            bool reachedRight = false;
            bool reachedBottom = false;
	        int checkTop,checkLeft;
	        int nextFreePos=0;
	        int checkBottom;
	        int checkRight;

            // This method requires a square with a 
            // filled border, or it will get confused
            for (int i = 0; i < subsetData.Length; i++)
            { // Check through all subsets to see if this pixel is already found in a subset
                if (subsetData[i].w == 0)
                {
                    nextFreePos = i;
                    break;
                }
            }
	        // Detect image boundaries (prevent stack overflow if searching outside the image region)
	        Bitmap workingBitmap = (Bitmap) originalImage;
	        if (left <0) left = 0;
	        if (top <0) top = 0;
	        if (right >= workingBitmap.Width-1) right = workingBitmap.Width-1;
	        if (bottom >= workingBitmap.Height-1) bottom = workingBitmap.Height-1;


	        do
	        {	// Continue until reaching a numerical point
                reachedLeft = false;
                reachedTop = false;
                reachedRight = false;
                reachedBottom = false;
                finishedScanning = false;

                // All four lines are tested before any edge moves, so each pass judges the same
                // box.
                checkTop = LineCheck(left, top, right, top);
                checkLeft = LineCheck(left, top, left, bottom);
                checkBottom = LineCheck(left, bottom, right, bottom);
                checkRight = LineCheck(right, top, right, bottom);
                
	            
		        // check top horizontal line, check if fully clear squreBGColor, 0=clear, 1=filled, 2=mixed
		        if (checkTop != 0)
		        {
                    // An edge that reaches the image border counts as settled even if its line is
                    // not clear, so a sprite touching the border is cut at the border.
                    if (top > 0)
                    {
                        top--;
                    }
                    else
                    {
                        reachedTop = true;
                    }
		        }
		        else
		        {
                    reachedTop = true;
		        }

		        // check bottom horizontal line
		        if (checkBottom !=0)
		        {
                    if (bottom < workingBitmap.Height - 1)
                    {
                        bottom++;
                    }
                    else
                    {
                        reachedBottom = true;
                    }
		        }
		        else
		        {
                    reachedBottom = true;

		        }

		        // check left vertial line
		        if (checkLeft !=0)
		        {
                    if (left > 0)
                    {
                        left--;
                    }
                    else
                    {
                        reachedLeft = true;
                    }
		        }
		        else
		        {
                    reachedLeft = true;
		        }

		        // check right vertical line
		        if (checkRight!=0)
		        {
                    if (right < workingBitmap.Width - 1)
                    {
                        right++;
                    }
                    else
                    {
                        reachedRight = true;
                    }
                }
		        else
		        {
                    reachedRight = true;
		        }
		        // The flags are reset at the start of each pass, so this return needs all four
		        // edges settled in the same pass. finishedScanning is never set, so the loop only
		        // ends here.
		        if (reachedRight)
		        {
			        if (reachedLeft)
			        {
				        if (reachedTop)
				        {
					        if (reachedBottom)
					        {  	// Finish scanning
                                Console.WriteLine("Found Sprite: " + nextFreePos + "," + left + "," + top + "," + right + "," + bottom);
								
						        int[] foundRect = new int[5] { nextFreePos, left, top, right-left, bottom-top };

						        return foundRect;
					        }
				        }
			        }
		        }
	        } while (!finishedScanning);

            // return values of -1,-1 will constitute no more images found
            int[] notFoundRect = new int[2] { -1, -1 };

	        return notFoundRect;
        }

        /// <summary>
        /// Writes one line per slot with a non-null name, as name:x:y:w:h, the order
        /// LoadImageMethod splits back. Slots cleared by Array.Clear have a null name and are
        /// skipped. An existing file at path is overwritten.
        /// </summary>
        public void SaveSubsetData(string path)
        {

            StreamWriter writer = new StreamWriter(path);
            string outstring;
            string delimiter = ":";
		
	        for (int i=0; i<subsetData.Length; i++)
	        {	// Write out each record, with : as a delimiter.  Field delimiter of : changes must be adjusted in propsubset data loader class
	      
                if (subsetData[i].name != null)
		        {
                    outstring = subsetData[i].name + delimiter + subsetData[i].x + delimiter + subsetData[i].y + delimiter + subsetData[i].w + delimiter + subsetData[i].h;
					Console.WriteLine(outstring);
					writer.WriteLine(outstring);
		        }
	        }
	        writer.Close();

            Console.WriteLine("Finished loading in data");
        }

        /// <summary>
        /// The format follows the lower-cased extension. Any other extension, such as .jpeg or
        /// .tiff, saves nothing and logs nothing. Write failures are only logged.
        /// </summary>
        public void SaveImage(string path)
        {
            ImageFormat frmt;
            string tExt = Path.GetExtension(path).ToLower(); // eg .png

            switch (tExt)
            {
                case ".bmp": // BMP
                    frmt = ImageFormat.Bmp;
                    try
                    {
                        originalImage.Save(path, frmt);
                        Console.WriteLine("Saving .bmp image");
                    }
                    catch
                    {
                        Console.WriteLine("Failed to write image file :(");
                    }
                    break;
                case ".gif": // GIF
                    frmt = ImageFormat.Gif;
                    try
                    {
                        originalImage.Save(path, frmt);
                        Console.WriteLine("Saving .gif image");
                    }
                    catch
                    {
                        Console.WriteLine("Failed to write image file :(");
                    }
                    break;
                case ".png": // PNG
                    frmt = ImageFormat.Png;
                    try
                    {
                        originalImage.Save(path, frmt);
                        Console.WriteLine("Saving .png image");
                    }
                    catch
                    {
                        Console.WriteLine("Failed to write image file :(");
                    }
                    break;
                case ".jpg": // JPG
                    frmt = ImageFormat.Jpeg;
                    try
                    {
                        originalImage.Save(path, frmt);
                        Console.WriteLine("Saving .jpg image");
                    }
                    catch
                    {
                        Console.WriteLine("Failed to write image file :(");
                    }
                    break;
                case ".tif": // TIF
                    frmt = ImageFormat.Tiff;
                    try
                    {
                        originalImage.Save(path, frmt);
                        Console.WriteLine("Saving .tif image");
                    }
                    catch
                    {
                        Console.WriteLine("Failed to write image file :(");
                    }
                    break;
            }
        }


        public int zoomLevel;
    }
}
