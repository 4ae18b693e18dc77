using System;
using System.Drawing;
using System.IO;

namespace TALBETIX.Example
{
	/// <summary>
	/// Halves an image, clips its centre quarter, turns that gray and saves the three as JPEGs.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: XBitmapExample.exe <image file> <output folder>");
				return 2;
			}
			Directory.CreateDirectory(args[1]);
			using (Bitmap image = new Bitmap(args[0]))
			{
				Bitmap half = XBitmap.ResizeImage(image, image.Width / 2, image.Height / 2);
				if (half == null)
				{
					Console.WriteLine("ResizeImage does not take a " + image.PixelFormat + " image.");
					return 1;
				}
				Bitmap centre = XBitmap.ClipImage(half, half.Width / 4, half.Height / 4, half.Width / 2, half.Height / 2);
				if (centre == null)
				{
					Console.WriteLine("ClipImage does not take a " + half.PixelFormat + " image.");
					return 1;
				}
				Save(half, Path.Combine(args[1], "half.jpg"));
				Save(centre, Path.Combine(args[1], "centre.jpg"));
				Save(XBitmap.Bgr2Gray(centre), Path.Combine(args[1], "centre-gray.jpg"));
			}
			return 0;
		}

		/// <summary>
		/// Saves the bitmap as a JPEG and prints its path and whether it was saved.
		/// </summary>
		static void Save(Bitmap bitmap, string path)
		{
			bool saved = XBitmap.SaveImageForSpecifiedQuality(bitmap, path, 90);
			Console.WriteLine(path + (saved ? ": saved" : ": not saved"));
		}
	}
}
