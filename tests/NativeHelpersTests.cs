/*
 * Checks the XBitmap helpers that pass pixel buffers to a native library: resizing, padding,
 * clipping, converting raw gray, RGB, YUV 4:2:2 and Bayer buffers, converting between bitmap
 * formats, painting a mask, and saving a JPEG. It also checks the inputs that make them return
 * null or false or leave the bitmap unchanged. Gray8, Pinned and AssertColour build gray inputs,
 * pin buffers and compare channels with a tolerance. Many expectations rest on GDI+ reading 24-bit
 * memory as B, G, R, so a helper that writes R, G, B reads back with red and blue exchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using static TALBETIX.Tests.ManagedHelpersTests;

namespace TALBETIX.Tests
{
	/// <summary>
	/// The helpers that go through cvint.dll, here its stand-in libcvint.so.
	/// </summary>
	public class NativeHelpersTests
	{
		/// <summary>
		/// Writes row by row at data.Stride, because rows are padded to four bytes. It then sets a
		/// gray ramp so that index i reads back through GetPixel as gray i. The Palette getter
		/// returns a copy, so the palette must be assigned back.
		/// </summary>
		static Bitmap Gray8(int w, int h, Func<int, int, byte> value)
		{
			Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format8bppIndexed);
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bitmap.PixelFormat);
			byte[] bytes = new byte[data.Stride * h];
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					bytes[y * data.Stride + x] = value(x, y);
				}
			}
			Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
			bitmap.UnlockBits(data);
			ColorPalette palette = bitmap.Palette;
			for (int i = 0; i < 256; i++)
			{
				palette.Entries[i] = Color.FromArgb(i, i, i);
			}
			bitmap.Palette = palette;
			return bitmap;
		}

		/// <summary>
		/// Pins the buffer so the garbage collector cannot move it while the helper reads through
		/// the address; the handle is freed even if the call throws.
		/// </summary>
		static Bitmap Pinned(byte[] buffer, Func<IntPtr, Bitmap> call)
		{
			GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try
			{
				return call(handle.AddrOfPinnedObject());
			}
			finally
			{
				handle.Free();
			}
		}

		static void AssertColour(int r, int g, int b, Color actual, int tolerance = 0)
		{
			Assert.InRange(actual.R, r - tolerance, r + tolerance);
			Assert.InRange(actual.G, g - tolerance, g + tolerance);
			Assert.InRange(actual.B, b - tolerance, b + tolerance);
		}

		[Fact]
		public void ResizeImageScalesAndRoundsDownToFour()
		{
			Bitmap source = Filled(8, 4, Color.Red);
			using (Graphics g = Graphics.FromImage(source))
			{
				g.FillRectangle(Brushes.Blue, 4, 0, 4, 4);
			}
			// 18 by 11 becomes 16 by 8, with each side rounded down to a multiple of four. The red
			// left half scales to x 0 to 7 and the blue right half to x 8 to 15.
			Bitmap result = XBitmap.ResizeImage(source, 18, 11);
			Assert.Equal(new Size(16, 8), result.Size);
			AssertColour(255, 0, 0, result.GetPixel(2, 5));
			AssertColour(0, 0, 255, result.GetPixel(13, 2));

			Bitmap copy = XBitmap.ResizeImage(source, 8, 4);
			Assert.NotSame(source, copy);
			Assert.Equal(source.GetPixel(6, 1), copy.GetPixel(6, 1));

			// Indexed gray input stays 8bpp and 10 rounds down to 8. So x 1 comes from near source
			// column 0 (40) and x 7 from near column 4 (200).
			Bitmap gray = XBitmap.ResizeImage(Gray8(5, 4, (x, y) => (byte)(x < 2 ? 40 : 200)), 10, 8);
			Assert.Equal(PixelFormat.Format8bppIndexed, gray.PixelFormat);
			Assert.Equal(new Size(8, 8), gray.Size);
			AssertColour(40, 40, 40, gray.GetPixel(1, 3));
			AssertColour(200, 200, 200, gray.GetPixel(7, 3));
		}

		[Fact]
		public void ResizeBitmapWithPaddingCentresAndPads()
		{
			// 9 by 17 rounds down to 8 by 16. The square image fills the width and is centred,
			// which leaves black rows 0 to 3 and 12 to 15 around rows 4 to 11.
			Bitmap result = XBitmap.ResizeBitmapWithPadding(Filled(8, 8, Color.FromArgb(128, 128, 128)), 9, 17);
			Assert.Equal(new Size(8, 16), result.Size);
			foreach (int y in new[] { 0, 3, 12, 15 })
			{
				AssertColour(0, 0, 0, result.GetPixel(4, y));
			}
			AssertColour(128, 128, 128, result.GetPixel(4, 4));
			AssertColour(128, 128, 128, result.GetPixel(4, 11));
		}

		[Fact]
		public void ClipImageCopiesTheRoundedRectangle()
		{
			Bitmap source = new Bitmap(16, 16, PixelFormat.Format24bppRgb);
			for (int y = 0; y < 16; y++)
			{
				for (int x = 0; x < 16; x++)
				{
					source.SetPixel(x, y, Color.FromArgb(x * 10, y * 10, 0));
				}
			}
			// The offset 10, 9 rounds down to 8, 8 and the size 6 by 7 to 4 by 4. So result (x, y)
			// holds source (8 + x, 8 + y), whose red is ten times its column and whose green is
			// ten times its row.
			Bitmap result = XBitmap.ClipImage(source, 10, 9, 6, 7);
			Assert.Equal(new Size(4, 4), result.Size);
			for (int y = 0; y < 4; y++)
			{
				for (int x = 0; x < 4; x++)
				{
					AssertColour((8 + x) * 10, (8 + y) * 10, 0, result.GetPixel(x, y));
				}
			}
			AssertColour(40, 40, 40, XBitmap.ClipImage(Gray8(8, 8, (x, y) => 40), 4, 4, 4, 4).GetPixel(1, 1));
		}

		[Fact]
		public void RawGrayRgbAndBgrBuffersBecomeBitmaps()
		{
			int w = 5, h = 2;
			byte[] gray = new byte[w * h];
			byte[] rgb = new byte[w * h * 3];
			for (int i = 0; i < rgb.Length; i++)
			{
				rgb[i] = (byte)(i * 5);
			}
			for (int i = 0; i < gray.Length; i++)
			{
				gray[i] = (byte)(i * 20);
			}
			Bitmap fromGray = XBitmap.Gray2Bgr(gray, w, h);
			Bitmap fromGrayPointer = Pinned(gray, p => XBitmap.Gray2Bgr(p, w, h));
			Bitmap fromRgb = XBitmap.Rgb2Bgr(rgb, w, h);
			Bitmap fromRgbPointer = Pinned(rgb, p => XBitmap.Rgb2Bgr(p, w, h));
			Bitmap fromBgr = Pinned(rgb, p => XBitmap.Bgr2Rgb(p, w, h));
			for (int i = 0; i < w * h; i++)
			{
				int x = i % w, y = i / w;
				AssertColour(gray[i], gray[i], gray[i], fromGray.GetPixel(x, y));
				AssertColour(gray[i], gray[i], gray[i], fromGrayPointer.GetPixel(x, y));
				AssertColour(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2], fromRgb.GetPixel(x, y));
				AssertColour(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2], fromRgbPointer.GetPixel(x, y));
				// B, G, R in, so R, G, B in memory: the bitmap shows the first byte, blue, as red.
				AssertColour(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2], fromBgr.GetPixel(x, y));
			}
		}

		[Fact]
		public void Yuv422BuffersBecomeBitmaps()
		{
			// Y0 U Y1 V: a white and a black pixel, then two red ones (BT.601, video range).
			byte[] yuv = { 235, 128, 16, 128, 81, 90, 81, 240 };
			// Each U, V pair serves two pixels, so the 8 bytes make a 4 by 1 image.
			Bitmap bgr = XBitmap.Yuv422To24Bgr(yuv, 4, 1);
			AssertColour(255, 255, 255, bgr.GetPixel(0, 0), 2);
			AssertColour(0, 0, 0, bgr.GetPixel(1, 0), 2);
			AssertColour(255, 0, 0, bgr.GetPixel(2, 0), 4);
			AssertColour(255, 0, 0, bgr.GetPixel(3, 0), 4);
			Bitmap fromPointer = Pinned(yuv, p => XBitmap.Yuv422To24Rgb(p, 4, 1));
			AssertColour(255, 255, 255, fromPointer.GetPixel(0, 0), 2);
			AssertColour(0, 0, 0, fromPointer.GetPixel(1, 0), 2);
			// R, G, B in memory: a GDI+ bitmap shows red as blue.
			AssertColour(0, 0, 255, fromPointer.GetPixel(2, 0), 4);
			AssertColour(0, 0, 255, XBitmap.Yuv422To24Rgb(yuv, 4, 1).GetPixel(3, 0), 4);
		}

		[Fact]
		public void BayerPatternsTurnRedMosaicsRed()
		{
			// Each pattern with the row and column of its red sites, and the mode to use.
			var cases = new[]
			{
				Tuple.Create((Func<byte[], int, int, int, Bitmap>)XBitmap.BayerRgTo24Bgr, (Func<byte[], int, int, int, Bitmap>)XBitmap.BayerRgTo24Rgb, 0, 0, 0),
				Tuple.Create((Func<byte[], int, int, int, Bitmap>)XBitmap.BayerBgTo24Bgr, (Func<byte[], int, int, int, Bitmap>)XBitmap.BayerBgTo24Rgb, 1, 1, 1),
				Tuple.Create((Func<byte[], int, int, int, Bitmap>)XBitmap.BayerGrTo24Bgr, (Func<byte[], int, int, int, Bitmap>)XBitmap.BayerGrTo24Rgb, 0, 1, 2),
				Tuple.Create((Func<byte[], int, int, int, Bitmap>)XBitmap.BayerGbTo24Bgr, (Func<byte[], int, int, int, Bitmap>)XBitmap.BayerGbTo24Rgb, 1, 0, 0),
			};
			int w = 12, h = 12;
			foreach (var c in cases)
			{
				byte[] mosaic = new byte[w * h];
				for (int y = c.Item3; y < h; y += 2)
				{
					for (int x = c.Item4; x < w; x += 2)
					{
						mosaic[y * w + x] = 255;
					}
				}
				Bitmap bgr = c.Item1(mosaic, w, h, c.Item5);
				Bitmap rgb = c.Item2(mosaic, w, h, c.Item5);
				// Two pixels are skipped on each side, so only pixels with full neighbourhoods
				// must come out pure red.
				for (int y = 2; y < h - 2; y++)
				{
					for (int x = 2; x < w - 2; x++)
					{
						AssertColour(255, 0, 0, bgr.GetPixel(x, y), 2);
						// R, G, B in memory: a GDI+ bitmap shows it as blue.
						AssertColour(0, 0, 255, rgb.GetPixel(x, y), 2);
					}
				}
			}
			// This is an RG layout, 4 by 4, with red at (0,0), (2,0), (0,2) and (2,2); pixel (1,1)
			// sits among them.
			Bitmap fromPointer = Pinned(new byte[] { 255, 0, 255, 0, 0, 0, 0, 0, 255, 0, 255, 0, 0, 0, 0, 0 }, p => XBitmap.BayerRgTo24Bgr(p, 4, 4));
			AssertColour(255, 0, 0, fromPointer.GetPixel(1, 1), 2);
		}

		[Fact]
		public void BitmapPixelFormatsConvert()
		{
			Bitmap colour = Filled(5, 3, Color.FromArgb(200, 100, 50));
			Bitmap argb = Filled(5, 3, Color.FromArgb(255, 200, 100, 50), PixelFormat.Format32bppArgb);
			Bitmap gray = Gray8(5, 3, (x, y) => 90);
			// 124 is 0.299·200 + 0.587·100 + 0.114·50 with the bytes read as B, G, R. Rgb2Gray
			// reads the same bytes as R, G, B, which puts 50 in red and gives 96.
			AssertColour(124, 124, 124, XBitmap.Bgr2Gray(colour).GetPixel(4, 1));
			AssertColour(96, 96, 96, XBitmap.Rgb2Gray(colour).GetPixel(4, 1));
			AssertColour(90, 90, 90, XBitmap.Gray2Bgr(gray).GetPixel(4, 2));
			AssertColour(90, 90, 90, XBitmap.Gray2Rgb(gray).GetPixel(4, 2));
			// Both swaps exchange red and blue, so 200, 100, 50 reads back as 50, 100, 200.
			// Argb2Bgr drops alpha and keeps the order, while Argb2Rgb also swaps.
			AssertColour(50, 100, 200, XBitmap.Rgb2Bgr(colour).GetPixel(4, 2));
			AssertColour(50, 100, 200, XBitmap.Bgr2Rgb(colour).GetPixel(4, 2));
			AssertColour(200, 100, 50, XBitmap.Argb2Bgr(argb).GetPixel(4, 2));
			AssertColour(50, 100, 200, XBitmap.Argb2Rgb(argb).GetPixel(4, 2));
		}

		[Fact]
		public void DispatchersPickTheConversionByFormat()
		{
			Bitmap colour = Filled(5, 3, Color.FromArgb(200, 100, 50));
			// The expected colours show the choice made for each format. 32-bit ARGB is kept by
			// X2Bgr, 32-bit RGB is swapped by X2Rgb, and gray is widened unchanged. 24-bit input
			// is swapped by X2Bgr and kept by X2Rgb.
			AssertColour(200, 100, 50, XBitmap.X2Bgr(Filled(5, 3, Color.FromArgb(200, 100, 50), PixelFormat.Format32bppArgb)).GetPixel(1, 1));
			AssertColour(50, 100, 200, XBitmap.X2Rgb(Filled(5, 3, Color.FromArgb(200, 100, 50), PixelFormat.Format32bppRgb)).GetPixel(1, 1));
			AssertColour(90, 90, 90, XBitmap.X2Bgr(Gray8(5, 3, (x, y) => 90)).GetPixel(1, 1));
			AssertColour(90, 90, 90, XBitmap.X2Rgb(Gray8(5, 3, (x, y) => 90)).GetPixel(1, 1));
			AssertColour(50, 100, 200, XBitmap.X2Bgr(colour).GetPixel(1, 1));
			AssertColour(200, 100, 50, XBitmap.X2Rgb(colour).GetPixel(1, 1));
		}

		[Fact]
		public void OverlappMaskImagePaintsTheMaskedPixels()
		{
			Bitmap background = Filled(6, 4, Color.Red);
			// The mask is nonzero only at column 5, rows 2 and 3. Those pixels take 77 as gray,
			// and pixels under a zero in the mask keep the red background.
			XBitmap.OverlappMaskImage(background, Gray8(6, 4, (x, y) => (byte)(x == 5 && y > 1 ? 77 : 0)));
			AssertColour(77, 77, 77, background.GetPixel(5, 2));
			AssertColour(77, 77, 77, background.GetPixel(5, 3));
			AssertColour(255, 0, 0, background.GetPixel(5, 1));
			AssertColour(255, 0, 0, background.GetPixel(4, 3));
		}

		[Fact]
		public void SaveImageForSpecifiedQualityWritesAJpeg()
		{
			// A fresh GUID name keeps runs apart, and the finally block deletes the file even when
			// an assertion fails.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
			try
			{
				Assert.True(XBitmap.SaveImageForSpecifiedQuality(Filled(12, 6, Color.Blue), path, 90));
				using (Bitmap saved = new Bitmap(path))
				{
					Assert.Equal(new Size(12, 6), saved.Size);
					// Reloading from disk shows the file is a readable image of the right size;
					// the lossy save is allowed 8 per channel.
					AssertColour(0, 0, 255, saved.GetPixel(6, 3), 8);
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void NativeHelpersRefuseWhatTheyCannotTake()
		{
			Bitmap argb = Filled(8, 8, Color.Red, PixelFormat.Format32bppArgb);
			// Both helpers return null for 32-bit ARGB input, and ClipImage also returns null for
			// a 4-wide clip at x 5 on an 8-wide image.
			Assert.Null(XBitmap.ResizeImage(argb, 4, 4));
			Assert.Null(XBitmap.ClipImage(argb, 0, 0, 4, 4));
			Assert.Null(XBitmap.ClipImage(Filled(8, 8, Color.Red), 5, 0, 4, 4));

			Bitmap background = Filled(6, 4, Color.Red);
			// A 6 by 5 mask on a 6 by 4 background is not applied, so the background stays red.
			XBitmap.OverlappMaskImage(background, Gray8(6, 5, (x, y) => 77));
			AssertColour(255, 0, 0, background.GetPixel(1, 1));

			Assert.False(XBitmap.SaveImageForSpecifiedQuality(null, "unused.jpg"));
			// The GUID directory is never created, so the save returns false and logs the path
			// after the [SavePicture] tag.
			string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "out.jpg");
			Assert.False(XBitmap.SaveImageForSpecifiedQuality(Filled(4, 4, Color.Red), missing));
			Assert.Contains("[SavePicture] " + missing, LogText());
		}
	}
}
