/*
 * Checks the XBitmap helpers that run with GDI+ alone: recompression at a quality, layering of
 * equal-sized images, and conversion of raw Bayer GR and packed RGB buffers into bitmaps. Filled
 * makes the solid-colour inputs, and NativeHelpersTests imports it too. LogText reads the helpers'
 * log file from the application base directory, so tests can check what was written to it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace TALBETIX.Tests
{
	/// <summary>
	/// The helpers that need only GDI+ and managed code.
	/// </summary>
	public class ManagedHelpersTests
	{
		/// <summary>
		/// Clears a new bitmap of the chosen format to one colour; Color.Transparent with
		/// Format32bppArgb gives a fully transparent layer for compositing.
		/// </summary>
		internal static Bitmap Filled(int w, int h, Color color, PixelFormat format = PixelFormat.Format24bppRgb)
		{
			Bitmap bitmap = new Bitmap(w, h, format);
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.Clear(color);
			}
			return bitmap;
		}

		/// <summary>
		/// Returns an empty string when the log is absent, so the Contains checks fail cleanly
		/// instead of throwing.
		/// </summary>
		internal static string LogText()
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XBitmap.log");
			return File.Exists(path) ? File.ReadAllText(path) : "";
		}

		[Fact]
		public void CompressImageWithQualityKeepsSizeAndColour()
		{
			Bitmap result = XBitmap.CompressImageWithQuality(Filled(16, 8, Color.FromArgb(200, 100, 50)), 80);
			Assert.Equal(new Size(16, 8), result.Size);
			Color pixel = result.GetPixel(5, 3);
			// Compression at quality 80 can shift channels, so each one may be ten either way of
			// 200, 100, 50.
			Assert.InRange(pixel.R, 190, 210);
			Assert.InRange(pixel.G, 90, 110);
			Assert.InRange(pixel.B, 40, 60);
		}

		[Fact]
		public void OverlappImagesCompositeInOrderOntoTheFirst()
		{
			Bitmap back = Filled(4, 4, Color.Red);
			Bitmap left = Filled(4, 4, Color.Transparent, PixelFormat.Format32bppArgb);
			Bitmap top = Filled(4, 4, Color.Transparent, PixelFormat.Format32bppArgb);
			using (Graphics g = Graphics.FromImage(left))
			{
				g.FillRectangle(Brushes.Lime, 0, 0, 2, 4);
			}
			using (Graphics g = Graphics.FromImage(top))
			{
				g.FillRectangle(Brushes.Blue, 0, 0, 4, 2);
			}
			// Layers are drawn in argument order onto back, which is returned. (0,0) lies under
			// both lime and blue, so the later blue wins; (0,3) lies under lime only; (3,3) lies
			// under neither and stays red.
			Assert.Same(back, new XBitmap().OverlappMultiImage(back, left, top));
			Assert.Equal(Color.Blue.ToArgb(), back.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.Lime.ToArgb(), back.GetPixel(0, 3).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), back.GetPixel(3, 3).ToArgb());
		}

		[Fact]
		public void OverlappImagesThrowOnSizeMismatchOrNoImage()
		{
			Assert.Throws<ArgumentException>(() => XBitmap.OverlappImage(Filled(4, 4, Color.Red), Filled(4, 8, Color.Red)));
			Assert.Throws<ArgumentException>(() => new XBitmap().OverlappMultiImage());
		}

		[Fact]
		public unsafe void BayerGR8To24RgbTurnsRedMosaicRed()
		{
			// GR mosaic: even rows G R G R..., odd rows B G B G...; only the red sites are lit.
			// A width of 10 gives 30-byte rows, which GDI+ pads to 32.
			int w = 10, h = 8;
			byte[] mosaic = new byte[w * h];
			for (int y = 0; y < h; y += 2)
			{
				for (int x = 1; x < w; x += 2)
				{
					mosaic[y * w + x] = 255;
				}
			}
			Bitmap result;
			fixed (byte* p = mosaic)
			{
				result = XBitmap.BayerGR8To24Rgb((IntPtr)p, w, h);
			}
			// The border pixels are skipped; only pixels with neighbours on every side must be
			// pure red.
			for (int y = 1; y < h - 1; y++)
			{
				for (int x = 1; x < w - 1; x++)
				{
					Assert.Equal(Color.Red.ToArgb(), result.GetPixel(x, y).ToArgb());
				}
			}
		}

		[Fact]
		public unsafe void Rgb8packedTo24RgbSwapsBytesAndLogs()
		{
			// 15-byte rows, which GDI+ pads to 16.
			int w = 5, h = 2;
			byte[] packed = new byte[w * h * 3];
			for (int i = 0; i < packed.Length; i++)
			{
				// Values 0 to 203 in steps of 7 make all 30 bytes distinct, so any wrong byte
				// order shows.
				packed[i] = (byte)(i * 7);
			}
			Bitmap fromArray = XBitmap.Rgb8packedTo24Rgb(packed, w, h);
			Bitmap fromPointer;
			fixed (byte* p = packed)
			{
				fromPointer = XBitmap.Rgb8packedTo24Rgb((IntPtr)p, w, h);
			}
			for (int i = 0; i < w * h; i++)
			{
				// Memory B, G, R now holds the source's bytes 2, 1, 0, so the pixel reads as R = byte 0.
				Color expected = Color.FromArgb(packed[i * 3], packed[i * 3 + 1], packed[i * 3 + 2]);
				Assert.Equal(expected, fromArray.GetPixel(i % w, i / w));
				Assert.Equal(expected, fromPointer.GetPixel(i % w, i / w));
			}
			// The helper writes a start line and an end line to the log file that LogText reads.
			Assert.Contains("RGB = >BGR beginning...", LogText());
			Assert.Contains("RGB = >BGR ending...", LogText());
		}
	}
}
